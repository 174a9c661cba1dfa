using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace GalveVik.Protocol;

/// <summary>
/// The relay server carries a tunnel; the viewer opens a second TLS session inside that tunnel, end to end with
/// the host, using the host's RAW certificate instead of a chain of trust. The relay just copies bytes in the
/// middle.
/// </summary>
/// <remarks>
/// Why a raw cert instead of a hostname and CA: a bare fallback IP cannot satisfy PKIX name matching. So the
/// host's IDENTITY is carried by its self-signed certificate rather than by whatever IP/port a middleman
/// happens to terminate the connection at. The real check is that the certificate's SHA-256 fingerprint equals
/// the one the viewer was given out-of-band; if the relay (or anyone in the middle) substitutes its own
/// certificate, the pin fails.
/// </remarks>
public static class EndToEnd
{
    public const byte Plain = (byte)'R';
    public const byte Encrypted = (byte)'E';
    /// <summary>
    /// This fixed name is only used as the TLS target host. Validation is by fingerprint alone, so
    /// it need not match any DNS name or the bare fallback IP.
    /// </summary>
    public const string TargetHost = "galvevik-host";

    /// <summary>Upper bound on the TLS handshake inside the tunnel, so a slow or hung peer cannot stall it forever.</summary>
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Supplies this process's own certificate thumbprint, when it has one;
    /// <see cref="CurrentLocalThumbprint"/> swallows any failure of it.</summary>
    public static Func<string>? LocalThumbprint { get; set; }

    internal static string? CurrentLocalThumbprint()
    {
        // A throwing supplier reads as "no thumbprint" instead of failing the caller.
        try { return LocalThumbprint?.Invoke(); } catch { return null; }
    }

    /// <summary>SHA-256 fingerprint of the certificate, as hex.</summary>
    public static string Thumbprint(X509Certificate cert)
    {
        // The result is 64 uppercase hex characters.
        return cert.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>Viewer side: performs the TLS handshake over the plain socket INSIDE the relay as a *client* and verifies
    /// that the certificate is the expected host — no CA; the identity is the raw certificate's fingerprint.</summary>
    public static SslStream ClientWrap(Stream tunnel, string expectedThumbprint, CancellationToken cancel = default)
    {
        var want = expectedThumbprint.Replace(":", "").Trim().ToUpperInvariant();
        // The callback captures the received fingerprint so the catch can tell a pin mismatch
        // apart from a network failure or timeout.
        string? got = null;
        var ssl = new SslStream(tunnel, leaveInnerStreamOpen: false, (_, cert, _, _) =>
        {
            if (cert == null) return false;
            got = Thumbprint(cert);
            return string.Equals(got, want, StringComparison.OrdinalIgnoreCase);
        });
        // Both the caller's token and the 15 s cap cancel the handshake, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(HandshakeTimeout);
        try
        {
            ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = TargetHost, // ignored by the validator; the fingerprint is the identity
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, cts.Token).GetAwaiter().GetResult();
            return ssl;
        }
        catch (Exception ex)
        {
            // Disposing also closes the tunnel, because the SslStream owns it, so the tunnel
            // cannot be reused after a failed handshake.
            ssl.Dispose();
            // Only a certificate that was actually received and did not match becomes
            // IdentityMismatchException. The message shows the first 12 hex characters of each
            // side.
            if (got != null && !string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                throw new IdentityMismatchException(
                    $"a identidade do host não confere (recebido {got[..12]}…, esperado {want[..Math.Min(12, want.Length)]}…)", ex);
            throw;
        }
    }

    /// <summary>Host side: TLS over the same tunnel as a *server*, presenting its own identity certificate.
    /// No client certificate is requested: the host does not pin the viewer.</summary>
    public static SslStream ServerWrap(Stream tunnel, X509Certificate2 identity, CancellationToken cancel = default)
    {
        // There is no validation callback and no client certificate, so TLS here authenticates
        // only the host.
        var ssl = new SslStream(tunnel, leaveInnerStreamOpen: false);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(HandshakeTimeout);
        try
        {
            ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, cts.Token).GetAwaiter().GetResult();
            return ssl;
        }
        catch
        {
            ssl.Dispose();
            throw;
        }
    }

    /// <summary>
    /// This derives from AuthenticationException, so existing handlers still catch it, while
    /// callers can single out a failed pin.
    /// </summary>
    public sealed class IdentityMismatchException : AuthenticationException
    {
        public IdentityMismatchException(string message, Exception inner) : base(message, inner) { }
    }
}
