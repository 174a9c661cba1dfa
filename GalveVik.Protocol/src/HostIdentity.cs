using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Protocol;

/// <summary>
/// Stable host identity: a numeric id, a name, a tunnel and a fingerprint, stored in a
/// JSON file shared by every host role and the viewer.
/// </summary>
public sealed class HostIdentity
{
    /// <summary>Per-host (not per-user): the host service must see the same id.</summary>
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalveVik", "host-identity.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("tunnel")] public string? Tunnel { get; set; }
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }

    public static HostIdentity? Load()
    {
        try
        {
            // A missing file, an unreadable file or malformed JSON all yield null. A JSON literal
            // null also deserializes to null.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<HostIdentity>(File.ReadAllText(FilePath), Json);
        }
        catch { /* corrupt file: treated as missing */ }
        return null;
    }

    public void TrySave()
    {
        try
        {
            // Creates the folder on first save. Failures such as lacking write access to the
            // shared folder are swallowed, so the identity may not persist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch { /* best effort */ }
    }
}
