/*
 * Checks the access handshake between a host and a connecting client over an in-memory loopback
 * pair. It covers the password, ask-on-connect and open modes, the probe that reads the host's
 * mode, and the access settings that are saved and loaded again. Each exchange runs the host on a
 * worker task and the client on the test thread.
 */
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

public class AccessTests
{
    /// <summary>Runs the host side on one end of a loopback connection and the client on the other.</summary>
    private static (bool? Host, ClientAuthResult Client, bool Waited) Run(AccessPassword pw, Func<bool> ask, Func<string?> password)
    {
        // The host result is null when the host side sees the connection drop, which happens once
        // the client gives up and disposes its end. The client end is disposed after
        // authenticating so that a host still waiting on a read stops blocking.
        var (hostEnd, clientEnd) = TestSupport.Pair();
        var host = Task.Run(() =>
        {
            try { return (bool?)AccessProtocol.HostAuthenticate(hostEnd, pw, ask); }
            catch (IOException) { return null; }
        });
        var waited = false;
        // The third callback runs when the client is told to wait for the host's decision. Waited
        // is therefore true only in ask-on-connect mode.
        var client = AccessProtocol.ClientAuthenticate(clientEnd, password, () => waited = true);
        clientEnd.Dispose();
        return (host.Result, client, waited);
    }

    [Fact]
    public void Password_RightWrongAndCancelled()
    {
        var pw = AccessPassword.FromPassword("s3nha")!;
        Assert.Equal((true, ClientAuthResult.Ok, false), Run(pw, () => true, () => "s3nha"));
        Assert.Equal((false, ClientAuthResult.Failed, false), Run(pw, () => true, () => "errada"));
        // A null password means the user cancelled. The host then either refuses or loses the
        // connection, and it never accepts.
        var cancelled = Run(pw, () => true, () => null);
        Assert.Equal(ClientAuthResult.Cancelled, cancelled.Client);
        Assert.NotEqual(true, cancelled.Host);
        Assert.Null(AccessPassword.FromPassword(""));
    }

    [Fact]
    public void AskOnConnect_AcceptedDeniedAndThrowingPrompt()
    {
        // A default AccessPassword asks on every connect. The host's ask callback decides the
        // result, and a callback that throws counts as a refusal.
        var ask = new AccessPassword();
        Assert.Equal((true, ClientAuthResult.Ok, true), Run(ask, () => true, () => "unused"));
        Assert.Equal((false, ClientAuthResult.Failed, true), Run(ask, () => false, () => "unused"));
        Assert.Equal((false, ClientAuthResult.Failed, true), Run(ask, () => throw new TimeoutException(), () => "unused"));
    }

    [Fact]
    public void Open_LetsTheClientStraightIn()
    {
        var open = new AccessPassword { AskOnConnect = false };
        // The client's password callback throws, which proves that in open mode the client is
        // never asked for a password.
        Assert.Equal((true, ClientAuthResult.NoAuth, false), Run(open, () => false, () => throw new InvalidOperationException()));
    }

    [Fact]
    public void Probe_ReadsTheHostModeWithoutAnswering()
    {
        HostAccessProbe Probe(AccessPassword pw)
        {
            var (hostEnd, clientEnd) = TestSupport.Pair();
            // The probe reads the host's opening mode and then drops the connection without
            // answering. The host's resulting IOException is swallowed so that Wait does not
            // fault.
            var host = Task.Run(() => { try { AccessProtocol.HostAuthenticate(hostEnd, pw, () => false); } catch (IOException) { } });
            var r = AccessProtocol.ProbeHostAccess(clientEnd);
            clientEnd.Dispose();
            host.Wait();
            return r;
        }
        Assert.Equal(HostAccessProbe.NeedsPassword, Probe(AccessPassword.FromPassword("x")!));
        Assert.Equal(HostAccessProbe.Asking, Probe(new AccessPassword()));
        Assert.Equal(HostAccessProbe.Open, Probe(new AccessPassword { AskOnConnect = false }));
        // An empty stream ends before any mode byte arrives, so it is reported as Closed.
        Assert.Equal(HostAccessProbe.Closed, AccessProtocol.ProbeHostAccess(new MemoryStream()));
    }

    [Fact]
    public void OversizePasswordLengthIsRejectedByTheHost()
    {
        var (hostEnd, clientEnd) = TestSupport.Pair();
        var host = Task.Run(() => AccessProtocol.HostAuthenticate(hostEnd, AccessPassword.FromPassword("x")!, () => true));
        // 'A' is the first byte the host sends. The client then claims a 100,000-byte password,
        // and the host rejects that length with 'X' instead of reading it.
        Assert.Equal('A', clientEnd.ReadByte());
        clientEnd.Write(BitConverter.GetBytes(100_000));
        Assert.Equal('X', clientEnd.ReadByte());
        Assert.False(host.Result);
    }

    [Fact]
    public void SavedGate_PasswordOpenAndBackToAsk()
    {
        // Set, SetOpen and Load work on persisted state. The finally block always returns it to
        // ask-on-connect so that later runs start from the default.
        try
        {
            Assert.True(AccessPassword.Set("guardada"));
            var saved = AccessPassword.Load();
            Assert.True(saved.Enabled && saved.Verify("guardada") && !saved.Verify("outra"));

            Assert.True(AccessPassword.SetOpen());
            Assert.False(AccessPassword.Load().AskOnConnect);

            Assert.True(AccessPassword.Set(null));
            var ask = AccessPassword.Load();
            Assert.True(ask.AskOnConnect && !ask.Enabled);

            // A salt and hash that cannot be decoded make Verify return false instead of throwing.
            Assert.False(new AccessPassword { Enabled = true, Salt = "%%", Hash = "%%" }.Verify("x"));
        }
        finally { AccessPassword.Set(null); }
    }
}
