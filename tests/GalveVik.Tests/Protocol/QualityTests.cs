using System.Text;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

public class QualityTests
{
    [Fact]
    public void Preferences_JsonRoundTripAndFallbacks()
    {
        var p = PreferencePresets.WanOtimizado();
        p.Extra = new() { [ViewerFit.FillKey] = "0" };
        var back = ClientPreferences.TryFromJsonUtf8(p.ToJsonUtf8())!;
        Assert.Equal((PreferencePresets.WanOtimizadoName, 1600u, 3000u, "h264", true), (back.ProfileName, back.PreferredWidth, back.PreferredBitrateKbps, back.PreferredCodec, back.HideWallpaper));
        Assert.Equal("0", back.Extra![ViewerFit.FillKey]);
        Assert.DoesNotContain("profileName", Encoding.UTF8.GetString(new ClientPreferences().ToJsonUtf8()));

        Assert.Null(ClientPreferences.TryFromJsonUtf8(default));
        Assert.Null(ClientPreferences.TryFromJsonUtf8("{oops"u8));
        Assert.True(ClientPreferences.TryFromJsonUtf8("{}"u8)!.AdaptiveQuality);

        var accepted = new AcceptedPreferences { Actual = PreferencePresets.Mobile(), AppMode = true, HostAppWidth = 800, Substitutions = new() { ["codec"] = "tiles" } };
        var a = AcceptedPreferences.TryFromJsonUtf8(accepted.ToJsonUtf8())!;
        Assert.Equal((15u, true, 800, "tiles"), (a.Actual.PreferredFps, a.AppMode, a.HostAppWidth, a.Substitutions!["codec"]));
        Assert.Null(AcceptedPreferences.TryFromJsonUtf8("[1"u8));
    }

    [Fact]
    public void Presets_ResolveOnlyTheFixedProfiles()
    {
        Assert.Equal(new[] { "Automático", "LAN Máximo", "WAN Otimizado", "Mobile", "Personalizado" }, PreferencePresets.AllNames);
        Assert.Equal(60u, PreferencePresets.ByName("LAN Máximo")!.PreferredFps);
        Assert.Equal("Mobile", PreferencePresets.ByName("Mobile")!.ProfileName);
        Assert.Null(PreferencePresets.ByName(PreferencePresets.AutoName));
        Assert.Null(PreferencePresets.ByName("mobile"));
    }

    [Fact]
    public void AdaptiveQuality_CutsUnderLatencyAndClimbsBackSlowly()
    {
        var q = new AdaptiveQualityController(4000);
        Assert.True(q.Tick(200));
        Assert.Equal(3000, q.ActiveBitrateKbps);
        Assert.False(q.Tick(300));           // cooldown: no second cut yet
        for (int i = 0; i < 20; i++) q.Tick(1);
        Assert.True(q.ActiveBitrateKbps > 3000 && q.ActiveBitrateKbps <= 4000);
        for (int i = 0; i < 100; i++) q.Tick(1);
        Assert.Equal(4000, q.ActiveBitrateKbps);

        var floor = new AdaptiveQualityController(100);
        Assert.Equal(300, floor.ActiveBitrateKbps);
        for (int i = 0; i < 50; i++) floor.Tick(1000);
        Assert.Equal(300, floor.ActiveBitrateKbps);
        floor.Reset();
        Assert.Equal(0, floor.SmoothedLatencyMs);
    }

    [Fact]
    public void CreditWindow_HoldsWhenFullAndFreesOnAck()
    {
        var w = new FrameCreditWindow(window: 2, stallReleaseMs: 1000);
        w.OnShipped(1, 0);
        w.OnShipped(2, 0);
        Assert.False(w.ShouldHold(0));              // off until the viewer first acks
        Assert.False(w.OnAck(1, 5, 0, 10));
        Assert.True(w.Active);
        w.OnShipped(3, 20);
        Assert.Equal(2, w.InFlight);
        Assert.True(w.ShouldHold(30));
        Assert.False(w.ShouldHold(30, inputCredit: true));
        Assert.True(w.OnAck(2, 5, 0, 40));          // frees a credit
        Assert.False(w.ShouldHold(41));
        Assert.False(w.OnAck(1, 5, 0, 42));         // stale
        w.OnShipped(4, 50, countsAgainstWindow: false);
        Assert.Equal(1, w.InFlight);
        var stats = w.TakeStats(60);
        Assert.Equal(3, stats.Acks);
        Assert.Equal(1, stats.HoldEpisodes);
    }

