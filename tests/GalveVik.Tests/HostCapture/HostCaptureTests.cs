/*
 * Runs the parts of the host's session tuning and display code that work without Windows. These
 * tests point the shared static OperationsCatalog.FilePath at a temporary file and restore it
 * afterwards. The Collection attribute keeps them from running at the same time as other tests
 * that change that path.
 */
using System.Text.Json;
using GalveVik.Host.Capture;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.HostCapture;

/// <summary>What of the host's session code runs without Windows: user32 is absent here.</summary>
[Collection("OperationsCatalog.FilePath")]
public class HostCaptureTests
{
    [Fact]
    public void SessionOptimizer_RecordsWhatItCouldApplyAndLogsIt()
    {
        var old = OperationsCatalog.FilePath;
        OperationsCatalog.FilePath = Path.Combine(TestSupport.TempDir(), "operations.log");
        try
        {
            var log = new List<string>();
            using (var opt = new SessionOptimizer(hideWallpaper: true, disableVisualEffects: true, hideCursor: true, log.Add))
            {
                // With user32 absent, hiding the wallpaper and disabling visual effects both fail.
                // The cursor is still reported as hidden because that is only a flag for the
                // client.
                Assert.Equal((false, false, true), (opt.Snapshot.WallpaperHidden, opt.Snapshot.VisualEffectsDisabled, opt.Snapshot.CursorHidden));
                Assert.Contains("wallpaper hide FAILED", opt.Snapshot.Notes);
                Assert.Contains("hideCursor: client-side flag only", opt.Snapshot.Notes);
            }
            // Applying the settings produces exactly one log line and one JSON operations event.
            Assert.StartsWith("[session-optimizer] ", Assert.Single(log));
            var evt = JsonSerializer.Deserialize<OperationsCatalog.Event>(Assert.Single(File.ReadAllLines(OperationsCatalog.FilePath)))!;
            Assert.Equal(("optimizer", "session_apply", "ok"), (evt.Category, evt.Operation, evt.Status));

            // An optimizer with nothing requested writes empty notes and no event, so the file
            // still holds one line. It also never calls the null log callback.
            using var none = new SessionOptimizer(false, false, false, null!);
            Assert.Equal("", none.Snapshot.Notes);
            Assert.Single(File.ReadAllLines(OperationsCatalog.FilePath));
        }
        finally { OperationsCatalog.FilePath = old; }
    }

    [Fact]
    public void DisplayResolutionApplier_NamesTheDriverCodes()
    {
        // Known driver return codes map to readable names. Any other value falls back to "unknown
        // (n)".
        Assert.Equal("SUCCESSFUL", DisplayResolutionApplier.FormatCdsCode(0));
        Assert.Equal("BADMODE (mode not in driver's list)", DisplayResolutionApplier.FormatCdsCode(-2));
        Assert.Equal("unknown (7)", DisplayResolutionApplier.FormatCdsCode(7));
    }
}
