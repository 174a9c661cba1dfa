/*
 * Tests the connection layer: opening TCP connections with a pinned fallback address, end-to-end
 * TLS pinned to a certificate thumbprint, direct dialing with a time budget, and a Stream adapter
 * over a WebSocket. Every peer is a local listener or an in-memory pair. One self-signed
 * certificate is shared by all tests in this class as the host identity, and Thumb is its SHA-256
 * hash as hex.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

public class NetworkTests
{
    private static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 Cert = TestSupport.SelfSigned("host");
    private static string Thumb => Cert.GetCertHashString(HashAlgorithmName.SHA256);

    [Fact]
    public async Task EndpointConnector_RacesAddressesAndUsesThePinnedFallbackForItsDomain()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The stub server answers every connection with a fixed 200 response with body "ok".
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                var buf = new byte[4096];
                await s.ReadAsync(buf);
                await s.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"u8.ToArray());
            }
        });

        using (var s = await EndpointConnector.ConnectAsync("127.0.0.1", port)) Assert.True(s.Connected && s.NoDelay);
        using (var s = await EndpointConnector.ConnectAsync("localhost", port)) Assert.True(s.Connected);
        // The .invalid top-level domain never resolves, so the connector fails with HostNotFound.
        var ex = await Assert.ThrowsAsync<SocketException>(() => EndpointConnector.ConnectAsync("nowhere.invalid", port));
        Assert.Equal(SocketError.HostNotFound, ex.SocketErrorCode);

        var (ip, match) = (EndpointConnector.FallbackIp, EndpointConnector.FallbackDomainMatch);
        // FallbackIp and FallbackDomainMatch are static and shared. The test sets them and
        // restores them in finally. Because "relay.galvevik.invalid" cannot resolve, a successful
        // request proves that the HTTP handler connected through the fallback address.
        EndpointConnector.FallbackIp = "127.0.0.1";
        EndpointConnector.FallbackDomainMatch = "galvevik.invalid";
        try
        {
            using var http = new HttpClient(EndpointConnector.CreateHttpHandler());
            Assert.Equal("ok", await http.GetStringAsync($"http://relay.galvevik.invalid:{port}/health"));
        }
        finally { (EndpointConnector.FallbackIp, EndpointConnector.FallbackDomainMatch) = (ip, match); }
        listener.Stop();
    }

    [Fact]
    public void EndToEnd_WrapsBothEndsWhenThePinMatches()
    {
        Assert.Equal(Thumb, EndToEnd.Thumbprint(Cert));
        var (hostEnd, viewerEnd) = TestSupport.Pair();
        var host = Task.Run(() =>
        {
            using var ssl = EndToEnd.ServerWrap(hostEnd, Cert);
            var b = new byte[4];
            ssl.ReadExactly(b);
            ssl.Write(b.Reverse().ToArray());
        });
        // The pin is written as lower-case hex pairs separated by colons. ClientWrap has to accept
        // that form as the same thumbprint.
        var pin = string.Join(":", Enumerable.Range(0, 32).Select(i => Thumb.Substring(i * 2, 2))).ToLowerInvariant();
        using var viewer = EndToEnd.ClientWrap(viewerEnd, pin);
        viewer.Write(new byte[] { 1, 2, 3, 4 });
        var back = new byte[4];
        viewer.ReadExactly(back);
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, back);
        host.Wait();
    }

    [Fact]
    public void EndToEnd_RefusesAnotherCertificate()
    {
        var (hostEnd, viewerEnd) = TestSupport.Pair();
        // The host's own handshake error is ignored. The test only checks that the viewer refuses
        // with IdentityMismatchException.
        var host = Task.Run(() => { try { EndToEnd.ServerWrap(hostEnd, TestSupport.SelfSigned("middleman")); } catch { } });
        Assert.Throws<EndToEnd.IdentityMismatchException>(() => EndToEnd.ClientWrap(viewerEnd, Thumb));
        host.Wait();
    }

    /// <summary>A direct-dial host on loopback: TLS with its identity, reads the 65-byte dial, answers with one byte.</summary>
    private static (IPEndPoint Ep, Task<string> Dialed) DirectHost(byte answer, bool handshake = true)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var ep = (IPEndPoint)l.LocalEndpoint;
        // The listener stops after the first accept, so each host serves exactly one dial. The
        // dial is a single tag byte followed by the tunnel ID padded with zeros to 64 bytes. On
        // success the host echoes one byte plus one.
        var dialed = Task.Run(async () =>
        {
            using var tcp = await l.AcceptTcpClientAsync();
            l.Stop();
            // This host accepts the TCP connection but never starts TLS, which lets the dialer's
            // budget run out.
            if (!handshake) { await Task.Delay(2000); return ""; }
            using var ssl = EndToEnd.ServerWrap(tcp.GetStream(), Cert);
            var dial = new byte[65];
            ssl.ReadExactly(dial);
            ssl.WriteByte(answer);
            ssl.Flush();
            if (answer == DirectDialer.Accepted) ssl.WriteByte((byte)(ssl.ReadByte() + 1));
            return (char)dial[0] + Encoding.UTF8.GetString(dial, 1, 64).TrimEnd('\0');
        });
        return (ep, dialed);
    }

    [Fact]
    public void DirectDialer_ReachesTheHostEndToEnd()
    {
        var (ep, dialed) = DirectHost(DirectDialer.Accepted);
        var won = DirectDialer.TryConnect(new[] { ep }, "tunel-1", Thumb, budgetMs: 5000)!;
        Assert.Equal(ep, won.Endpoint);
        won.Stream.WriteByte(41);
        Assert.Equal(42, won.Stream.ReadByte());
        Assert.Equal("Ctunel-1", dialed.Result);
        won.Stream.Dispose();
    }

    [Fact]
    public void DirectDialer_FallsBackOnRefusalWrongPinAndRemembersSlowMisses()
    {
        // Each of these must return null instead of throwing: a host that answers 'N', a host with
        // a different certificate, and an empty endpoint list.
        var (declined, _) = DirectHost((byte)'N');
        Assert.Null(DirectDialer.TryConnect(new[] { declined }, "t", Thumb, budgetMs: 5000));

        var (other, _) = DirectHost(DirectDialer.Accepted);
        Assert.Null(DirectDialer.TryConnect(new[] { other }, "t", TestSupport.SelfSigned("x").GetCertHashString(HashAlgorithmName.SHA256), budgetMs: 5000));
        Assert.Null(DirectDialer.TryConnect(Array.Empty<IPEndPoint>(), "t", Thumb));

        // The first dial to the silent host uses up its 300 ms. The second dial for the same
        // tunnel and endpoint is skipped, and the log records that.
        var (silent, _) = DirectHost(0, handshake: false);
        Assert.Null(DirectDialer.TryConnect(new[] { silent }, "slow", Thumb, budgetMs: 300));
        var logs = new List<string>();
        Assert.Null(DirectDialer.TryConnect(new[] { silent }, "slow", Thumb, budgetMs: 300, log: logs.Add));
        Assert.Contains(logs, l => l.Contains("skipped"));
    }

    [Fact]
    public async Task WebSocketStream_CarriesFramesAndEndsOnClose()
    {
        var (a, b) = TestSupport.Pair();
        using var serverWs = WebSocket.CreateFromStream(a, isServer: true, subProtocol: null, TimeSpan.FromSeconds(30));
        using var clientWs = WebSocket.CreateFromStream(b, isServer: false, subProtocol: null, TimeSpan.FromSeconds(30));
        var sender = new GalveVik.Protocol.WebSocketStream(serverWs);
        var receiver = new GalveVik.Protocol.WebSocketStream(clientWs);

        // The 5000-byte tile may cross several WebSocket messages, so reading it back shows that
        // the stream joins them together.
        new TiledFrameMessage
        {
            FrameId = 3, Width = 10, Height = 10, Type = FrameType.Keyframe,
            Tiles = new[] { new Tile { X = 0, Y = 0, Width = 10, Height = 10, JpegData = new byte[5000] } },
        }.Write(sender);
        var got = TiledFrameMessage.Read(receiver)!;
        Assert.Equal(3u, got.FrameId);
        Assert.Equal(5000, got.Tiles[0].JpegData.Length);

        // After the peer closes, Read returns 0 and the frame reader returns null. The stream
        // cannot seek, so setting Position throws.
        await serverWs.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal(0, receiver.Read(new byte[10], 0, 10));
        Assert.Null(TiledFrameMessage.Read(receiver));
        Assert.Throws<NotSupportedException>(() => receiver.Position = 1);
    }
}