    [Fact]
    public void CreditWindow_StallReleasesThenTurnsOffWithoutAcks()
    {
        var w = new FrameCreditWindow(window: 1, stallReleaseMs: 100);
        w.OnShipped(1, 0);
        w.OnAck(1, 0, 0, 0);
        w.OnShipped(2, 0);
        long now = 0;
        for (int i = 0; i < FrameCreditWindow.MaxConsecutiveStallReleases; i++)
        {
            Assert.True(w.ShouldHold(now));
            now += 100;
            Assert.False(w.ShouldHold(now));       // released after the stall time
        }
        Assert.False(w.Active);
        Assert.Equal(FrameCreditWindow.MaxConsecutiveStallReleases, w.TakeStats(now).StallReleases);
        Assert.True(w.OnAck(0xFFFFFFFFu, 0, 0, now) == false && !w.Active); // older id (wrap-aware): ignored
    }

    [Fact]
    public void ViewerFit_WindowTaskbarAndWireKeys()
    {
        Assert.Equal((1280.0, 720.0), ViewerFit.FitWindow(1920, 1080, 1280, 1000, fill: false));
        Assert.Equal((800.0, 600.0), ViewerFit.FitWindow(800, 600, 1920, 1040, fill: true));
        Assert.Equal(1040.0, ViewerFit.FitWindow(1200, 900, 1920, 1040, fill: true).H, 6);
        Assert.Equal(520.0, ViewerFit.FitWindow(960, 540, 1920, 1040, fill: true, hostAppW: 1920, hostAppH: 1080).H, 6);
        Assert.Equal((0.0, 10.0), ViewerFit.FitWindow(-5, 10, 100, 100, fill: false));

        Assert.Equal(40, ViewerFit.TaskbarForViewer(1920, 1080, 1440, 780));
        Assert.Equal(162, ViewerFit.TaskbarForViewer(1920, 1080, 1920, 600));
        Assert.Null(ViewerFit.TaskbarForViewer(1920, 1080, 300, 600));

        var extra = new Dictionary<string, string> { [ViewerFit.WorkAreaKey] = ViewerFit.Format(1919.9999999, 1040.2), ["bad"] = "1x2x3" };
        Assert.True(ViewerFit.TryGet(extra, ViewerFit.WorkAreaKey, out var w, out var h));
        Assert.Equal((1920, 1040), (w, h));
        Assert.False(ViewerFit.TryGet(extra, "bad", out _, out _));
        Assert.True(ViewerFit.ReadFill(null));
        Assert.False(ViewerFit.ReadFill(new Dictionary<string, string> { [ViewerFit.FillKey] = "0" }));
    }

    [Fact]
    public void HealthMonitor_ClassifiesByGapAndFps()
    {
        var m = new ConnectionHealthMonitor { GracePeriodSeconds = 0.2, StuckGapSeconds = 0.2 };
        Assert.Equal(ConnectionHealthMonitor.Quality.Unknown, m.Classify(30));
        Thread.Sleep(250);
        Assert.Equal(ConnectionHealthMonitor.Quality.Stuck, m.Classify(30));
        m.NoteFrameArrived();
        Assert.Equal(ConnectionHealthMonitor.Quality.Good, m.Classify(30));
        Assert.Equal(ConnectionHealthMonitor.Quality.Fair, m.Classify(7));
        Assert.Equal(ConnectionHealthMonitor.Quality.Poor, m.Classify(2));
        Assert.Equal("🔴 sem frames do servidor", ConnectionHealthMonitor.Label(ConnectionHealthMonitor.Quality.Stuck));
        m.Reset();
        Assert.Equal(ConnectionHealthMonitor.Quality.Unknown, m.Classify(30));
    }

    [Fact]
    public void ContentDetector_SwitchesOnlyAfterAStreak()
    {
        var d = new ContentTypeDetector();
        var switched = new List<int>();
        for (int i = 0; i < 30; i++)
            if (d.Observe(100, 90)) switched.Add(i);
        Assert.Equal(ContentTypeDetector.ContentClass.Motion, d.Current);
        Assert.Equal(new[] { 18 }, switched);      // window half full at 15, then 5 in a row
        Assert.Equal("h264", d.RecommendedCodec);
        Assert.False(d.Observe(0, 0));
    }
}
