/*
 * Carries the host's reply to client preferences as compact UTF-8 JSON: the settings actually
 * applied, optional substitutions and status, and host capability flags and app size. Null members
 * are left out when written. TryFromJsonUtf8 reports an empty or malformed body as null instead of
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Protocol;

/// Server -&gt; client body: the authoritative actual settings after clamps and
/// substitutions.
public sealed class AcceptedPreferences
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("actual")] public ClientPreferences Actual { get; set; } = new();
    [JsonPropertyName("substitutions")] public Dictionary<string, string>? Substitutions { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }

    // Host stamps its app-surface flags so the viewer needs no extrapolation.
    [JsonPropertyName("appMode")] public bool AppMode { get; set; }
    [JsonPropertyName("clipboardV2")] public bool ClipboardV2 { get; set; }
    [JsonPropertyName("nativePaste")] public bool NativePaste { get; set; }
    [JsonPropertyName("frameAck")] public bool FrameAck { get; set; }
    [JsonPropertyName("hostAppWidth")] public int HostAppWidth { get; set; }
    [JsonPropertyName("hostAppHeight")] public int HostAppHeight { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    public static AcceptedPreferences? TryFromJsonUtf8(ReadOnlySpan<byte> utf8Bytes)
    {
        // Empty input returns null before the deserializer runs, and a JSON literal null also
        // yields null, so callers handle a single result for an unusable body.
        if (utf8Bytes.IsEmpty) return null;
        try { return JsonSerializer.Deserialize<AcceptedPreferences>(utf8Bytes, Json); }
        catch (JsonException) { return null; }
    }
}
