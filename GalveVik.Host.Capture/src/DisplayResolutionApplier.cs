/*
 * Changes the resolution of the default display (the null device name) through the user32
 * EnumDisplaySettings and ChangeDisplaySettings calls. Apply reads the current mode, tests the
 * even-rounded target, commits it and reads the mode back to confirm it. When the test fails it
 * commits the nearest mode returned by EnumerateSupportedModes without testing it first. Each
 * outcome becomes a Result record, and the applied, drift and fallback cases are also logged to
 * Protocol.OperationsCatalog. GetCurrent and FormatCdsCode are standalone helpers for reading the
 * current size and labelling return codes.
 */
using System.Runtime.InteropServices;

namespace GalveVik.Host.Capture;

/// <summary>
/// Changes the active display resolution from inside the host through
/// ChangeDisplaySettings: the requested mode is tested first, then committed
/// to the registry and verified by reading the current settings back. When
/// the test fails, the closest enumerated 32-bit mode is applied instead.
/// </summary>
public static class DisplayResolutionApplier
{
    /// <summary>
    /// Passed as the mode number to EnumDisplaySettings to read the mode now in use instead of an
    /// entry from the driver's mode list.
    /// </summary>
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int CDS_UPDATEREGISTRY = 0x01;
    private const int CDS_TEST = 0x02;
    /// <summary>
    /// dmFields bits that tell the driver which DEVMODE members carry requested values, so members
    /// not flagged, such as dmDisplayFrequency, are not requested.
    /// </summary>
    private const int DM_PELSWIDTH = 0x00080000;
    private const int DM_PELSHEIGHT = 0x00100000;
    private const int DM_BITSPERPEL = 0x00040000;
    /// <summary>
    /// ChangeDisplaySettings return codes, used only by FormatCdsCode to turn a code into a label.
    /// </summary>
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const int DISP_CHANGE_BADMODE = -2;
    private const int DISP_CHANGE_NOTUPDATED = -3;
    private const int DISP_CHANGE_BADFLAGS = -4;
    private const int DISP_CHANGE_BADPARAM = -5;
    private const int DISP_CHANGE_FAILED = -1;
    private const int DISP_CHANGE_RESTART = 1;

    /// <summary>
    /// Ansi DEVMODE layout matching the CharSet.Ansi imports below, so the two 32-character name
    /// fields marshal as single-byte strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        /// <summary>
        /// These four ints sit where the display-device variant of the DEVMODE union goes, between
        /// dmFields and dmColor.
        /// </summary>
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    /// <summary>
    /// Returns zero on failure or once modeNum runs past the last mode; callers rely on that zero
    /// both as the error signal and as the end of enumeration.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern int EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

    /// <summary>
    /// ChangeDisplaySettings return code → friendly label.
    /// </summary>
    public static string FormatCdsCode(int code) => code switch
    {
        DISP_CHANGE_SUCCESSFUL => "SUCCESSFUL",
        DISP_CHANGE_RESTART => "RESTART (mode needs reboot)",
        DISP_CHANGE_FAILED => "FAILED (driver rejected)",
        DISP_CHANGE_BADMODE => "BADMODE (mode not in driver's list)",
        DISP_CHANGE_NOTUPDATED => "NOTUPDATED (registry write failed)",
        DISP_CHANGE_BADFLAGS => "BADFLAGS (invalid flag combination)",
        DISP_CHANGE_BADPARAM => "BADPARAM (invalid DEVMODE field)",
        _ => $"unknown ({code})",
    };

