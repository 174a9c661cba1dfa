/*
 * Appends timestamped lines to client.log under LocalApplicationData through RotatingLog, as long
 * as logging is enabled. The enabled flag is read from logging.json on first use. A
 * FileSystemWatcher set up in EnsureInitialized rereads the file on every change, so a running
 * client can be switched on or off without a restart.
 */
using System.IO;
using System.Text.RegularExpressions;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// Log do cliente (espelho de GalveVik.Host.DiagnosticLog) em %LOCALAPPDATA%\GalveVik\client.log.
/// Ligado por padrão; a chave "enabled" de %LOCALAPPDATA%\GalveVik\logging.json liga/desliga, e o
/// arquivo é relido a cada alteração.
/// </summary>
public static class ClientLog
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveVik");

    private static readonly string ConfigPath = Path.Combine(ConfigDir, "logging.json");

    private static readonly string LogPath = Path.Combine(ConfigDir, "client.log");

    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set it from watcher threads; 1 means
    /// on, which is also the value when no config exists.
    /// </summary>
    private static volatile int _enabledFlag = 1;

    private static readonly object _initLock = new();

    private static FileSystemWatcher? _watcher;

    private static bool _initialized;

    public static bool Enabled
    {
        get
        {
            EnsureInitialized();
            return _enabledFlag != 0;
        }
    }

    /// <summary>Caminho do client.log.</summary>
    public static string LogFilePath => LogPath;

    public static void Log(string msg)
    {
        if (!Enabled)
        {
            return;
        }
        // The ISO 8601 round-trip timestamp and the process id tell apart the lines written by
        // separate processes sharing the file.
        var line = $"[{DateTime.Now:O}] [pid={Environment.ProcessId}] {msg}{Environment.NewLine}";
        RotatingLog.TryAppend(LogPath, line);
    }

    private static void Reload()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return;
            }
            // The flag is matched with a regex rather than a JSON parse. A file without the key,
            // or a deleted file, leaves the previous state unchanged.
            var m = Regex.Match(File.ReadAllText(ConfigPath), "\"enabled\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var on = m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                Interlocked.Exchange(ref _enabledFlag, on ? 1 : 0);
            }
        }
        catch
        {
            // configuração ilegível: mantém o estado atual
        }
    }

    /// <summary>
    /// Double-checked lock: the fast path skips locking once initialized, and the second check
    /// stops two racing threads from creating two watchers.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }
        lock (_initLock)
        {
            if (_initialized)
            {
                return;
            }
            Reload();
            try
            {
                Directory.CreateDirectory(ConfigDir);
                // The watcher covers only logging.json in the config folder; creating or renaming
                // the file also triggers a reload.
                _watcher = new FileSystemWatcher(ConfigDir, "logging.json")
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                _watcher.Changed += (_, _) => Reload();
                _watcher.Created += (_, _) => Reload();
                _watcher.Renamed += (_, _) => Reload();
            }
            catch
            {
                // sem observador: vale a leitura inicial
            }
            // Marked initialized even when the watcher could not be created, so the setup is never
            // retried and only the initial read applies.
            _initialized = true;
        }
    }
}
