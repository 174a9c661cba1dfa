/*
 * Loads and saves the user's connection profiles as one JSON file in the local application data
 * folder. Load prefers the list file. If that file is missing, unreadable or holds no list, Load
 * turns the older single-profile file into a one-entry list and tries to save it in the new
 * format. Otherwise it returns an empty store. Save writes a temporary file and moves it over the
 * list. Name lookup and the default-profile rule work only on the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Client
{
    // Persistência das conexões — cada cliente guarda as suas conexões em JSON no próprio perfil.
    //
    // Lista de perfis (`connections.json` = {"connections":[{perfil},...]}).
    // Migração automática do `connection.json` legado (um único perfil) no 1º load.
    public sealed class ConnectionStore
    {
        public static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik");
        public static readonly string ConfigPath = Path.Combine(ConfigDir, "connections.json");
        public static readonly string LegacyConfigPath = Path.Combine(ConfigDir, "connection.json");
        public static readonly string IconsDir = Path.Combine(ConfigDir, "icons");   // cache local dos ícones

        [JsonPropertyName("connections")]
        public List<ConnectionProfile> Connections { get; set; } = new();

        public static ConnectionStore Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // Case-insensitive matching lets keys that differ only in case still bind to
                    // the properties.
                    var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var store = JsonSerializer.Deserialize<ConnectionStore>(File.ReadAllText(ConfigPath), opts);
                    // A file holding a JSON null, or a null "connections" value, leaves store or
                    // its list null and falls through to migration.
                    if (store?.Connections != null) return store;
                }
            }
            catch { /* JSON corrompido etc. — cai na migração */ }

            var fresh = new ConnectionStore();
            try
            {
                if (File.Exists(LegacyConfigPath))
                {
                    var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var one = JsonSerializer.Deserialize<ConnectionProfile>(File.ReadAllText(LegacyConfigPath), opts);
                    // A legacy profile without a gateway host is dropped, and Load returns an
                    // empty store.
                    if (one != null && !string.IsNullOrWhiteSpace(one.GatewayHost))
                    {
                        if (string.IsNullOrWhiteSpace(one.Name))
                            one.Name = one.GatewayHost + " (" + one.TunnelId + ")";
                        fresh.Connections.Add(one);
                        // A failed save is ignored, and the list file is still missing, so the
                        // migration runs again on the next Load. The legacy file is left in place.
                        try { fresh.Save(); } catch { }
                    }
                }
            }
            catch { /* legado ilegível — começa do zero */ }
            return fresh;
        }

        public void Save()
        {
            Directory.CreateDirectory(ConfigDir);
            // Null properties are left out of the file, and reading them back leaves them null
            // anyway.
            var opts = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            var json = JsonSerializer.Serialize(this, opts);
            // Writing the full text to a side file first keeps an interrupted write from
            // truncating the existing list. When the overwriting move throws, the code copies the
            // file over the list and then deletes the temporary one.
            var tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, json);
            try { File.Move(tmp, ConfigPath, true); }
            catch { File.Copy(tmp, ConfigPath, true); File.Delete(tmp); }
        }

        /// <summary>
        /// Comparison ignores case. If two profiles share a name, the first in list order is
        /// returned, and null when there is no match.
        /// </summary>
        public ConnectionProfile FindByName(string name)
            => Connections.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        // Só há conexão padrão quando existe exatamente uma cadastrada.
        public ConnectionProfile DefaultOrNull()
            => Connections.Count == 1 ? Connections[0] : null;
    }

    public sealed class ConnectionProfile
    {
        [JsonPropertyName("name")]       public string Name { get; set; } = "";
        [JsonPropertyName("gatewayHost")] public string GatewayHost { get; set; }
        /// <summary>
        /// 9000 applies when the key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("gatewayPort")] public int GatewayPort { get; set; } = 9000;
        [JsonPropertyName("tunnelId")]    public string TunnelId { get; set; }
        [JsonPropertyName("thumbprintPin")] public string ThumbprintPin { get; set; }
        [JsonPropertyName("noTls")]       public bool NoTls { get; set; }
        [JsonPropertyName("fullscreen")]  public bool Fullscreen { get; set; }

        // Campos opcionais: perfis antigos sem essas chaves ficam com o default.
        [JsonPropertyName("iconPath")]        public string IconPath { get; set; }
        /// <summary>
        /// Profiles without this key get 0, and those without favorite get false.
        /// </summary>
        [JsonPropertyName("remoteId")]        public long RemoteId { get; set; }
        [JsonPropertyName("favorite")]        public bool Favorite { get; set; }
        [JsonPropertyName("lastConnectedUtc")] public string LastConnectedUtc { get; set; }
    }
}
