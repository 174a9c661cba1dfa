using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace GalveVik.Protocol;

/// <summary>
/// LAN peer-to-peer. The corporate server is treated as a signalling channel: it tells the host a viewer is
/// coming, both sides learn each other's LAN address, and from then on the session flows directly between the
/// two PCs.
/// </summary>
/// <remarks>
/// <para>
/// The viewer already knows the host's identity certificate (TOFU pinned), so the direct channel can be the
/// exact same end-to-end TLS the relayed one uses — the relay genuinely drops to a byte pipe. A man in the
/// middle on the direct path fails the certificate pin exactly the way a relaying server would; the checks are
/// unchanged, they just stop depending on the middleman being honest.
/// </para>
/// <para>
/// Race shape: every candidate LAN address connects in parallel; the first to complete the handshake wins and
/// the rest are cancelled. No ping-pong grading — the first that *works* is fastest, since there is nothing to
/// compare a LAN hit against. If all fail, the caller falls back to relaying.
/// </para>
/// </remarks>
public static class DirectDialer
{
    /// <summary>Idle byte the host writes once it has accepted the direct connection, so the viewer knows it was
    /// identity-verified end to end (same role the `E`/`R` plain-mode byte plays).</summary>
    public const byte Accepted = (byte)'A';

    public const int DefaultBudgetMs = 1200;

    /// <summary>Remembers a destination that just failed direct, so reconnecting does not re-pay the whole
    /// budget.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _failedUntil = new();

    /// <summary>Only the slow kind counts (see <see cref="TryConnect"/>): anything that came back well inside
    /// the budget is taken at face value either way.</summary>
    public static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(5);

    /// <summary>The result of a won race: the now-authenticated end-to-end stream over the direct socket.
    /// <see cref="Endpoint"/> is what won, for the caller's log.</summary>
    public sealed record Result(Stream Stream, IPEndPoint Endpoint, TcpClient Tcp);

    // One direct socket, first to complete wins — the others are killed as soon as one lands, since there is
    // no quality signal to let them finish "better" (see the file comment).
    public static Result? TryConnect(IReadOnlyList<IPEndPoint> candidates, string tunnelId, string e2eThumbprint,
        int budgetMs = DefaultBudgetMs, CancellationToken cancel = default, Action<string>? log = null)
    {
        // With no candidates or no pin there is no way to verify the host end to end, so this
        // returns at once and never touches the backoff table.
        if (candidates.Count == 0 || string.IsNullOrWhiteSpace(e2eThumbprint)) return null;
        var key = tunnelId + "|" + string.Join(";", candidates);
        if (_failedUntil.TryGetValue(key, out var until) && DateTime.UtcNow < until)
        {
            log?.Invoke($"direct: skipped (no LAN path a moment ago; retry after {until.ToLocalTime():HH:mm:ss})");
            return null;
        }
        // This times only this call's race. With the default 1200 ms, a miss is remembered only if
        // it took 1150 ms or more; a caller cancellation is never remembered.
        var swBudget = Stopwatch.StartNew();
        var won = TryConnectCore(candidates, tunnelId, e2eThumbprint, budgetMs, cancel, log);
        // Remember only the genuinely-slow kind of miss: a destination that answered RST/timed out inside a few
        // hundred milliseconds on a fresh connect is cheap to retry next time, while one that consumed the whole
        // budget without ever winning is the never-ending silent wait this backoff exists to skip.
        if (won == null && !cancel.IsCancellationRequested && swBudget.ElapsedMilliseconds >= budgetMs - 50)
            _failedUntil[key] = DateTime.UtcNow + FailureBackoff;
        else if (won != null)
            _failedUntil.TryRemove(key, out _);
        return won;
    }

