using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalveVik.Gateway;

/// <summary>Master switch for ALL gateway diag logging.
/// Default = ON (diag helps us debug field issues). Operators
/// who want to silence per-invocation diag (e.g. on a hot server)
/// flip `enabled` to false in C:\ProgramData\GalveVik\logging.json
/// - the watcher reloads within ~1 second with no restart required.</summary>
public static class LogConfig
{
    // Field is volatile + initialised to "1" (ON) so the very first
    // Diag() call is already gated through the same Volatile.Read
    // path the toggle uses; no special-case for boot vs runtime.
    private static volatile int _enabledFlag = 1;
    /// <summary>
    /// Also the only directory watched. The file may be missing at startup, and the flag then stays
    /// at its current value.
    /// </summary>
    private static readonly string DefaultConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "logging.json");
    private static FileSystemWatcher? _watcher;
    private static bool _initialized;
    private static readonly object _initLock = new();

    /// <summary>True when diag logging should run. Hot-path bool read;
    /// no lock, no file-system probe per call. Reload triggered by the
    /// FileSystemWatcher below or by manual call to Reload().</summary>
    public static bool Enabled
    {
        get
        {
            EnsureInitialized();
            return Volatile.Read(ref _enabledFlag) != 0;
        }
    }

    /// <summary>Re-read the config file and update the cached flag.
    /// Safe to call from anywhere; the FileSystemWatcher is wired
    /// lazily on first access to Enabled, so processes that import
    /// this assembly but never log run no watcher.</summary>
    public static void Reload()
    {
        try
        {
            // A missing file leaves the flag as it is. Deleting logging.json after it set false
            // keeps logging off until a file reappears.
            if (!File.Exists(DefaultConfigPath))
                return;
            var text = File.ReadAllText(DefaultConfigPath);
            // Tolerant scanner so a half-written file does not crash
            // the process.
            var m = Regex.Match(text, "\"enabled\"\\s*:\\s*(true|false)",
                                RegexOptions.IgnoreCase);
            // No match (key absent, or file caught mid-write) leaves the flag unchanged instead of
            // resetting it.
            if (m.Success)
            {
                var newVal = m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                Interlocked.Exchange(ref _enabledFlag, newVal ? 1 : 0);
            }
        }
        catch
        {
            // File missing / permissions / transient lock — keep
            // current value, retry on next watcher event or next
            // explicit Reload().
        }
    }

    private static void EnsureInitialized()
    {
        // Fast path skips the lock once set up. The second check inside the lock stops two racing
        // threads from each creating a watcher.
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;
            // The initial read comes before the watcher, so the flag reflects the file even if the
            // watcher cannot be created.
            Reload();
            try
            {
                var dir = Path.GetDirectoryName(DefaultConfigPath)!;
                // Creating the directory lets the watcher start before logging.json exists. The
                // Created event then picks up the first save.
                Directory.CreateDirectory(dir);
                _watcher = new FileSystemWatcher(dir, "logging.json")
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                };
                // The three events all do the same thing; the
                // Reload() call is cheap (< 1 ms typically), so
                // we over-fire rather than miss changes.
                _watcher.Changed += (_, _) => Reload();
                _watcher.Created += (_, _) => Reload();
                // Renamed catches editors that save to a temp file and rename it onto
                // logging.json.
                _watcher.Renamed += (_, _) => Reload();
            }
            catch
            {
                // Watcher fails on partially-existing path; we
                // still have the initial Reload() result, and
                // the operator can hit the next process restart
                // to pick up further changes.
            }
            // Set even when the watcher failed, so watcher creation is never retried on later
            // calls.
            _initialized = true;
        }
    }
}
