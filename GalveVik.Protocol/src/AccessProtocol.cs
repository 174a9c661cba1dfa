using System.Buffers.Binary;
using System.Text;

namespace GalveVik.Protocol;

/// The connection-acceptance exchange, run once per session: the host sends one
/// marker, either NoAuth (gate off -> session continues), AskApproval (local user
/// must answer on screen -> 'Y' / 'X') or AuthRequired (client sends a
/// length-prefixed password -> 'Y' / 'X'). Framing is shared by the real sessions
/// and the client's access probe, so the two can never drift apart.
public enum ClientAuthResult { NoAuth, Ok, Failed, Cancelled }

/// Pre-auth peek at which access mode the host runs: client reads the first
/// byte, writes nothing. Drives the viewer's "waiting for approval" screen.
public enum HostAccessProbe { Open, NeedsPassword, Asking, Unknown, Closed }

/// <summary>
/// Marker bytes are the wire contract shared by host, client and probe. Changing any value breaks
/// older peers.
/// </summary>
public static class AccessProtocol
{
    private const byte AuthRequired = (byte)'A';
    private const byte AskApproval = (byte)'W';
    private const byte NoAuth = (byte)'N';
    private const byte AuthOk = (byte)'Y';
    private const byte AuthFail = (byte)'X';

    /// Host side. Returns true if the client may proceed.
    public static bool HostAuthenticate(Stream s, AccessPassword pw, Func<bool> askLocalUser, Action<string>? log = null)
    {
        // Precedence is password, then ask-on-connect, then open.
        if (pw.Enabled)
        {
            // Flush after every marker so the client is not left blocked on a buffered byte.
            s.WriteByte(AuthRequired);
            s.Flush();
            // Passwords are capped at 256 UTF-8 bytes. An oversize, negative or truncated length
            // gives null, which Verify rejects, so the client still gets 'X'.
            var pass = ReadString(s, 256);
            var ok = pw.Verify(pass);
            s.WriteByte(ok ? AuthOk : AuthFail);
            s.Flush();
            log?.Invoke(ok ? "client authenticated (password)" : "client auth REJECTED (wrong access password)");
            return ok;
        }
        if (pw.AskOnConnect)
        {
            s.WriteByte(AskApproval);
            s.Flush();
            bool accepted;
            // A prompt that throws counts as a denial.
            try { accepted = askLocalUser(); }
            catch { accepted = false; }
            s.WriteByte(accepted ? AuthOk : AuthFail);
            s.Flush();
            log?.Invoke(accepted ? "client approved by local user" : "client DENIED by local user/timeout");
            return accepted;
        }
        s.WriteByte(NoAuth);
        s.Flush();
        return true;
    }

    /// Client side. getPassword is consulted only
    /// when the host asks for one (null return = user cancelled the prompt).
    public static ClientAuthResult ClientAuthenticate(Stream s, Func<string?> getPassword, Action? onWaiting = null)
    {
        // ReadByte returns -1 at end of stream, which lands in the default case as Failed.
        var marker = s.ReadByte();
        switch (marker)
        {
            case NoAuth: return ClientAuthResult.NoAuth;
            case AskApproval:
                onWaiting?.Invoke();
                // Any byte other than 'Y' is a failure, including -1 when the host disconnects.
                var answer = s.ReadByte();
                return answer == AuthOk ? ClientAuthResult.Ok : ClientAuthResult.Failed;
            case AuthRequired:
                var pass = getPassword();
                // On cancel nothing is written back to the host.
                if (pass is null) return ClientAuthResult.Cancelled;
                WriteString(s, pass);
                var verdict = s.ReadByte();
                return verdict == AuthOk ? ClientAuthResult.Ok : ClientAuthResult.Failed;
            default:
                return ClientAuthResult.Failed;
        }
    }

    /// Probe helper: reads the host's opening marker WITHOUT answering.
    /// Only valid as an early consumer of the same byte
    /// HostAuthenticate would have written; the caller must then disconnect.
    public static HostAccessProbe ProbeHostAccess(Stream s)
    {
        // End of stream (-1) and unknown bytes both map to Closed. Unknown is never returned here.
        var marker = s.ReadByte();
        return marker switch
        {
            NoAuth => HostAccessProbe.Open,
            AuthRequired => HostAccessProbe.NeedsPassword,
            AskApproval => HostAccessProbe.Asking,
            _ => HostAccessProbe.Closed,
        };
    }

    private static void WriteString(Stream s, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Span<byte> len = stackalloc byte[4];
        // A 4-byte little-endian length, then the UTF-8 bytes. This must stay in step with
        // ReadString.
        BinaryPrimitives.WriteInt32LittleEndian(len, bytes.Length);
        s.Write(len);
        s.Write(bytes);
        s.Flush();
    }

    private static string? ReadString(Stream s, int max)
    {
        Span<byte> len = stackalloc byte[4];
        if (!ReadExact(s, len, 4)) return null;
        var n = BinaryPrimitives.ReadInt32LittleEndian(len);
        // The length is checked before allocating, so a forged prefix cannot force a large buffer.
        if (n < 0 || n > max) return null;
        var buf = new byte[n];
        // A zero length yields an empty string without reading further.
        if (n > 0 && !ReadExact(s, buf, n)) return null;
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    private static bool ReadExact(Stream s, Span<byte> buf, int n)
    {
        var got = 0;
        while (got < n)
        {
            var r = s.Read(buf.Slice(got, n - got));
            // Read returning 0 means end of stream. Short reads are looped until n bytes have
            // arrived.
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }
}
