using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GalveVik.Protocol;

/// <summary>
/// TCP connect with a failover onto <see cref="FallbackIp"/> when the working domain is unreachable.
///
/// Hosts: the primary and fallback IPs serve the SAME tunnel but with DIFFERENT certificates. When the
/// domain resolves, connecting directly to the literal IP would ask for that IP's certificate — which we
/// do not have, so the connection would die on the handshake even with a perfectly good pin. So when we
/// fall back onto the IP, only the TCP connection goes there; TLS still runs against the host name.
/// </summary>
public static class EndpointConnector
{
    /// <summary>
    /// Mutable statics are shared by every connection in the process; changing them affects later
    /// connects.
    /// </summary>
    public static string FallbackIp = "203.0.113.3";
    public static string FallbackDomainMatch = "remote-relay.example";

    /// <summary>A handler for <c>HttpClient</c>/<c>HubConnection</c> that does happy-eyeballs failover.</summary>
    public static SocketsHttpHandler CreateHttpHandler() => new()
    {
        ConnectCallback = static async (ctx, ct) =>
        {
            // Happy-eyeballs connect to the resolved host; the TLS name the handler uses stays the
            // original host, not the chosen IP.
            var socket = await ConnectAsync(ctx.DnsEndPoint.Host, ctx.DnsEndPoint.Port, ct).ConfigureAwait(false);
            // NetworkStream owns/disposes the socket, so the pool releasing the connection releases the TCP too.
            return new NetworkStream(socket, ownsSocket: true);
        },
    };

    public static async Task<Socket> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        var candidates = new List<IPAddress>();
        if (IPAddress.TryParse(host, out var literal))
        {
            candidates.Add(literal);
        }
        else
        {
            // DNS failure is swallowed so the fallback IP can still be tried; with no fallback
            // match this ends in WSAHOST_NOT_FOUND. A cancellation reaches the caller.
            try { candidates.AddRange(await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false)); }
            catch when (!ct.IsCancellationRequested) { /* DNS failed — fall through below, maybe the fallback IP still works */ }
        }

        // DNS still resolves but the link is down, or the endpoint has no record — try the fallback too.
        if (host.Contains(FallbackDomainMatch, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(FallbackIp)
            && IPAddress.TryParse(FallbackIp, out var fallback)
            && !candidates.Contains(fallback))
        {
            candidates.Add(fallback);
        }

        if (candidates.Count == 0)
            throw new SocketException(11001); // WSAHOST_NOT_FOUND

        // A single candidate takes the direct path, so its exception propagates unchanged.
        if (candidates.Count == 1)
            return await ConnectOneAsync(candidates[0], port, ct).ConfigureAwait(false);

        // Try all of them at once — a dead address otherwise takes a full connect timeout to give up on.
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets the first success cancel the others while still honouring the
        // caller's token.
        var pending = candidates.Select(ip => ConnectOneAsync(ip, port, abort.Token)).ToList();

        Socket? winner = null;
        Exception? last = null;
        // Every pending attempt is awaited, even after a win, so late successes are disposed
        // rather than leaked.
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(done);
            try
            {
                var sock = await done.ConfigureAwait(false);
                if (winner is null)
                {
                    winner = sock;
                    abort.Cancel(); // stop the rest
                }
                else
                {
                    try { sock.Dispose(); } catch { }
                }
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        // When all attempts fail, the last observed error is rethrown; cancellations of losing
        // attempts can never hide a winner.
        return winner ?? throw last ?? new SocketException(10065); // WSAEHOSTUNREACH
    }

    private static async Task<Socket> ConnectOneAsync(IPAddress ip, int port, CancellationToken ct)
    {
        var sock = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            // This is a connection the user sits and watches — Nagle would add dozens of milliseconds
            // to every click.
            NoDelay = true,
        };
        try
        {
            // On failure, the socket is disposed before rethrowing, so callers never receive or
            // leak a half-open socket.
            await sock.ConnectAsync(ip, port, ct).ConfigureAwait(false);
            return sock;
        }
        catch
        {
            try { sock.Dispose(); } catch { }
            throw;
        }
    }
}

/// <summary>
/// End-to-end encryption.
///
/// The relaying server is a service we operate; the person receiving the support session is the one who
/// might not trust it. Protecting the pipe itself (WSS) is not enough, because the whole point of the
/// architecture is that traffic passes THROUGH a third party we rely on. This layer makes that party
/// unable to read the session without depending on it: it sees an opaque stream of bytes, no password,
/// no clipboard, no keystrokes.
///
/// How it works
/// ------------
/// 1. The host holds its <b>own</b> X.509 certificate; the viewer knows the <b>fingerprint</b> of that
///    certificate in advance.
/// 2. The two sides run TLS <i>inside</i> the already-open tunnel for that session. The viewer accepts
///    <b>only</b> a certificate whose fingerprint matches the expected one — no certificate authorities,
///    nothing public.
/// 3. With TLS 1.3 the session key comes from ephemeral Diffie-Hellman, which gives forward secrecy:
///    recording the traffic today and stealing the keys tomorrow reveals nothing.
///
/// A man in the middle who relays the TCP stream presents its own certificate, its fingerprint is compared
/// against the expected one, and the handshake fails with <see cref="IdentityMismatchException"/>.
///
/// What this does NOT protect
/// --------------------------
/// Whoever is relaying still sees the hostname it connected to and the timing. It cannot read or forge
/// the content. If the host's key file is stolen, that pairing is broken.
/// </summary>
public static class EndToEnd
{
    /// <summary>'R' — a normal session. Every connection opens with this byte, even when encryption is off.</summary>
    public const byte Plain = 0x52;

