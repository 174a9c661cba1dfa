/*
 * Loads and saves ClientPreferences as indented JSON in prefs.json under the roaming AppData
 * folder. Load never throws: a missing file, read errors, or content that
 * ClientPreferences.TryFromJsonUtf8 rejects all return a fresh default object. Save writes a
 * temporary file and then swaps it in, and it swallows every failure.
 */
using System.IO;
using System.Text.Json;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// Persistência das preferências do cliente (%AppData%\GalveVik\prefs.json), no
/// mesmo padrão do HubConfig: leitura tolerante (ausente/corrompido = valores padrão)
/// e escrita atômica (arquivo temporário + substituição).
/// </summary>
public static class ClientPreferencesStore
{
    private static readonly string DirPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalveVik");

    private static readonly string PrefsFilePath = Path.Combine(DirPath, "prefs.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static ClientPreferences Load()
    {
        try
        {
            if (File.Exists(PrefsFilePath))
            {
                // A null result means the bytes were not accepted, so the code falls through to
                // the defaults.
                var prefs = ClientPreferences.TryFromJsonUtf8(File.ReadAllBytes(PrefsFilePath));
                if (prefs != null)
                {
                    return prefs;
                }
            }
        }
        catch
        {
            // segue com as preferências padrão
        }
        // Defaults: profile "Automático" with adaptive quality on; every other field keeps its
        // type default.
        return new ClientPreferences { ProfileName = "Automático", AdaptiveQuality = true };
    }

    /// <summary>
    /// Grava de forma atômica: em arquivo temporário e depois substitui o
    /// prefs.json. Falhas de E/S são ignoradas (preferência não crítica —
    /// a próxima alteração tentará gravar de novo).
    /// </summary>
    public static void Save(ClientPreferences prefs)
    {
        try
        {
            Directory.CreateDirectory(DirPath);

            // The temporary file sits next to prefs.json, in the same folder, so the following
            // Replace or Move stays within one directory.
            var tmp = PrefsFilePath + ".tmp";
            var json = JsonSerializer.SerializeToUtf8Bytes(prefs, Json);
            File.WriteAllBytes(tmp, json);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(PrefsFilePath))
            {
                // A null backup name means no copy of the old prefs.json is kept.
                File.Replace(tmp, PrefsFilePath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tmp, PrefsFilePath);
            }
        }
        catch
        {
            // ignorado: preferência não deve derrubar o aplicativo
        }
    }

    /// <summary>Caminho do prefs.json (usado como chave por caixa em Sessões → Preferências).</summary>
    public static string FilePath => PrefsFilePath;
}
