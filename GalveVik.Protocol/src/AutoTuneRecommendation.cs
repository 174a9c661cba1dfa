namespace GalveVik.Protocol;

/// auto-tune's stable emit artifact: hand this to any client.
public sealed class AutoTuneRecommendation
{
    /// <summary>
    /// A const, so System.Text.Json does not write it into the serialized payload.
    /// </summary>
    public const int SchemaVersion = 1;
    public double MeasuredGoodputMbps { get; set; }
    public double MeasuredRttMs { get; set; }
    public string RecommendedPreset { get; set; } = "";
    public Dictionary<string, string> Reasoning { get; set; } = new();
    public ClientPreferences AppliedPrefs { get; set; } = new();
}
