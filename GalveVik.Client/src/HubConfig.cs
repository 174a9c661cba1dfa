/*
 * Persists client settings as indented JSON in a per-user local application data folder and reads
 * them back. Load falls back to defaults when the file is missing, unreadable or deserializes to
 * null. It rewrites outdated gateway endpoints and saves them before returning. Save writes to a
 * temporary file and then swaps it into place. Both swallow errors, so persistence failures never
 * reach callers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Client;

/// <summary>
/// Persisted client state. Stored at %LOCALAPPDATA%\GalveVik\hub.json.
/// </summary>
public sealed class HubConfig
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalveVik");
    private static readonly string FilePath = Path.Combine(Dir, "hub.json");

    /// <summary>
    /// Property initializers supply defaults for any key absent from the file; Load matches keys
    /// case-insensitively.
    /// </summary>
    [JsonPropertyName("gatewayHost")]
    public string GatewayHost { get; set; } = "remote.gateway.example";
    [JsonPropertyName("gatewayPort")]
    public int GatewayPort { get; set; } = 443;
    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = Environment.MachineName;
    [JsonPropertyName("shareThisMachine")]
    public bool ShareThisMachine { get; set; } = true;
    [JsonPropertyName("cachedId")]
    public long CachedId { get; set; } = 0;
    [JsonPropertyName("serverMode")]
    public bool ServerMode { get; set; } = false;
    [JsonPropertyName("serverExec")]
    public string ServerExec { get; set; } = @"C:\SAGI\SAGI.exe";
    [JsonPropertyName("serverTunnel")]
    public string ServerTunnel { get; set; } = "";

    public static HubConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var cfg = JsonSerializer.Deserialize<HubConfig>(
                    File.ReadAllText(FilePath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Healing applies only to a config read from disk, and a stale endpoint is saved
                // back immediately.
                if (cfg != null) { cfg.HealStaleEndpoint(); return cfg; }
            }
        }
        catch { }
        return new HubConfig();
    }

    /// <summary>Heal an old persisted endpoint (port 9000 or a retired gateway
    /// address) so it follows the current public gateway default. Loopback
    /// endpoints are left alone.</summary>
    private void HealStaleEndpoint()
    {
        // Loopback hosts are never stale. Otherwise port 9000, or either listed host, marks the
        // endpoint stale: a remote host on port 9000 is reset, while localhost on port 9000 is
        // kept.
        bool stale = GatewayHost is not ("127.0.0.1" or "localhost" or "::1")
                  && (GatewayPort == 9000 || GatewayHost == "203.0.113.3" || GatewayHost == "203.0.113.177");
        if (!stale) return;
        GatewayHost = "remote.gateway.example";
        GatewayPort = 443;
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // hub.json is touched only after the whole JSON is written to the temp file.
            // File.Replace swaps it in with no backup; the first save has no target, so it uses
            // Move.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
        catch { }
    }

    /// <summary>
    /// A blank or whitespace-only host counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(GatewayHost);
}
