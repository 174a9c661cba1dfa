using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalveVik.Client;
using GalveVik.ClientTray;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalveVik.ClientTray.Tests;

public class TrayTests
{
    public TrayTests() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    private static void PumpUntil(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static Button ButtonOf(Form f, string text) => f.Controls.OfType<Button>().Single(b => b.Text == text);

    private static ConnectionProfile Saved() => new()
    {
        Name = "Loja", GatewayHost = "gw.local", GatewayPort = 443, TunnelId = "t-1", ThumbprintPin = "AB", NoTls = false, Fullscreen = true,
    };

    [Fact]
    public void EditForm_OkCommitsTrimmedFieldsBareThumbprintAndPortFallback()
    {
        var profile = Saved();
        using var form = new ConnectionEditForm(profile, autoProbeThumbprint: false);
        form.Show();
        var boxes = form.Controls.OfType<TextBox>().ToList();
        Assert.Equal(new[] { "Loja", "gw.local", "443", "t-1", "AB" }, boxes.Select(b => b.Text));
        boxes[0].Text = "  Filial  ";
        boxes[1].Text = " gw2.local ";
        boxes[2].Text = "abc";
        boxes[3].Text = " t-2 ";
        boxes[4].Text = " ab:cd ef ";
        form.Controls.OfType<CheckBox>().First().Checked = true;
        ButtonOf(form, "OK").PerformClick();
        Assert.Equal(("Filial", "gw2.local", 9000, "t-2", "ABCDEF", true, true),
            (profile.Name, profile.GatewayHost, profile.GatewayPort, profile.TunnelId, profile.ThumbprintPin, profile.NoTls, profile.Fullscreen));

        boxes[2].Text = "0";
        ButtonOf(form, "OK").PerformClick();
        Assert.Equal(9000, profile.GatewayPort);
    }

    [Fact]
    public void EditForm_CancelLeavesTheProfileAsItWas()
    {
        var profile = Saved();
        using var form = new ConnectionEditForm(profile, autoProbeThumbprint: false);
        form.Show();
        foreach (var box in form.Controls.OfType<TextBox>()) box.Text = "mudou";
        ButtonOf(form, "Cancelar").PerformClick();
        Assert.Equal(("Loja", "gw.local", 443, "t-1", "AB"), (profile.Name, profile.GatewayHost, profile.GatewayPort, profile.TunnelId, profile.ThumbprintPin));
    }

    [Fact]
    public void EditForm_ProbeReadsTheGatewayThumbprint()
    {
        var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway-test.pfx")), "segredo");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(() =>
        {
            using var tcp = listener.AcceptTcpClient();
            using var ssl = new SslStream(tcp.GetStream());
            try { ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false); } catch { }
        });

        using var form = new ConnectionEditForm(new ConnectionProfile(), autoProbeThumbprint: true);
        form.Show();
        var boxes = form.Controls.OfType<TextBox>().ToList();
        boxes[1].Text = "127.0.0.1";
        boxes[2].Text = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        ButtonOf(form, "Detectar").PerformClick();
        PumpUntil(() => boxes[4].Text.Length > 0);
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(cert.RawData)).Replace("-", ""), boxes[4].Text);
        listener.Stop();
    }

    private static UpdateDialog Check(string url)
    {
        var dialog = new UpdateDialog("client");
        dialog.Show();
        dialog.Controls.OfType<TextBox>().First().Text = url;
        ButtonOf(dialog, "🔄 Verificar agora").PerformClick();
        PumpUntil(() => !dialog.Controls.OfType<Label>().Any(l => l.Text == "Verificando..."));
        return dialog;
    }

    private static string Manifest(string json)
    {
        var path = Path.Combine(Path.GetTempPath(), "galvevik-manifest-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return new Uri(path).ToString();
    }

    private static bool HasLabel(Form f, string text) => f.Controls.OfType<Label>().Any(l => l.Text == text);

    [Fact]
    public void UpdateDialog_ShowsANewerVersionAndEnablesInstallOnlyWithAClientBinary()
    {
        using (var empty = Check("  "))
            Assert.True(HasLabel(empty, "Digite a URL do manifest primeiro."));

        using (var newer = Check(Manifest("{\"latestVersion\":\"99.1.0\",\"releaseDate\":\"2026-12-01\",\"releaseNotes\":\"Correções\",\"client\":{\"url\":\"file:///tmp/setup.exe\",\"sha256\":\"00\"}}")))
        {
            Assert.True(HasLabel(newer, "99.1.0  ← NOVA"));
            Assert.Equal("Correções", newer.Controls.OfType<TextBox>().Single(t => t.Multiline).Text);
            Assert.True(ButtonOf(newer, "⬇ Instalar agora").Enabled);
        }

        using (var serverOnly = Check(Manifest("{\"latestVersion\":\"99.1.0\",\"server\":{\"url\":\"file:///tmp/s.exe\"}}")))
        {
            Assert.False(ButtonOf(serverOnly, "⬇ Instalar agora").Enabled);
            Assert.Contains(serverOnly.Controls.OfType<Label>(), l => l.Text.Contains("não tem binário 'client'"));
        }

        using (var older = Check(Manifest("{\"latestVersion\":\"0.1.0\",\"client\":{\"url\":\"file:///tmp/setup.exe\"}}")))
        {
            Assert.False(ButtonOf(older, "⬇ Instalar agora").Enabled);
            Assert.True(HasLabel(older, "Você já está na versão mais recente."));
        }
    }

    [Fact]
    public void Tray_ListsTheSavedConnections()
    {
        var store = new ConnectionStore();
        store.Connections.Add(Saved());
        store.Connections.Add(new ConnectionProfile { Name = "Matriz", GatewayHost = "gw.local" });
        var tray = new TrayApp(store);
        Assert.Equal(new[] { "Loja", "Matriz", "", "Adicionar conexão…", "Atualizações…", "Sair" }, tray.Menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? ""));
        tray.ExitThread();
    }
}
