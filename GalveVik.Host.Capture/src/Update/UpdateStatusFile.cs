using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Host.Update;

/// <summary>
/// State of the machine-wide update, shared between the updater run that downloads and starts the
/// installer and the post-update run that records the result and reopens the app. Kept as
/// status.json in <see cref="Dir"/>, which also holds the download folders.
/// </summary>
public sealed class UpdateStatusFile
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "update");

    private static readonly string FilePath = Path.Combine(Dir, "status.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("from")] public string? From { get; set; }
    [JsonPropertyName("failures")] public int Failures { get; set; }
    [JsonPropertyName("lastFailureUtc")] public DateTime? LastFailureUtc { get; set; }
    /// <summary>The app instances to reopen after the install, one per session that had it running.</summary>
    [JsonPropertyName("relaunch")] public List<RelaunchItem> Relaunch { get; set; } = new();

    public sealed class RelaunchItem
    {
        [JsonPropertyName("session")] public int Session { get; set; }
        [JsonPropertyName("args")] public string Args { get; set; } = "";
        [JsonPropertyName("elevated")] public bool Elevated { get; set; }
    }

    /// <summary>The saved status, or null when there is none or it can't be read.</summary>
    public static UpdateStatusFile? TryRead()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<UpdateStatusFile>(File.ReadAllText(FilePath), Json) : null; }
        catch { return null; }
    }

    /// <summary>Writes through a temporary file, so a reader never sees half a file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
