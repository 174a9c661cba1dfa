using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace GalveVik.Protocol;

/// <summary>
/// Minimal RFC 5389 STUN client, purpose-built for UDP-source-port discovery: the mapping the
/// reflexive server reports is what the relay (and the other peer) must use, so callers send the
/// binding request from the same <see cref="UdpClient"/> they will later use for KCP.
/// </summary>
public static class Stun
{
    public const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort AttrMappedAddress = 0x0001;
    private const ushort AttrXorMappedAddress = 0x0020;

    /// <summary>
    /// Public reflexive servers with UDP support. Tried in order until one answers. The
    /// <c>P3R_STUN</c> environment variable (semicolon separated) overrides the list for
    /// deployments that self-host or test against their own server.
    /// </summary>
    public static readonly string[] DefaultServers =
    [
        "stun.cloudflare.com:3478",
        "stun.l.google.com:19302",
        "stun1.l.google.com:19302",
    ];

    /// <summary>Test hook: replaces <see cref="Servers"/> entirely when non-null.</summary>
    internal static string[]? ServersOverride;

    public static string[] Servers()
    {
        // The test hook takes precedence over the P3R_STUN variable.
        if (ServersOverride != null)
        {
            return ServersOverride;
        }
        var env = Environment.GetEnvironmentVariable("P3R_STUN");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // A value made only of separators is not whitespace, so it yields an empty list rather
            // than the defaults.
            return env.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        return DefaultServers;
    }

    /// <summary>Builds a 20-byte Binding Request; <paramref name="transactionId"/> is echoed back
    /// by compliant servers so the response can be matched to the request.</summary>
    public static byte[] BuildRequest(out byte[] transactionId)
    {
        // A fresh 12-byte id per request lets ParseResponse ignore answers to older or unrelated
        // requests.
        transactionId = RandomNumberGenerator.GetBytes(12);
        var msg = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0, 2), BindingRequest);
        // The message length is zero because the request carries no attributes.
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2, 2), 0);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4, 4), MagicCookie);
        transactionId.CopyTo(msg, 8);
        return msg;
    }

    /// <summary>True if <paramref name="d"/> looks like a STUN message (not KCP).</summary>
    public static bool IsStun(ReadOnlySpan<byte> d) =>
        d.Length >= 20
        && (d[0] & 0xC0) == 0
        && BinaryPrimitives.ReadUInt32BigEndian(d[4..8]) == MagicCookie;

    /// <summary>
    /// Extracts the reflexive endpoint from a Binding Success Response, preferring
    /// XOR-MAPPED-ADDRESS (classic MAPPED-ADDRESS as fallback). Returns null for anything else.
    /// </summary>
    public static IPEndPoint? ParseResponse(ReadOnlySpan<byte> d, ReadOnlySpan<byte> transactionId)
    {
        if (!IsStun(d))
        {
            return null;
        }
        if (BinaryPrimitives.ReadUInt16BigEndian(d[0..2]) != BindingSuccess)
        {
            return null;
        }
        if (!d[8..20].SequenceEqual(transactionId))
        {
            return null;
        }
        var length = BinaryPrimitives.ReadUInt16BigEndian(d[2..4]);
        // The declared attribute length must fit in the datagram, or the attribute walk below
        // would read past it.
        if (20 + length > d.Length)
        {
            return null;
        }

        IPEndPoint? mapped = null;
        var off = 20;
        // Each attribute needs a full 4-byte type/length header inside the declared length.
        while (off + 4 <= 20 + length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(d[off..(off + 2)]);
            var len = BinaryPrimitives.ReadUInt16BigEndian(d[(off + 2)..(off + 4)]);
            // Clamping to the bytes present keeps Slice from throwing when an attribute claims
            // more than was received.
            var val = d.Slice(off + 4, Math.Min(len, d.Length - off - 4));
            // Only IPv4 values (family 0x01) are decoded, so IPv6 attributes are skipped.
            if (val.Length >= 8 && val[1] == 0x01 /* IPv4 family */)
            {
                var port = BinaryPrimitives.ReadUInt16BigEndian(val[2..4]);
                var addr = val[4..8].ToArray();
                if (type == AttrXorMappedAddress)
                {
                    // The port is XORed with the cookie's high 16 bits (0x2112), so 0x1234 decodes
                    // to 0x3326. The address bytes are XORed with the cookie bytes, most
                    // significant first.
                    port ^= (ushort)(MagicCookie >> 16);
                    for (var i = 0; i < 4; i++)
                    {
                        addr[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
                    }
                    // XOR-MAPPED-ADDRESS returns at once, so it wins even when MAPPED-ADDRESS
                    // appeared earlier.
                    return new IPEndPoint(new IPAddress(addr), port);
                }
                if (type == AttrMappedAddress)
                {
                    mapped = new IPEndPoint(new IPAddress(addr), port);
                }
            }
            // For example, len 5 pads to 8, so off advances by 12.
            off += 4 + ((len + 3) & ~3); // attributes are padded to 32-bit boundaries
        }
        return mapped;
    }
}
