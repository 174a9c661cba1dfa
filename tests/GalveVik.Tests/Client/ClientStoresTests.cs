using System.Text.Json;
using GalveVik.Client;
using GalveVik.Host.Update;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Client;

public class ClientStoresTests
{
    private static readonly string UserDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik");

    private static void Remove(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    [Fact]
    public void ConnectionStore_SavesLoadsFindsAndMigratesTheLegacyProfile()
    {
        Remove(ConnectionStore.ConfigPath);
        Directory.CreateDirectory(ConnectionStore.ConfigDir);
        File.WriteAllText(ConnectionStore.LegacyConfigPath, "{\"gatewayHost\":\"gw.local\",\"tunnelId\":\"t-9\",\"thumbprintPin\":\"AB\"}");
        var migrated = ConnectionStore.Load();
        var only = Assert.Single(migrated.Connections);
        Assert.Equal(("gw.local (t-9)", 9000, "AB"), (only.Name, only.GatewayPort, only.ThumbprintPin));
        Assert.True(File.Exists(ConnectionStore.ConfigPath));
        Assert.Same(only, migrated.DefaultOrNull());

        migrated.Connections.Add(new ConnectionProfile { Name = "Matriz", GatewayHost = "gw2.local", GatewayPort = 443, Favorite = true });
        migrated.Save();
        var back = ConnectionStore.Load();
        Assert.Equal(2, back.Connections.Count);
        Assert.Equal(443, back.FindByName("MATRIZ").GatewayPort);
        Assert.True(back.FindByName("matriz").Favorite);
        Assert.Null(back.FindByName("outra"));
        Assert.Null(back.DefaultOrNull());

        File.WriteAllText(ConnectionStore.ConfigPath, "{broken");
        File.WriteAllText(ConnectionStore.LegacyConfigPath, "{\"gatewayHost\":\"  \"}");
        Assert.Empty(ConnectionStore.Load().Connections);
    }

    [Fact]
    public void HubConfig_LoadsSavesAndHealsAStaleEndpointButKeepsLoopback()
    {
        var path = Path.Combine(UserDir, "hub.json");
        Remove(path);
        Assert.Equal(("remote.gateway.example", 443), (HubConfig.Load().GatewayHost, HubConfig.Load().GatewayPort));

        var cfg = new HubConfig { GatewayHost = "127.0.0.1", GatewayPort = 9000, MachineName = "Caixa", CachedId = 123456789 };
        cfg.Save();
        var loopback = HubConfig.Load();
        Assert.Equal(("127.0.0.1", 9000, "Caixa", 123456789L), (loopback.GatewayHost, loopback.GatewayPort, loopback.MachineName, loopback.CachedId));

        new HubConfig { GatewayHost = "gw.empresa.local", GatewayPort = 9000, MachineName = "Caixa" }.Save();
        var healed = HubConfig.Load();
        Assert.Equal(("remote.gateway.example", 443, "Caixa"), (healed.GatewayHost, healed.GatewayPort, healed.MachineName));
        Assert.Contains("remote.gateway.example", File.ReadAllText(path));
        Assert.False(new HubConfig { GatewayHost = " " }.IsConfigured);
    }

    [Fact]
    public void ClientPreferencesStore_DefaultsSavesAndSurvivesCorruption()
    {
        Remove(ClientPreferencesStore.FilePath);
        var fresh = ClientPreferencesStore.Load();
        Assert.Equal(("Automático", true), (fresh.ProfileName, fresh.AdaptiveQuality));

        ClientPreferencesStore.Save(PreferencePresets.LanMaximo());
        ClientPreferencesStore.Save(PreferencePresets.Mobile());
        var back = ClientPreferencesStore.Load();
        Assert.Equal(("Mobile", 1280u, true), (back.ProfileName, back.PreferredWidth, back.HideCursor));

        File.WriteAllText(ClientPreferencesStore.FilePath, "{oops");
        Assert.Equal("Automático", ClientPreferencesStore.Load().ProfileName);
    }

    [Fact]
    public void AppModeCache_RemembersForgetsAndKeepsTheFillList()
    {
        AppModeCache.Remember("db-42", null, " ", "Estoque");
        Assert.True(AppModeCache.ContainsAny("ESTOQUE"));
        Assert.True(AppModeCache.ContainsAny(null, "db-42"));
        AppModeCache.Forget("db-42");
        Assert.False(AppModeCache.ContainsAny("db-42"));
        Assert.True(AppModeCache.ContainsAny("estoque"));
        var saved = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(UserDir, "app-mode-ids.json")))!;
        Assert.Contains("Estoque", saved);

        Assert.False(AppModeCache.IsFill("Vendas"));
        AppModeCache.SetFill(true, "Vendas");
        Assert.True(AppModeCache.IsFill("outro", "vendas"));
        AppModeCache.SetFill(false, "Vendas");
        Assert.False(AppModeCache.IsFill("Vendas"));
    }

    [Fact]
    public void IconWriter_WrapsAPngInAOneFrameIcon()
    {
        var png = new byte[40];
        png[19] = 32;   // width 32
        png[23] = 48;   // height 48
        var ico = IconWriter.PngToIco(png);
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 32, 48, 0, 0, 1, 0, 32, 0 }, ico[..14]);
        Assert.Equal(40, BitConverter.ToInt32(ico, 14));
        Assert.Equal(22, BitConverter.ToInt32(ico, 18));
        Assert.Equal(png, ico[22..]);

        png[18] = 1;    // width 288: written as 0 (= 256)
        Assert.Equal(0, IconWriter.PngToIco(png)[6]);
        Assert.Equal(0, IconWriter.PngToIco(new byte[10])[7]);
    }

    [Fact]
    public void UpdateStatusFile_RoundTripsTheUpdateState()
    {
        var path = Path.Combine(UpdateStatusFile.Dir, "status.json");
        try
        {
            var when = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            new UpdateStatusFile
            {
                State = "baixando", Detail = "30%", Target = "2.1.0", From = "2.0.0", Failures = 2, LastFailureUtc = when,
                Relaunch = { new UpdateStatusFile.RelaunchItem { Session = 3, Args = "--background", Elevated = true } },
            }.Save();
            var back = UpdateStatusFile.TryRead()!;
            Assert.Equal(("baixando", "30%", "2.1.0", "2.0.0", 2, when), (back.State, back.Detail, back.Target, back.From, back.Failures, back.LastFailureUtc));
            var r = Assert.Single(back.Relaunch);
            Assert.Equal((3, "--background", true), (r.Session, r.Args, r.Elevated));

            File.WriteAllText(path, "not json");
            Assert.Null(UpdateStatusFile.TryRead());
        }
        finally { File.Delete(path); }
        Assert.Null(UpdateStatusFile.TryRead());
    }

    [Fact]
    public void SystemUpdater_RefusesToRunWhenNotSystem()
    {
        var log = new List<string>();
        Assert.Equal(2, SystemUpdater.RunSystemUpdate(log.Add));
        Assert.Contains("só roda como SYSTEM", Assert.Single(log));
        Assert.Equal(2, SystemUpdater.RunPostUpdate(new[] { "--post-update", "0" }, log.Add));
    }
}
