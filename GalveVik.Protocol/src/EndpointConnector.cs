using System.Net;
using System.Net.Sockets;

namespace GalveVik.Protocol;

/// <summary>
/// The resolver the whole run shares (viewer's ws, the relay tunnel it carves off that connection, and the
/// REST client to the same server): try every address the name resolves to, and for our own domain also try a
/// pinned public IP of our own.
/// </summary>
/// <remarks>
/// <para>
/// The name can be looked up fine and still be unreachable in practice. That is not a DNS problem and no amount of DNS retrying fixes it.
/// </para>
/// <para><b>Multi-target racing.</b> A host that publishes multiple records, or resolves as a dual-stack
/// (IPv4+IPv6) name, can hand whatever auto-picks the address an unreachable first choice, and the connection
/// then never gets a second chance on its own. So every candidate address (every record the resolver returns,
/// plus the pinned IP when the name is ours) connects in parallel.
/// </para>
/// <para>Whichever finishes TCP first wins, and every other attempt is cancelled the moment a winner is known.</para>
/// </remarks>
public static class EndpointConnector
{
    /// <summary>The pinned public IP added as a candidate for our own domain. Settable without a rebuild.</summary>
    public static string FallbackIp = "203.0.113.10";

    /// <summary>Which host names this IP is a fallback for — never a guess for an arbitrary name, only for ours.
    /// Settable without a rebuild, together with FallbackIp.</summary>
    public static string FallbackDomainMatch = "vendor-relay.example";

    /// <summary>Bridges this onto HttpClient: same resolution path, same candidate list, same pinned fallback as
    /// the tunnel dial itself.</summary>
    public static SocketsHttpHandler CreateHttpHandler() => new()
    {
        ConnectCallback = async (ctx, ct) => new NetworkStream(
            await ConnectAsync(ctx.DnsEndPoint.Host, ctx.DnsEndPoint.Port, ct), ownsSocket: true),
    };

    /// <summary>Returns a <i>connected</i> socket — whichever one won the race, already Nagle-off.</summary>
    public static async Task<Socket> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        var candidates = new List<IPAddress>();
        if (IPAddress.TryParse(host, out var direct)) candidates.Add(direct);
        else
        {
            // A DNS failure is swallowed so the pinned IP below can still be tried; a cancellation
            // reaches the caller.
            try { candidates.AddRange(await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false)); }
            catch when (!ct.IsCancellationRequested) { /* NameResolutionFailure with nothing at hand falls through to the pinned IP below */ }
        }

        // This is a case-insensitive substring match, so any host name containing the match string
        // qualifies. The fallback is skipped when DNS already returned it, so the same address is
        // never dialed twice.
        if (host.Contains(FallbackDomainMatch, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(FallbackIp) && IPAddress.TryParse(FallbackIp, out var fallback) && !candidates.Contains(fallback))
            candidates.Add(fallback);

        // If nothing resolved and no fallback applies, this surfaces as HostNotFound, the same as
        // a plain DNS failure.
        if (candidates.Count == 0) throw new SocketException((int)SocketError.HostNotFound);
        // A single candidate has nothing to race against, so no linked source is created.
        if (candidates.Count == 1) return await ConnectOneAsync(candidates[0], port, ct).ConfigureAwait(false);

        // Race everything at once: the first TCP connect wins and the rest are cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = candidates.Select(ip => ConnectOneAsync(ip, port, linked.Token)).ToList();
        Socket? winner = null;
        Exception? last = null;
        // Every task is drained so that sockets connecting after the winner are disposed.
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(done);
            try
            {
                // Awaiting a finished task rethrows its failure, and the most recent one is kept
                // for the final throw.
                var s = await done.ConfigureAwait(false);
                if (winner == null) { winner = s; linked.Cancel(); }
                else { try { s.Dispose(); } catch { } } // resolved too late to matter; nobody else can still claim it
            }
            catch (Exception ex) { last = ex; }
        }
        // When every candidate fails, the caller sees the last real socket error; HostUnreachable
        // is only a backstop.
        return winner ?? throw last ?? new SocketException((int)SocketError.HostUnreachable);
    }

    private static async Task<Socket> ConnectOneAsync(IPAddress ip, int port, CancellationToken ct)
    {
        // The socket takes the candidate's own address family, so IPv6 records are dialed over
        // IPv6.
        var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // A failed socket is disposed before rethrowing, so losing attempts leave nothing open.
        try { await s.ConnectAsync(ip, port, ct).ConfigureAwait(false); return s; }
        catch { try { s.Dispose(); } catch { } throw; }
    }
}