    private static Result? TryConnectCore(IReadOnlyList<IPEndPoint> candidates, string tunnelId, string e2eThumbprint,
        int budgetMs, CancellationToken cancel, Action<string>? log)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The budget covers the whole attempt: TCP connect, TLS handshake, dial frame and the
        // accept byte, not just the connect.
        cts.CancelAfter(budgetMs);
        // Each attempt starts on the thread pool, so every candidate is in flight at the same
        // time.
        var pending = candidates.Select(ep => Task.Run(() => Attempt(ep, tunnelId, e2eThumbprint, cts.Token, log))).ToList();
        Result? winner = null;
        try
        {
            while (pending.Count > 0)
            {
                // This blocks the calling thread. The loop drains every task, even after a winner,
                // so a late success is disposed rather than leaked.
                var done = Task.WhenAny(pending).GetAwaiter().GetResult();
                pending.Remove(done);
                // Faulted or cancelled attempts and null results (refused, pin mismatch, no accept
                // byte) are skipped without ending the race.
                if (done.Status != TaskStatus.RanToCompletion || done.Result is not { } r) continue;
                // Only the first success is kept. Cancelling stops the others, and any second
                // success that still lands is disposed, which also closes its socket because the
                // SslStream owns it.
                if (winner == null) { winner = r; cts.Cancel(); } else { try { r.Stream.Dispose(); } catch { } }
            }
        }
        catch { }
        return winner;
    }

    private static async Task<Result?> Attempt(IPEndPoint ep, string tunnelId, string thumb, CancellationToken ct, Action<string>? log)
    {
        var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        // Best effort: keepalive so a direct path that silently dies underneath the session is noticed.
        try
        {
            // With these values, the first probe goes out after 15 s idle, then one every 5 s for
            // 3 retries. A dead path is noticed after about 30 s.
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch { }
        SslStream? ssl = null;
        try
        {
            await tcp.ConnectAsync(ep.Address, ep.Port, ct).ConfigureAwait(false);
            // This normalises the pin so "ab:cd:…" and "ABCD…" both compare against the uppercase
            // hex fingerprint.
            var want = thumb.Replace(":", "").Trim().ToUpperInvariant();
            // Chain and name errors are ignored entirely; only the SHA-256 fingerprint decides.
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                (_, cert, _, _) => cert != null && string.Equals(EndToEnd.Thumbprint(cert), want, StringComparison.OrdinalIgnoreCase));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = EndToEnd.TargetHost,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, ct).ConfigureAwait(false);
            // The dial frame is always 65 bytes: 'C', then the tunnel id in UTF-8, cut at 64 bytes
            // or zero-padded. For example, "abc" becomes 'C','a','b','c' followed by 61 zero
            // bytes.
            var dial = new byte[1 + 64];
            dial[0] = (byte)'C';
            var tid = System.Text.Encoding.UTF8.GetBytes(tunnelId);
            Array.Copy(tid, 0, dial, 1, Math.Min(tid.Length, 64));
            await ssl.WriteAsync(dial, ct).ConfigureAwait(false);
            await ssl.FlushAsync(ct).ConfigureAwait(false);
            var b = new byte[1];
            // A zero-length read (host closed) or any byte other than Accepted means the host
            // declined. Returning null lets the other candidates keep racing.
            if (await ssl.ReadAsync(b, ct).ConfigureAwait(false) != 1 || b[0] != Accepted)
            {
                // Host outdated / not pinned / mid re-key: old hosts don't accept a direct dial, and that is
                // expected, not an error worth a log line per viewer.
                ssl.Dispose(); tcp.Dispose();
                return null;
            }
            log?.Invoke($"direct: {ep} accepted (LAN peer-to-peer)");
            return new Result(ssl, ep, tcp);
        }
        catch (Exception ex)
        {
            // Once the race is cancelled, by a winner or by the budget, the losers' exceptions are
            // expected and go unlogged.
            if (!ct.IsCancellationRequested)
                log?.Invoke($"direct: {ep} failed: {ex.GetType().Name}: {ex.Message}");
            try { ssl?.Dispose(); } catch { }
            try { tcp.Dispose(); } catch { }
            return null;
        }
    }
}
