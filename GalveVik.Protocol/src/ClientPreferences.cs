using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Protocol;

/// What a client asks for in the preferences body. Empty body = accept server defaults.
/// The JSON shape for the body is owned by this type.
public sealed class ClientPreferences
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Matches CurrentSchemaVersion. A body without the field reads as 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("profileName")] public string? ProfileName { get; set; }
    [JsonPropertyName("preferredMonitorIndex")] public int PreferredMonitorIndex { get; set; }
    [JsonPropertyName("preferredWidth")] public uint PreferredWidth { get; set; }
    [JsonPropertyName("preferredHeight")] public uint PreferredHeight { get; set; }
    [JsonPropertyName("preferredFps")] public uint PreferredFps { get; set; }
    [JsonPropertyName("preferredBitrateKbps")] public uint PreferredBitrateKbps { get; set; }
    /// null = server default
    [JsonPropertyName("preferredCodec")] public string? PreferredCodec { get; set; }

    /// Draw no cursor on the host (empty body parses as the default = cursor shown).
    [JsonPropertyName("hideCursor")] public bool HideCursor { get; set; }

    /// Solid black behind the captured desktop.
    [JsonPropertyName("hideWallpaper")] public bool HideWallpaper { get; set; }

    /// Toggleable FPS/latency/budget overlay in the client.
    [JsonPropertyName("showStatsOverlay")] public bool ShowStatsOverlay { get; set; }

    /// Adaptive quality: server may step the encode bitrate DOWN (never above ceiling)
    /// under congestion. Off = fixed target.
    [JsonPropertyName("adaptiveQuality")] public bool AdaptiveQuality { get; set; } = true;

    /// Free-form string key/value forward-compat escape hatch.
    [JsonPropertyName("extra")] public Dictionary<string, string>? Extra { get; set; }

    /// <summary>
    /// Unset ProfileName, PreferredCodec and Extra are left out. Fields missing from incoming JSON
    /// keep their initializer values, such as adaptiveQuality = true.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// Decode from a UTF-8 body. Returns null if empty/garbage (caller falls back to defaults).
    public static ClientPreferences? TryFromJsonUtf8(ReadOnlySpan<byte> utf8Bytes)
    {
        // An empty body gives null without parsing, and the caller then falls back to server
        // defaults.
        if (utf8Bytes.IsEmpty) return null;
        // Only JsonException is caught. A JSON null literal also yields null.
        try { return JsonSerializer.Deserialize<ClientPreferences>(utf8Bytes, Json); }
        catch (JsonException) { return null; }
    }
}
