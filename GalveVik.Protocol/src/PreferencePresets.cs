/*
 * Builds preset ClientPreferences bundles. Each factory call returns a new object with the profile
 * name stamped in, so a caller can change it without affecting anyone else who picked the same
 * preset. ByName maps a display name to its factory, but only the three concrete presets have one;
 * the automatic and custom names, like any unknown string, give null. AllNames builds a new array
 * in display order on every access.
 */
using System.Collections.Generic;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Named bundles of <see cref="ClientPreferences"/> a user can pick without
    /// hand-tuning each setting. Picking a profile also stamps
    /// <see cref="ClientPreferences.ProfileName"/>.
    /// </summary>
    public static class PreferencePresets
    {
        /// <summary>
        /// These display strings are also the keys that ByName matches exactly, so editing one
        /// changes which names ByName accepts.
        /// </summary>
        public const string LanMaximoName   = "LAN Máximo";
        public const string WanOtimizadoName = "WAN Otimizado";
        public const string MobileName      = "Mobile";
        public const string CustomName      = "Personalizado";
        public const string AutoName        = "Automático";

        /// <summary>Top quality: 1920×1080, 60 fps, 10 Mbps, H.264.</summary>
        public static ClientPreferences LanMaximo() => new ClientPreferences
        {
            ProfileName          = LanMaximoName,
            PreferredWidth       = 1920,
            PreferredHeight      = 1080,
            PreferredFps         = 60,
            PreferredBitrateKbps = 10_000,
            PreferredCodec       = "h264",
            HideCursor           = false,
            HideWallpaper        = false,
            AdaptiveQuality      = false,
        };

        /// <summary>Balanced: 1600×900, 30 fps, 3 Mbps.</summary>
        public static ClientPreferences WanOtimizado() => new ClientPreferences
        {
            ProfileName          = WanOtimizadoName,
            PreferredWidth       = 1600,
            PreferredHeight      = 900,
            PreferredFps         = 30,
            PreferredBitrateKbps = 3_000,
            PreferredCodec       = "h264",
            HideCursor           = false,
            HideWallpaper        = true,
            AdaptiveQuality      = true,
        };

        /// <summary>Mobile / cellular / hotspot: 1280×720, 15 fps, 1.5 Mbps.</summary>
        public static ClientPreferences Mobile() => new ClientPreferences
        {
            ProfileName          = MobileName,
            PreferredWidth       = 1280,
            PreferredHeight      = 720,
            PreferredFps         = 15,
            PreferredBitrateKbps = 1_500,
            PreferredCodec       = "h264",
            HideCursor           = true,
            HideWallpaper        = true,
            AdaptiveQuality      = true,
        };

        /// <summary>Names in display order, for UI.</summary>
        public static IReadOnlyList<string> AllNames => new[]
        {
            AutoName, LanMaximoName, WanOtimizadoName, MobileName, CustomName,
        };

        /// <summary>
        /// The comparison is exact and case-sensitive. A null result for AutoName, CustomName or an
        /// unknown name leaves the choice of settings to the caller.
        /// </summary>
        public static ClientPreferences? ByName(string name) => name switch
        {
            LanMaximoName   => LanMaximo(),
            WanOtimizadoName => WanOtimizado(),
            MobileName      => Mobile(),
            _               => null,
        };
    }
}
