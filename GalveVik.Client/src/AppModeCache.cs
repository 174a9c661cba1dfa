/*
 * Keeps two persistent, case-insensitive sets of string ids under LocalApplicationData. One holds
 * the ids known to be in app mode (Remember, Forget, ContainsAny), and the other holds the ids
 * that use the fill path (SetFill, IsFill). Each set is loaded lazily from its JSON file on first
 * access and cached for the process. A set is written back only when an add or remove actually
 * changed it. Writes go through a temporary file that then replaces the target. Unreadable files
 * count as empty, and failed writes are silently dropped.
 */
using System.IO;
using System.Text.Json;

namespace GalveVik.Client;

/// <summary>
/// Memória LOCAL do "modo aplicativo" por App-ID. O portal usa esse fato (ícone 🖥 vs 📄)
/// para agir:
/// - COM fato: clique direto — se o slot ainda é app, conecta só o programa; se ficou área de trabalho,
///   a conexão é recusada ("aplicativo indisponível no catálogo.");
/// - SEM fato (nunca conectado desta máquina): CONFIRMA por POP-UP antes — nunca conecta direto no
///   escuro, para não forçar app que ficou desatualizado no portal.
/// Fatos: marcar um app e conectar / toda a área de trabalho e conectar, ou o banco já vir flagado
/// (confirmação e depois conecta o app). Desmarcar ao conectar totalmente. Persiste entre execuções.
/// </summary>
public static class AppModeCache
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik", "app-mode-ids.json");

    /// <summary>
    /// Null until the first access through Set, and after that the in-memory copy used by every
    /// later call.
    /// </summary>
    private static HashSet<string>? _set;

    // Lista INVERTIDA: por padrão o app é exibido INTEIRO, centralizado, sem esticar nem
    // preencher o quadro (o portal manda startflags=0x40 → runonce). Só os App-IDs marcados aqui vão
    // pelo caminho antigo (best-effort fill, sem runonce). Marcar é puramente local: mexer NÃO
    // reconecta nada — a troca vale no próximo clique. Persiste entre execuções.
    private static readonly string FillIdsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik", "app-mode-realsize-ids.json");

    private static HashSet<string>? _fillIds;

    /// <summary>
    /// The first read of each property loads its file; later reads use the cache and do not see
    /// disk changes made by another process.
    /// </summary>
    private static HashSet<string> Set => _set ??= LoadFrom(FilePath);
    private static HashSet<string> FillIds => _fillIds ??= LoadFrom(FillIdsPath);

    private static HashSet<string> LoadFrom(string path)
    {
        // A missing file, unreadable content, or a JSON null all yield an empty set; entries
        // compare case-insensitively, so "App1" and "app1" are one id.
        try { if (File.Exists(path)) { return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new List<string>(), StringComparer.OrdinalIgnoreCase); } } catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True se Fill (caminho antigo) está marcado para QUALQUER dos ids → senão o app vai
    /// inteiro (modo padrão).</summary>
    public static bool IsFill(params string?[] keys)
    {
        foreach (var k in keys)
        {
            // Blank keys are skipped, so passing a null DBid alongside a name still works; a
            // single matching key is enough.
            if (!string.IsNullOrWhiteSpace(k) && FillIds.Contains(k)) { return true; }
        }
        return false;
    }

    public static void SetFill(bool fill, params string?[] keys)
    {
        // Unlike Remember and Forget, this reloads from disk before changing the set, so it works
        // on the current file content rather than the cached copy.
        _fillIds = LoadFrom(FillIdsPath); // do disco atual: escritas do outro exe não se perdem
        bool dirty = false;
        // Add and Remove return false when nothing changed, so repeating the same mark or unmark
        // does not rewrite the file.
        foreach (var k in keys) { if (!string.IsNullOrWhiteSpace(k)) { dirty |= fill ? FillIds.Add(k) : FillIds.Remove(k); } }
        if (dirty) { SaveTo(FillIdsPath, FillIds); }
    }

    /// <summary>True se algum dos ids (DBid do portal e/ou nome) é conhecido como modo aplicativo.</summary>
    public static bool ContainsAny(params string?[] keys)
    {
        foreach (var k in keys)
        {
            if (!string.IsNullOrWhiteSpace(k) && Set.Contains(k)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Registra os ids informados (DBid do portal e/ou nome) como modo aplicativo e persiste se algo
    /// mudou.
    /// </summary>
    public static void Remember(params string?[] keys)
    {
        var dirty = false;
        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            // Several keys for one app (for example DBid and name) are stored as separate entries;
            // any one of them later satisfies ContainsAny.
            dirty |= Set.Add(key);
        }
        if (dirty)
        {
            Save();
        }
    }

    /// <summary>Esquece só as alternativas informadas (um app DESMARCADO não apaga os outros do banco).</summary>
    public static void Forget(params string?[] keys)
    {
        var dirty = false;
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                dirty |= Set.Remove(key);
            }
        }
        if (dirty)
        {
            Save();
        }
    }

    /// <summary>
    /// Saves only the app-mode set; the fill set is saved by SetFill through SaveTo directly.
    /// </summary>
    private static void Save() => SaveTo(FilePath, Set);

    private static void SaveTo(string path, HashSet<string> set)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The list is written to path.tmp first and then moved over the target, so a reader
            // never sees a half-written JSON file. If anything fails, the in-memory set keeps the
            // change but the disk keeps the old content.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new List<string>(set)));
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // memória ausente = comportamento antigo (confirmação no primeiro clique)
        }
    }
}