    /// <summary>'E' — this connection runs inside an encrypted tunnel. What YOU turn on.</summary>
    public const byte Encrypted = 0x45;

    /// <summary>What the outer relay is asked to forward. The host does not verify this name —
    /// it relays every connection to the same destination, so the traffic is indistinguishable by hostname.</summary>
    public const string TargetHost = "galvevik-host";

    /// <summary>
    /// The viewer's own certificate thumbprint, used to send whether encryption is switched on when the
    /// viewer CONNECTS to a host (the P2P direction). Without this the host answers "PLAIN" on every
    /// relayed connection, and a session the user turned encryption on for is not encrypted at all.
    /// Wired in by the viewer once its key exists; null on the host side.
    /// </summary>
    public static Func<string?>? LocalThumbprint { get; set; }

    internal static string? CurrentLocalThumbprint()
    {
        // A throwing provider is treated as no thumbprint rather than failing the connection.
        try { return LocalThumbprint?.Invoke(); }
        catch { return null; }
    }

    /// <summary>The fingerprint that is compared and that you read out loud: SHA-256 of the certificate, 64 hex characters.</summary>
    public static string Thumbprint(System.Security.Cryptography.X509Certificates.X509Certificate cert)
        => (cert as System.Security.Cryptography.X509Certificates.X509Certificate2
            ?? new System.Security.Cryptography.X509Certificates.X509Certificate2(cert))
           .GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);

    /// <summary>The certificate didn't match the pin and there is no route around it — the whole point of the scheme.</summary>
    public sealed class IdentityMismatchException : System.Security.Authentication.AuthenticationException
    {
        public IdentityMismatchException(string message, System.Exception inner) : base(message, inner) { }
    }

    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Negotiate the encrypted tunnel as the CLIENT (the viewer).
    ///
    /// Whatever is on the other end is only trusted if its certificate fingerprint matches the expected
    /// fingerprint. The pin check happens while the handshake is in progress, not after it: a man in the
    /// middle has already reached this side by the time its certificate is on the table. The callback
    /// decides, and refuses on a mismatch.
    /// </summary>
    public static System.Net.Security.SslStream ClientWrap(System.IO.Stream tunnel,
        string expectedThumbprint, CancellationToken cancel = default)
    {
        // Normalise a fingerprint that may arrive with colons or whitespace before comparing.
        var want = expectedThumbprint.Replace(":", "").Trim().ToUpperInvariant();
        // Captured by the validation callback so the catch can tell a pin mismatch from other
        // handshake failures.
        string? got = null;

        var ssl = new System.Net.Security.SslStream(
            tunnel,
            false,
            (_, cert, _, _) =>
            {
                // A peer that sends no certificate is refused; no chain or name checks apply, only
                // the SHA-256 pin.
                if (cert is null) return false;
                got = Thumbprint(cert);
                return string.Equals(got, want, StringComparison.OrdinalIgnoreCase);
            });

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Handshake is bounded to 15 s, so a silent relay cannot hang this synchronous call.
        timeout.CancelAfter(HandshakeTimeout);
        try
        {
            // Blocks the calling thread until the handshake finishes; the TargetHost is a fixed
            // name, not a hostname that gets checked.
            ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost = TargetHost,
                // With TLS 1.3 the session key comes from ephemeral Diffie-Hellman, so recording the
                // traffic and stealing the keys later still leaves previous sessions unreadable.
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                    | System.Security.Authentication.SslProtocols.Tls13,
            }, timeout.Token).GetAwaiter().GetResult();
            return ssl;
        }
        catch (Exception ex)
        {
            // Disposing the SslStream also closes the tunnel, since leaveInnerStreamOpen is false.
            ssl.Dispose();
            // Only a mismatch after a certificate was actually seen becomes
            // IdentityMismatchException; timeouts and I/O errors rethrow as is.
            if (got is not null && !string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
            {
                throw new IdentityMismatchException(
                    $"a identidade do host não confere (recebido {got[..12]}…, esperado {want[..Math.Min(12, want.Length)]}…)", ex);
            }
            throw;
        }
    }

    /// <summary>Negotiate the encrypted tunnel as the SERVER (the host) with this side's own identity certificate.</summary>
    public static System.Net.Security.SslStream ServerWrap(System.IO.Stream tunnel,
        System.Security.Cryptography.X509Certificates.X509Certificate2 identity,
        CancellationToken cancel = default)
    {
        var ssl = new System.Net.Security.SslStream(tunnel, leaveInnerStreamOpen: false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(HandshakeTimeout);
        try
        {
            ssl.AuthenticateAsServerAsync(new System.Net.Security.SslServerAuthenticationOptions
            {
                ServerCertificate = identity,
                // No client certificate is requested.
                ClientCertificateRequired = false,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                    | System.Security.Authentication.SslProtocols.Tls13,
            }, timeout.Token).GetAwaiter().GetResult();
            return ssl;
        }
        catch
        {
            // A failed handshake also closes the underlying tunnel.
            ssl.Dispose();
            throw;
        }
    }
}
