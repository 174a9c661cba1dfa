using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Client;

/// <summary>
/// Client-wide settings beside the client's other files (%LOCALAPPDATA%\GalveVik\settings.json):
/// the language and how sessions open. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class GalveVikSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik", "settings.json");

    private static GalveVikSettings? _current;

    public static GalveVikSettings Current => _current ??= Load();

    [JsonPropertyName("language")] public string Language { get; set; } = "pt";
    [JsonPropertyName("openFullscreen")] public bool OpenFullscreen { get; set; }
    [JsonPropertyName("showStatusBar")] public bool ShowStatusBar { get; set; } = true;

    private static GalveVikSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<GalveVikSettings>(File.ReadAllText(FilePath)) ?? new GalveVikSettings();
        }
        catch { /* corrompido: padrões */ }
        return new GalveVikSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
