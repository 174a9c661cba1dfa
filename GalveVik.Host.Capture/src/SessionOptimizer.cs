using System.Runtime.InteropServices;

namespace GalveVik.Host.Capture;

using GalveVik.Protocol;

/// <summary>
/// Per-session performance knobs that the host can flip on for the duration of a
/// remote-control session and restore on disconnect:
///
///   • Wallpaper hidden — the desktop background is set to empty for the session and the
///     previous one is restored on session end.
///   • Visual effects off — UI effects (menu/tooltip/window animations) are disabled via
///     SystemParametersInfo, which cuts the number of changed regions per frame.
///   • Cursor hidden — recorded as a client-side flag only; the host does not change the
///     local cursor.
///
/// All knobs are best-effort: a missing API or a permission denial logs and moves on.
/// The previous values are remembered so that calling Dispose (or letting the using scope
/// close) puts the user's settings back.
/// </summary>
public sealed class SessionOptimizer : IDisposable
{
    /// <summary>
    /// Outcome of the constructor's attempts, exposed through Snapshot.
    /// </summary>
    public sealed record AppliedOptimizations(
        bool WallpaperHidden,
        bool VisualEffectsDisabled,
        bool CursorHidden,
        string Notes);

    private readonly Action<string> _log;
    private readonly string?        _savedWallpaperPath;
    private readonly bool?          _savedUiEffects;        // null if we couldn't read it
    private     bool                _disposed;

    public SessionOptimizer(bool hideWallpaper, bool disableVisualEffects, bool hideCursor, Action<string> log)
    {
        // A null log becomes a no-op, so later calls need no null check.
        _log = log ?? (_ => { });
        var notes = new System.Text.StringBuilder();

        if (hideWallpaper)
        {
            // The current wallpaper is read before clearing it, so the saved path is the one in
            // effect before this session.
            _savedWallpaperPath = TryGetCurrentWallpaper();
            if (TrySetWallpaper(string.Empty))
            {
                _wallpaperHidden = true;
                notes.Append($"wallpaper hidden (was '{_savedWallpaperPath}'); ");
            }
            else
            {
                // Read right after the failing call: SetLastError = true keeps the code, and a
                // later P/Invoke could overwrite it.
                notes.Append($"wallpaper hide FAILED (err {Marshal.GetLastWin32Error()}); ");
            }
        }

        if (disableVisualEffects)
        {
            _savedUiEffects = TryGetUiEffects();
            if (TrySetUiEffects(enabled: false))
            {
                _effectsDisabled = true;
                notes.Append($"UI effects disabled (was {_savedUiEffects}); ");
            }
            else
            {
                // Same as above: the error code must be read before any other P/Invoke runs.
                notes.Append($"UI effects disable FAILED (err {Marshal.GetLastWin32Error()}); ");
            }
        }

        // Cursor hiding is logical only — the host capture pipeline does not currently expose
        // a knob for it. Record the request so the operator log makes it clear we noted it.
        if (hideCursor)
        {
            notes.Append("hideCursor: client-side flag only; ");
        }

        // The first two flags record what actually succeeded. CursorHidden only echoes the
        // request.
        Snapshot = new AppliedOptimizations(
            _wallpaperHidden, _effectsDisabled, hideCursor, notes.ToString().Trim());

        // Notes are empty only when no option was requested. In that case nothing is logged or
        // written to the catalog.
        if (!string.IsNullOrWhiteSpace(Snapshot.Notes))
        {
            _log("[session-optimizer] " + Snapshot.Notes);
            // Catalog entry on activation so the operator log mirrors what the
            // capture pipeline got torqued.
            OperationsCatalog.Ok("optimizer", "session_apply", new Dictionary<string, object?>
            {
                ["wallpaperHidden"]   = _wallpaperHidden,
                ["visualEffectsOff"]  = _effectsDisabled,
                ["hideCursorRequested"]= hideCursor,
                ["notes"]             = Snapshot.Notes,
            });
        }
    }

    public AppliedOptimizations Snapshot { get; }

    // ---- Wallpaper API (SystemParametersInfo SPI_*_DESKWALLPAPER) -----------------------

    private const uint SPI_GETDESKWALLPAPER = 0x0073;
    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPIF_SENDCHANGE      = 0x0002;
    private const uint SPIF_UPDATEINIFILE   = 0x0001;

