using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Shared math for the viewer's window-size-follows-host model: the wire keys
    /// the client reports with, the window size for a framebuffer inside a work
    /// area, and the taskbar reservation for a given viewer size.
    /// No WPF types here — deliberately.
    /// </summary>
    public static class ViewerFit
    {
        /// <summary>Client → host <c>ClientPreferences.Extra</c> key: the viewer screen's WORK AREA in
        /// physical px as <c>"WxH"</c> (monitor bounds minus the taskbar).</summary>
        public const string WorkAreaKey = "viewerWorkArea";

        /// <summary>Client → host <c>Extra</c> key: the viewer screen's full bounds (taskbar included)
        /// as <c>"WxH"</c>.</summary>
        public const string ScreenKey = "viewerScreen";

        /// <summary>Client → host <c>Extra</c> key: the viewer's window-fill preference, <c>"1"</c> =
        /// fill, <c>"0"</c> = taskbar always shown. Absent means fill.</summary>
        public const string FillKey = "viewerFill";

        /// <summary>
        /// Minimum fraction of the screen height the app keeps in
        /// <see cref="TaskbarForViewer"/>; the taskbar reservation never exceeds
        /// the rest.
        /// </summary>
        public const double MinAppHeightFraction = 0.85;

        /// <summary>
        /// Parse <c>ClientPreferences.Extra["viewerFill"]</c>: absent / "1" → fill, "0" →
        /// taskbar always shown. Old clients omit it.
        /// </summary>
        public static bool ReadFill(IReadOnlyDictionary<string, string>? extra)
            => extra is null || !extra.TryGetValue(FillKey, out var v) || v != "0";

        /// <summary>
        /// The window size for a <c>frameW×frameH</c> framebuffer placed in an
        /// <c>areaW×areaH</c> work area. Without fill the frame shows 1:1 when it fits,
        /// else it is scaled down preserving its aspect. With fill and a known host screen
        /// (<paramref name="hostAppW"/>/<paramref name="hostAppH"/>, 0 = unknown) the scale is
        /// also capped by how the host screen fits the area. With fill and an unknown host
        /// screen, a frame covering at least 60% of the area on either axis is fitted to it;
        /// smaller frames stay at most 1:1. Degenerate inputs return the frame size unchanged
        /// (negatives clamped to 0).
        /// </summary>
        public static (double W, double H) FitWindow(
            int frameW, int frameH, double areaW, double areaH, bool fill,
            int hostAppW = 0, int hostAppH = 0)
        {
            if (frameW <= 0 || frameH <= 0 || areaW <= 0 || areaH <= 0)
                return (Math.Max(frameW, 0), Math.Max(frameH, 0));
            // fit is the largest scale at which the whole frame fits the area; for example a
            // 1920x1080 frame in a 1280x1000 area gives min(0.667, 0.926) = 0.667.
            double fit = Math.Min(areaW / frameW, areaH / frameH);
            double s;
            if (!fill)
            {
                s = Math.Min(fit, 1.0);
            }
            else if (hostAppW > 0 && hostAppH > 0)
            {
                // The host screen's fit also caps the scale, so a frame smaller than the host
                // screen keeps the same proportion to it.
                s = Math.Min(fit, Math.Min(areaW / hostAppW, areaH / hostAppH));
            }
            else
            {
                // For example, in a 1920x1040 area a 1200-wide frame (62%) is fitted, but an
                // 800x600 frame stays 1:1.
                s = frameW >= areaW * 0.60 || frameH >= areaH * 0.60 ? fit : Math.Min(fit, 1.0);
            }
            return (frameW * s, frameH * s);
        }

        /// <summary>
        /// The taskbar reservation in host screen pixels for a viewer showing a
        /// <c>viewW×viewH</c> view of a <c>screenW×screenH</c> host screen: the view height
        /// mapped back to host scale (never upscaled without fill), clamped so the app keeps
        /// at least <see cref="MinAppHeightFraction"/> of the screen height. Null when any
        /// axis is below 320×240.
        /// </summary>
        public static int? TaskbarForViewer(int screenW, int screenH, int viewW, int viewH, bool fill = false)
        {
            if (screenW < 320 || screenH < 240 || viewW < 320 || viewH < 240)
                return null;
            // The scale comes from width only. A view with a different aspect maps its height back
            // by the same factor.
            double scale = (double)viewW / screenW;
            if (!fill)
                scale = Math.Min(1.0, scale);
            double appHeight = viewH / scale;
            // At exact 1:1, floor with a 1e-6 tolerance absorbs rounding noise; at other scales
            // the height is rounded. For example, 1440/1920 = 0.75 with viewH 780 gives appH 1040.
            int appH = scale == 1.0 ? (int)Math.Floor(appHeight + 1e-6) : (int)Math.Round(appHeight);
            int minAppH = (int)Math.Ceiling(screenH * MinAppHeightFraction);
            // For a 1080 screen, minAppH = ceil(918.0) = 918, so the reservation is at most 162 px
            // and never negative.
            appH = Math.Clamp(appH, minAppH, screenH);
            return screenH - appH;
        }

        /// <summary>
        /// <c>"WxH"</c> in invariant culture (each axis floored to an integer), for sending
        /// the work area on the wire.
        /// </summary>
        public static string Format(double w, double h)
            => string.Create(CultureInfo.InvariantCulture, $"{(int)Math.Floor(w + 1e-6)}x{(int)Math.Floor(h + 1e-6)}");

        /// <summary>
        /// Parse a <c>"WxH"</c> work-area value; false on absent/garbage (non-positive
        /// axes) — the host then falls back to the window-size clamp source.
        /// </summary>
        public static bool TryGet(IReadOnlyDictionary<string, string>? extra, string key, out int w, out int h)
        {
            w = h = 0;
            if (extra is null || !extra.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
                return false;
            // A value such as "1920x1080x2" splits into three parts and is rejected.
            var parts = v.Split(new[] { 'x', 'X' });
            return parts.Length == 2 &&
                   int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w) &&
                   int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h) &&
                   w > 0 && h > 0;
        }
    }
}
