/*
 * Starts one gateway process and runs it through its registry and relay operations over the
 * network. xUnit builds a single GatewayProcess for this class, so every test here shares the same
 * gateway and registry. Each test uses its own IDs and tunnel names so that entries left behind by
 * one test cannot change the results of another. Client() gives a registry client, Raw sends a
 * literal request line, and Open attaches a relay stream for a tunnel with a one-character side
 * tag.
 */
using System.Security.Authentication;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Gateway;

public class GatewayTests : IClassFixture<GatewayProcess>
{
    private readonly GatewayProcess _gw;

    public GatewayTests(GatewayProcess gw) => _gw = gw;

    [Fact]
    public async Task Registry_RegisterResolveHeartbeatListUnregister()
    {
        // Register takes the ID, tunnel, display name, role, owner fingerprint and thumbprint.
        // Resolve returns the tunnel, name and thumbprint, and Online stays false until a host
        // side is parked on the tunnel.
        var c = _gw.Client();
        Assert.True((await c.RegisterAsync(111222333, "tun-a", "Caixa 1", "host", "fp-a", "AA")).Ok);
        Assert.True((await c.RegisterAsync(444555666, "tun-b", "Caixa 2", "host", "fp-b", "BB")).Ok);

        var a = await c.ResolveAsync(111222333);
        Assert.True(a.Ok);
        Assert.Equal(("tun-a", "Caixa 1", "AA", false), (a.TunnelId, a.Name, a.Thumbprint, a.Online));

        Assert.True((await c.HeartbeatAsync(444555666)).Ok);
        var list = await c.ListAsync();
        var b = list.Entries!.Single(e => e.Id == 444555666);
        Assert.Equal(("127.0.0.1", "host"), (b.LastSeenIp, b.Role));
        // The client and the gateway read the same machine clock, so the skew the gateway reports
        // has to be close to zero. The 60-second bound leaves room for a slow run.
        Assert.True(Math.Abs(b.ClockSkewSeconds) < 60);
        Assert.Contains(list.Entries!, e => e.Id == 111222333);

        // Registration is keyed by the owner fingerprint. The same "fp-a" may replace its own
        // tunnel, while a different fingerprint is refused, as the next test shows.
        Assert.True((await c.RegisterAsync(111222333, "tun-a2", "Caixa 1", "host", "fp-a", "AA")).Ok); // same owner updates
        Assert.Equal("tun-a2", (await c.ResolveAsync(111222333)).TunnelId);

        Assert.True((await c.UnregisterAsync(111222333)).Ok);
        Assert.False((await c.ResolveAsync(111222333)).Ok);
        Assert.DoesNotContain((await c.ListAsync()).Entries!, e => e.Id == 111222333);
    }

    [Fact]
    public async Task Registry_RefusesTakenIdsUnknownIdsAndOpsAndAWrongPin()
    {
        var c = _gw.Client();
        Assert.True((await c.RegisterAsync(777888999, "t", "dono", "host", "fp-owner", "CC")).Ok);
        // The second registration comes from a different owner fingerprint. It must fail and leave
        // the original tunnel "t" in place.
        var taken = await c.RegisterAsync(777888999, "t2", "outro", "host", "fp-other", "DD");
        Assert.False(taken.Ok);
        Assert.Equal("t", (await c.ResolveAsync(777888999)).TunnelId);

        Assert.False((await c.HeartbeatAsync(100000001)).Ok);
        Assert.False((await c.UnregisterAsync(100000001)).Ok);
        var bogus = _gw.Raw("{\"op\":\"bogus\"}");
        Assert.False(bogus.Ok);
        Assert.Contains("unknown op", bogus.Status);
        Assert.False(_gw.Raw("not json").Ok);

        // This client pins a value that does not match the gateway's certificate. The TLS
        // handshake therefore fails before any request is sent.
        var wrongPin = new RegistryClient("127.0.0.1", _gw.Port, new string('0', 64));
        await Assert.ThrowsAsync<AuthenticationException>(() => wrongPin.ListAsync());
    }

    [Fact]
    public async Task Relay_JoinsAParkedHostAndAViewerForTheAccessHandshake()
    {
        var c = _gw.Client();
        await c.RegisterAsync(222333444, "tun-relay", "Balcão", "host", "fp-r", "EE");

        // Parking a host is asynchronous on the gateway side. The loop polls Resolve for up to 10
        // seconds instead of asserting immediately.
        using var host = _gw.Open('H', "tun-relay");
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!(await c.ResolveAsync(222333444)).Online && DateTime.UtcNow < until) await Task.Delay(50);
        Assert.True((await c.ResolveAsync(222333444)).Online);

        var hostSide = Task.Run(() =>
        {
            // The viewer's first byte passes through the relay and reaches the host as the
            // end-to-end mode byte, here Plain. After that comes the access handshake, and then
            // the host doubles three bytes, so 1,2,3 comes back as 2,4,6.
            Assert.Equal(EndToEnd.Plain, host.ReadByte());
            var ok = AccessProtocol.HostAuthenticate(host, AccessPassword.FromPassword("balcao")!, () => false);
            var b = new byte[3];
            host.ReadExactly(b);
            host.Write(b.Select(x => (byte)(x * 2)).ToArray());
            host.Flush();
            return ok;
        });

        using var viewer = _gw.Open('C', "tun-relay");
        viewer.WriteByte(EndToEnd.Plain);
        Assert.Equal(ClientAuthResult.Ok, AccessProtocol.ClientAuthenticate(viewer, () => "balcao"));
        viewer.Write(new byte[] { 1, 2, 3 });
        var back = new byte[3];
        viewer.ReadExactly(back);
        Assert.Equal(new byte[] { 2, 4, 6 }, back);
        Assert.True(hostSide.Result);
        // Once a viewer joins, the host connection is no longer parked, so the tunnel reports
        // offline again.
        Assert.False((await c.ResolveAsync(222333444)).Online);

        host.Dispose();
        Assert.Equal(-1, viewer.ReadByte());  // the host left: the gateway closes the viewer too
    }

    [Fact]
    public void Relay_ClosesAViewerWithNoHostParked()
    {
        using var viewer = _gw.Open('C', "nobody-here");
        Assert.Equal(-1, viewer.ReadByte());
    }

    [Fact]
    public void DiagLog_FollowsTheLoggingJsonSwitch()
    {
        // The shared gateway must have written its own pid marker to the diagnostics log on
        // startup.
        Assert.Contains($"[pid={_gw.Process.Id}] === Main entered ===", File.ReadAllText(GatewayProcess.DiagLog));

        // A second gateway started while logging is disabled must add nothing tagged with its pid.
        // The switch file is deleted afterwards so later runs log again.
        File.WriteAllText(GatewayProcess.LoggingJson, "{ \"enabled\": false }");
        try
        {
            using var quiet = new GatewayProcess();
            Assert.DoesNotContain($"[pid={quiet.Process.Id}]", File.ReadAllText(GatewayProcess.DiagLog));
        }
        finally { File.Delete(GatewayProcess.LoggingJson); }
    }
}