    /// <summary>
    /// The StringBuilder overload receives the wallpaper path, and CharSet.Unicode selects the wide
    /// API.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam,
                                                     System.Text.StringBuilder pvParam,
                                                     uint fWinIni);

    /// <summary>
    /// The string overload passes the new wallpaper path in.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam,
                                                     string? pvParam,
                                                     uint fWinIni);

    /// <summary>SystemParametersInfo(SPI_GETDESKWALLPAPER, cch, path, 0). Returns null on
    /// failure.</summary>
    private static string? TryGetCurrentWallpaper()
    {
        try
        {
            var sb = new System.Text.StringBuilder(512);
            // The capacity in characters (512) goes in uiParam so the API knows the buffer size. A
            // longer path makes the call fail and yields null.
            if (SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0))
            {
                return sb.ToString();
            }
        }
        catch
        {
            // Swallow — we just won't be able to restore the exact previous value.
        }
        // Null leaves _savedWallpaperPath unset, so Dispose skips the wallpaper restore.
        return null;
    }

    private static bool TrySetWallpaper(string path)
    {
        try
        {
            // SPIF_UPDATEINIFILE here is what forces Windows to actually commit the wallpaper
            // change to the user's profile (registry HKCU\Control Panel\Desktop\WallPaper).
            // Without it, the change is in-memory only and the next login shows the
            // previous wallpaper again. The empty wallpaper of a session is kept in memory only,
            // so a host that dies before Dispose leaves the profile's wallpaper as it was.
            return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path,
                path.Length == 0 ? SPIF_SENDCHANGE : SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
        catch { return false; }
    }

    // ---- UI effects (SystemParametersInfo SPI_*_UIEFFECTS) ------------------------------

    private const uint SPI_GETUIEFFECTS = 0x103E;
    private const uint SPI_SETUIEFFECTS = 0x103F;

    /// <summary>
    /// The ref int overload lets the API write the current state back.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

    /// <summary>
    /// The IntPtr overload carries the new state itself as the pointer value.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

    /// <summary>Returns the current SPI_GETUIEFFECTS value, or null if unavailable.</summary>
    private static bool? TryGetUiEffects()
    {
        try
        {
            int value = 0;
            if (SystemParametersInfo(SPI_GETUIEFFECTS, 0, ref value, 0))
            {
                // Any nonzero value counts as enabled.
                return value != 0;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Unlike TrySetWallpaper, this passes only SPIF_SENDCHANGE and not SPIF_UPDATEINIFILE.
    /// </summary>
    private static bool TrySetUiEffects(bool enabled)
    {
        try
        {
            // SPI_SETUIEFFECTS takes the new state in pvParam, not uiParam.
            return SystemParametersInfo(SPI_SETUIEFFECTS, 0, enabled ? new IntPtr(1) : IntPtr.Zero, SPIF_SENDCHANGE);
        }
        catch { return false; }
    }

    // ---- Animation API (SPI_GETANIMATION / SPI_SETANIMATION) ----------------------------
    //
    // Kept here for completeness; only the UI-effects flag is toggled by this class.
    private const uint SPI_GETANIMATION = 0x0048;
    private const uint SPI_SETANIMATION = 0x0049;

    /// <summary>
    /// Set only in the constructor, and only on success. Dispose restores nothing else.
    /// </summary>
    private readonly bool _wallpaperHidden;
    private readonly bool _effectsDisabled;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before restoring, so a second Dispose never re-applies the earlier settings, even if
        // a restore step fails.
        _disposed = true;

        // Restores only when this instance hid the wallpaper and a non-empty earlier path was
        // read. Otherwise the wallpaper stays as the session left it.
        if (_wallpaperHidden && !string.IsNullOrEmpty(_savedWallpaperPath))
        {
            var ok = TrySetWallpaper(_savedWallpaperPath);
            var err = ok ? 0 : Marshal.GetLastWin32Error();
            if (ok)
            {
                _log($"[session-optimizer] wallpaper restored: '{_savedWallpaperPath}'");
            }
            else
            {
                _log($"[session-optimizer] wallpaper restore FAILED (err {err})");
            }
            // Catalog row so the operator log shows the wallpaper put back.
            OperationsCatalog.Log("optimizer", "wallpaper_restore", ok ? "ok" : "fail",
                new Dictionary<string, object?>
                {
                    ["wallpaperPath"] = _savedWallpaperPath,
                    ["win32Error"]    = err,
                });
        }

        // Restores only when this instance turned effects off and the earlier state was read. If
        // that read returned null, effects stay off after disposal.
        if (_effectsDisabled && _savedUiEffects is { } prev)
        {
            var ok = TrySetUiEffects(prev);
            var err = ok ? 0 : Marshal.GetLastWin32Error();
            if (ok)
            {
                _log($"[session-optimizer] UI effects restored to {prev}");
            }
            else
            {
                _log($"[session-optimizer] UI effects restore FAILED (err {err})");
            }
            OperationsCatalog.Log("optimizer", "effects_restore", ok ? "ok" : "fail",
                new Dictionary<string, object?>
                {
                    ["restoredTo"] = prev,
                    ["win32Error"] = err,
                });
        }
    }
}