    /// <summary>
    /// Set the active display mode to the requested size, rounded down to even dimensions.
    ///
    /// Two-phase:
    ///   1. CDS_TEST — sanity-check with the driver before committing. If TEST
    ///      fails, the closest mode from EnumerateSupportedModes() is committed instead.
    ///   2. CDS_UPDATEREGISTRY — commit, then read EnumDisplaySettings(CURRENT)
    ///      back to detect a mode that was registered but not actually applied.
    /// </summary>
    public static Result Apply(int requestedW, int requestedH)
    {
        // dmSize must hold the marshalled size before the call, because the API reads it to learn
        // which DEVMODE layout it was given.
        var before = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref before) == 0)
        {
            return new Result(false, 0, 0, requestedW, requestedH,
                "EnumDisplaySettings(current) failed — driver not responding",
                CdsTestReturnCode: 0, CdsUpdateRegistryCode: 0, SupportedModeCount: 0);
        }

        // Compares the raw request, not the rounded one, so 1921x1081 on a 1920x1080 display is
        // not a no-op and goes on to test and commit 1920x1080.
        if (before.dmPelsWidth == requestedW && before.dmPelsHeight == requestedH)
        {
            return new Result(false, requestedW, requestedH, requestedW, requestedH,
                "already at target — no-op",
                CdsTestReturnCode: 0, CdsUpdateRegistryCode: 0, SupportedModeCount: 0);
        }

        // Round down to even dimensions.
        int w = requestedW & ~1;
        // For example, 1921 & ~1 gives 1920 and 1081 & ~1 gives 1080, while even values stay the
        // same.
        int h = requestedH & ~1;

        // DEVMODE is a struct, so this copy keeps the current device name, size and other members,
        // and only the lines below change it.
        var after = before;
        after.dmPelsWidth = w;
        after.dmPelsHeight = h;
        after.dmBitsPerPel = 32;
        // Only width, height and the forced 32 bpp are flagged, so the refresh rate is left to the
        // driver.
        after.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL;

        // CDS_TEST asks the driver whether the mode would work without changing anything; only
        // SUCCESSFUL leads to the commit below.
        var testResult = ChangeDisplaySettings(ref after, CDS_TEST);
        if (testResult == DISP_CHANGE_SUCCESSFUL)
        {
            var registryResult = ChangeDisplaySettings(ref after, CDS_UPDATEREGISTRY);
            if (registryResult == DISP_CHANGE_SUCCESSFUL)
            {
                // A successful CDS_UPDATEREGISTRY does not guarantee the mode was
                // applied; read the current settings back to expose drift.
                var afterState = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                // The return value is not checked; if this read fails the zeroed fields fail the
                // comparison below, and the result is reported as drift at 0x0.
                EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref afterState);
                if (afterState.dmPelsWidth == w && afterState.dmPelsHeight == h)
                {
                    Protocol.OperationsCatalog.Ok("display", "cds_apply", new Dictionary<string, object>
                    {
                        ["requestedW"] = requestedW,
                        ["requestedH"] = requestedH,
                        ["appliedW"] = w,
                        ["appliedH"] = h,
                        ["verified"] = true,
                    });
                    return new Result(true, w, h, requestedW, requestedH,
                        $"applied {w}x{h} cleanly (CDS_TEST=SUCCESSFUL, CDS_UPDATEREGISTRY=SUCCESSFUL, verified)",
                        CdsTestReturnCode: testResult, CdsUpdateRegistryCode: registryResult, SupportedModeCount: 0);
                }
                // Drift detected — registry committed but the mode did not change.
                Protocol.OperationsCatalog.Log("display", "cds_drift",
                    "warn", new Dictionary<string, object>
                    {
                        ["requestedW"] = w,
                        ["requestedH"] = h,
                        ["actualW"] = afterState.dmPelsWidth,
                        ["actualH"] = afterState.dmPelsHeight,
                        ["framebufferMb"] = (long)w * h * 4 / (1024 * 1024),
                        ["likelyCause"] = "VRAM exhausted — surface allocation failed despite registry write",
                    });
                // Changed is false and Applied* holds the size read back. The MB figure uses long
                // math with integer division, for example 3840 × 2160 × 4 = 33,177,600 bytes,
                // which gives 31 MB.
                return new Result(false, afterState.dmPelsWidth, afterState.dmPelsHeight, requestedW, requestedH,
                    $"DRIVER DRIFT: CDS_UPDATEREGISTRY=SUCCESSFUL for {w}x{h} but EnumDisplaySettings(CURRENT) " +
                    $"reports {afterState.dmPelsWidth}x{afterState.dmPelsHeight}. Likely VRAM exhausted (32bpp × {w} × {h} = " +
                    $"{(long)w * h * 4 / (1024 * 1024)} MB framebuffer).",
                    CdsTestReturnCode: testResult, CdsUpdateRegistryCode: registryResult, SupportedModeCount: 0);
            }
            // The commit failed after a passing test, so the size read at the start is reported as
            // still applied.
            return new Result(false, before.dmPelsWidth, before.dmPelsHeight, requestedW, requestedH,
                $"CDS_TEST succeeded but CDS_UPDATEREGISTRY={FormatCdsCode(registryResult)} — display unchanged",
                CdsTestReturnCode: testResult, CdsUpdateRegistryCode: registryResult, SupportedModeCount: 0);
        }

        // CDS_TEST failed at the exact target. Enumerate what IS supported.
        var modes = EnumerateSupportedModes();
        // Also reached when the driver lists only modes below 32 bpp, because those are filtered
        // out.
        if (modes.Count == 0)
        {
            return new Result(false, before.dmPelsWidth, before.dmPelsHeight, requestedW, requestedH,
                $"CDS_TEST={FormatCdsCode(testResult)} AND driver enumerated zero 32-bit modes",
                CdsTestReturnCode: testResult, CdsUpdateRegistryCode: 0, SupportedModeCount: 0);
        }

        // Take the 5 closest by summed width and height difference.
        var topCandidates = modes
            .Select(m => (W: m.Width, H: m.Height, Dist: Math.Abs(m.Width - w) + Math.Abs(m.Height - h)))
            .OrderBy(t => t.Dist)
            .Take(5)
            .Select(t => (t.W, t.H))
            .ToList();
        // The list is never empty here. The first entry has the smallest |Δw|+|Δh|; for a
        // 1920x1080 target, 1920x1200 (120) beats 1680x1050 (270). OrderBy is stable, so ties keep
        // enumeration order, and one size can appear more than once at different refresh rates.
        var (fallbackW, fallbackH) = topCandidates[0];

        // Reuses the flagged 32 bpp request and commits directly with no CDS_TEST and no
        // read-back, so this success is not verified the way the exact-target path is.
        after.dmPelsWidth = fallbackW;
        after.dmPelsHeight = fallbackH;
        var fallbackRegistry = ChangeDisplaySettings(ref after, CDS_UPDATEREGISTRY);
        if (fallbackRegistry == DISP_CHANGE_SUCCESSFUL)
        {
            Protocol.OperationsCatalog.Log("display", "cds_fallback", "warn", new Dictionary<string, object>
            {
                ["requestedW"] = w,
                ["requestedH"] = h,
                ["appliedW"] = fallbackW,
                ["appliedH"] = fallbackH,
                ["deltaPx"] = Math.Abs(fallbackW - w) + Math.Abs(fallbackH - h),
                ["testCode"] = FormatCdsCode(testResult),
            });
            return new Result(true, fallbackW, fallbackH, requestedW, requestedH,
                $"CDS_TEST={FormatCdsCode(testResult)} for {w}x{h} → fell back to closest {fallbackW}x{fallbackH} (Δ={Math.Abs(fallbackW - w) + Math.Abs(fallbackH - h)} px)",
                CdsTestReturnCode: testResult, CdsUpdateRegistryCode: fallbackRegistry, SupportedModeCount: modes.Count,
                TopClosestCandidates: topCandidates);
        }

        // Both the exact target and the nearest fallback were rejected; the log records both
        // return codes for diagnosis.
        Protocol.OperationsCatalog.Fail("display", "cds_apply", null, new Dictionary<string, object>
        {
            ["requestedW"] = w,
            ["requestedH"] = h,
            ["fallbackW"] = fallbackW,
            ["fallbackH"] = fallbackH,
            ["testCode"] = FormatCdsCode(testResult),
            ["fallbackCode"] = FormatCdsCode(fallbackRegistry),
        });
        // Reports the starting size as applied and carries the candidate list and mode count so
        // callers can pick another size.
        return new Result(false, before.dmPelsWidth, before.dmPelsHeight, requestedW, requestedH,
            $"CDS_TEST={FormatCdsCode(testResult)} for {w}x{h}; fallback {fallbackW}x{fallbackH} also failed: {FormatCdsCode(fallbackRegistry)}",
            CdsTestReturnCode: testResult, CdsUpdateRegistryCode: fallbackRegistry, SupportedModeCount: modes.Count,
            TopClosestCandidates: topCandidates);
    }

    /// <summary>
    /// EnumDisplaySettings(NULL, n, ...) walk. Keeps modes of at least 32 bpp,
    /// deduplicated by (width, height, bits per pixel, frequency).
    /// </summary>
    public static IReadOnlyList<SupportedMode> EnumerateSupportedModes()
    {
        // The key includes refresh rate and bit depth, so one resolution at several refresh rates
        // yields several entries.
        var seen = new HashSet<(int, int, int, int)>();
        var result = new List<SupportedMode>();
        var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        for (int i = 0; ; i++)
        {
            // The first zero return ends the walk; one DEVMODE is reused, and each call overwrites
            // it before it is copied into a SupportedMode.
            if (EnumDisplaySettings(null, i, ref dm) == 0) break;
            // Drops modes below 32 bpp so fallback candidates match the 32 bpp that Apply always
            // requests.
            if (dm.dmBitsPerPel < 32) continue;
            var key = (dm.dmPelsWidth, dm.dmPelsHeight, dm.dmBitsPerPel, dm.dmDisplayFrequency);
            if (seen.Add(key))
            {
                result.Add(new SupportedMode(dm.dmPelsWidth, dm.dmPelsHeight, dm.dmBitsPerPel, dm.dmDisplayFrequency));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns (0, 0) when the current mode cannot be read, which callers must tell apart from a
    /// real size.
    /// </summary>
    public static (int W, int H) GetCurrent()
    {
        var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm) == 0) return (0, 0);
        return (dm.dmPelsWidth, dm.dmPelsHeight);
    }

    /// <summary>
    /// Changed is true only for a verified exact apply or a committed fallback. On failures
    /// AppliedWidth/Height hold the size read at the start or the read-back size, and
    /// TopClosestCandidates is set only on the two fallback outcomes.
    /// </summary>
    public sealed record Result(
        bool Changed,
        int AppliedWidth,
        int AppliedHeight,
        int RequestedWidth,
        int RequestedHeight,
        string Status,
        int CdsTestReturnCode = 0,
        int CdsUpdateRegistryCode = 0,
        int SupportedModeCount = 0,
        IReadOnlyList<(int W, int H)>? TopClosestCandidates = null);

    /// <summary>
    /// One distinct entry per width, height, bit depth and refresh-rate combination from the
    /// driver's mode list.
    /// </summary>
    public sealed record SupportedMode(int Width, int Height, int BitsPerPel, int Frequency);
}
