using System.Net;
using System.Net.Sockets;
using System.Text;
using GalveVik.Client;
using Xunit;

namespace GalveVik.Tests.Client;

public class ClientLogAndDoctorTests
{
    private static readonly string Switch = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik", "logging.json");

    private static void Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(50);
    }

    [Fact]
    public void ClientLog_WritesLinesAndFollowsItsLoggingJsonSwitch()
    {
        ClientLog.Log("ligado-1");
        Assert.Contains($"[pid={Environment.ProcessId}] ligado-1", File.ReadAllText(ClientLog.LogFilePath));

        File.WriteAllText(Switch, "{ \"enabled\": false }");
        try
        {
            Until(() => !ClientLog.Enabled);
            ClientLog.Log("desligado");
            Assert.DoesNotContain("desligado", File.ReadAllText(ClientLog.LogFilePath));
        }
        finally { File.WriteAllText(Switch, "{ \"enabled\": true }"); }
        Until(() => ClientLog.Enabled);
        ClientLog.Log("ligado-2");
        Assert.Contains("ligado-2", File.ReadAllText(ClientLog.LogFilePath));
    }

    /// <summary>A loopback HTTP server answering every request with the given status.</summary>
    private static int Health(int status)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _ = Task.Run(async () =>
        {
            for (var answered = false; !answered;) // the doctor's bare TCP check comes first, then GET /health
            {
                using var c = await l.AcceptTcpClientAsync();
                var s = c.GetStream();
                if (await s.ReadAsync(new byte[4096]) == 0) continue;
                await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                answered = true;
            }
            l.Stop();
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    [Fact]
    public async Task ConnectionDoctor_ChecksDnsTcpAndHealth()
    {
        Assert.Equal(new ConnectionDoctor.Result(true, "ok"), await ConnectionDoctor.DiagnoseAsync("http://127.0.0.1/", Health(200)));
        Assert.True((await ConnectionDoctor.DiagnoseAsync("https://localhost:8443/portal/", Health(200))).Ok);
        var down = await ConnectionDoctor.DiagnoseAsync("127.0.0.1", Health(503));
        Assert.Equal((false, "Portal respondeu 503 — pode estar fora do ar."), (down.Ok, down.Message));

        var closed = TestSupport.FreePort();
        Assert.Contains($"porta {closed}", (await ConnectionDoctor.DiagnoseAsync("127.0.0.1", closed)).Message);
        Assert.Equal("Servidor não configurado — abra Configurações.", (await ConnectionDoctor.DiagnoseAsync(" https:// ", 443)).Message);
        Assert.StartsWith("Sem internet?", (await ConnectionDoctor.DiagnoseAsync("nowhere.invalid", 443)).Message);
    }
}
