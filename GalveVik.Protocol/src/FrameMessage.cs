/*
 * Serializes a frame to a stream as a fixed header followed by its payload, and parses it back.
 * Read fills the header through ReadExact, checks the magic, the version and a size cap before
 * allocating anything, then reads exactly the payload length. ReadExact loops because a single
 * Stream.Read may return fewer bytes than were asked for.
 */
using System;
using System.IO;

namespace GalveVik.Protocol;

/// One frame on the wire:
///   magic   4   0x50523350 ("P3RP")
///   version 4   currently 1
///   frameId 4   frame id
///   width   4   pixels
///   height  4   pixels
///   size    4   payload byte length (at most 50 MiB)
///   payload     size bytes
/// All header fields are little-endian uint32.
public sealed class FrameMessage
{
    private const uint MagicFrame = 0x50523350u;
    private const uint Version = 1u;
    private const uint MaxPayload = 50u * 1024 * 1024;

    public required uint FrameId { get; init; }
    public required uint Width { get; init; }
    public required uint Height { get; init; }
    public required byte[] Payload { get; init; }

    public void Write(Stream stream)
    {
        // The header is built in a stack buffer and sent in one write ahead of the payload, so
        // each field sits at the fixed offset that Read expects.
        Span<byte> header = stackalloc byte[P3RPProtocol.HeaderSize];
        BitConverter.TryWriteBytes(header[..4], MagicFrame);
        BitConverter.TryWriteBytes(header[4..8], Version);
        BitConverter.TryWriteBytes(header[8..12], FrameId);
        BitConverter.TryWriteBytes(header[12..16], Width);
        BitConverter.TryWriteBytes(header[16..20], Height);
        BitConverter.TryWriteBytes(header[20..24], (uint)Payload.Length);
        stream.Write(header);
        stream.Write(Payload, 0, Payload.Length);
    }

    /// Reads one frame or null on clean EOF.
    public static FrameMessage? Read(Stream stream)
    {
        var header = new byte[P3RPProtocol.HeaderSize];
        var got = ReadExact(stream, header, 0, header.Length);
        // ReadExact comes back short only when the stream ends. Zero bytes means the stream ended
        // between frames; any other short count means it ended partway through the header.
        if (got == 0) return null; // clean EOF
        if (got != header.Length) throw new InvalidDataException($"Truncated header: {got}/{header.Length} bytes");

        var magic = BitConverter.ToUInt32(header, 0);
        if (magic != MagicFrame)
            throw new InvalidDataException($"Bad magic: 0x{magic:X8} (expected 0x{MagicFrame:X8})");
        var version = BitConverter.ToUInt32(header, 4);
        if (version != Version)
            throw new InvalidDataException($"Unsupported version: {version} (we support {Version})");

        var frameId = BitConverter.ToUInt32(header, 8);
        var width = BitConverter.ToUInt32(header, 12);
        var height = BitConverter.ToUInt32(header, 16);
        var size = BitConverter.ToUInt32(header, 20);

        // This is checked before allocating, so a corrupt size field cannot force a huge buffer.
        // The cap also keeps the later (int)size cast in range.
        if (size > MaxPayload)
            throw new InvalidDataException($"Payload too large: {size} (max {MaxPayload})");

        var payload = new byte[size];
        // A zero-size payload gives an empty array and no read.
        if (size > 0)
        {
            got = ReadExact(stream, payload, 0, (int)size);
            if (got != size) throw new InvalidDataException($"Truncated payload: {got}/{size} bytes");
        }
        return new FrameMessage { FrameId = frameId, Width = width, Height = height, Payload = payload };
    }

    private static int ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        var total = 0;
        while (total < count)
        {
            var n = stream.Read(buffer, offset + total, count - total);
            // Read returning 0 signals end of stream. The partial count is returned so callers can
            // tell a clean EOF from a truncated frame.
            if (n == 0) return total;
            total += n;
        }
        return total;
    }
}
