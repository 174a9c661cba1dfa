using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GalveVik.Host.Session;
using GalveVik.Host.Update;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// The fleet's updater (runs as SYSTEM).
///
///  - <c>--sysupdate</c>: ask the portal for its version manifest, and when there's a strictly newer
///    release, download the installer and run it silently — skipped while anyone is connected.
///  - <c>--post-update &lt;code&gt;</c> (the installer's last step): mark the result and reopen the
///    app in every session that had it running.
///
/// The installer is only accepted from the portal over HTTPS, and its hash is checked against the
/// manifest's when one is published.
/// </summary>
internal static class SystemUpdater
{
    // The only HTTPS host the updater may download an installer from.
    private const string PortalHost = "portal.vendor.example";
    /// <summary>
    /// After three failures for the same target, further attempts wait until six hours have passed
    /// since the last one.
    /// </summary>
    private const int MaxFailures = 3;

    /// <summary><c>--sysupdate</c>. Returns the process exit code; <paramref name="log"/> writes to stderr.</summary>
    public static int RunSystemUpdate(Action<string> log)
    {
        if (!UpdaterTask.IsSystem())
        {
            log("[sysupdate] só roda como SYSTEM (tarefa GalveVikUpdater)");
            return 2;
        }

        // Global mutex so only one updater runs machine-wide; a second instance exits with 0
        // rather than racing the first over the status file and download directory.
        using var instance = new Mutex(false, @"Global\GalveVik.SystemUpdate");
        try
        {
            if (!instance.WaitOne(0))
            {
                log("[sysupdate] já em andamento");
                return 0;
            }
        }
        catch (AbandonedMutexException) { /* a previous run died — fine */ }

        // A missing or unreadable status file starts from defaults, so a fresh machine still gets
        // a failure counter and relaunch list.
        var status = UpdateStatusFile.TryRead() ?? new UpdateStatusFile();
        var installed = InstalledVersion();
        string? target = null;
        try
        {
            using var http = new HttpClient(EndpointConnector.CreateHttpHandler()) { Timeout = TimeSpan.FromSeconds(20) };
            using var root = JsonDocument.Parse(http.GetStringAsync("https://" + PortalHost + "/api/version").GetAwaiter().GetResult());
            target = root.RootElement.TryGetProperty("latest", out var latest) ? latest.GetString() : null;
            // Missing, non-string or unparseable "latest" counts as nothing to do, as does an
            // equal or older version; only a strictly newer release proceeds.
            if (!Version.TryParse(target, out var pub) || pub <= installed)
            {
                log($"[sysupdate] nada a fazer: instalada {installed}, publicada {target ?? "?"}");
                // An "atualizado" result is kept until a newer release appears, so the post-update
                // outcome stays visible across later checks.
                if (status.State != "atualizado") { status.State = "atual"; status.Detail = null; status.Save(); }
                return 0;
            }

            // The failure counter belongs to one target version; a new release resets it so an
            // older broken build can't block it.
            if (status.Target != target) { status.Failures = 0; status.LastFailureUtc = null; }
            // Example: failures at 3 with the last one 2 hours ago returns 1; at 7 hours ago it
            // tries again.
            if (status.Failures >= MaxFailures && status.LastFailureUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(6))
            {
                log($"[sysupdate] {target}: {status.Failures} falhas nas últimas horas — não tenta de novo agora");
                return 1;
            }

            // Restarting would throw out whoever is connected: wait for them to leave.
            if (ActiveSessionMarker.BusyProcessCount() > 0)
            {
                log("[sysupdate] alguém conectou — fica para depois");
                return 0;
            }

            var url = "https://" + PortalHost + "/baixar";
            // A relative "url" is joined to the portal host, with a slash added when missing. The
            // result is used only if it is HTTPS on exactly PortalHost; otherwise the fixed
            // /baixar path stays.
            if (root.RootElement.TryGetProperty("url", out var raw) && raw.GetString() is { Length: > 0 } s &&
                Uri.TryCreate(s.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? s : "https://" + PortalHost + (s.StartsWith('/') ? "" : "/") + s,
                              UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, PortalHost, StringComparison.OrdinalIgnoreCase))
                url = u.ToString();

            var sha = root.RootElement.TryGetProperty("sha256", out var h) ? h.GetString() : null;

            // Which sessions to reopen afterwards: everything that has the app running now.
            var running = ProcessSnapshot.RootClients(Environment.ProcessId);
            // Saved before downloading because this process exits before the installer finishes;
            // the post-update run reads this list back from the status file.
            status.Relaunch = running.Select(r => new UpdateStatusFile.RelaunchItem
            {
                Session = r.Session, Args = r.Args, Elevated = r.Elevated
            }).ToList();
            status.State = "baixando";
            status.Target = target;
            status.From = installed.ToString();
            status.Detail = "0%";
            status.Save();
            log($"[sysupdate] {installed} → {target}; reabrir depois: {string.Join("; ", running.Select(r => $"sessão {r.Session}{(r.Elevated ? " elevado" : "")} '{r.Args}'"))}");

            // ---- Download to a fresh directory.
            var dir = Path.Combine(UpdateStatusFile.Dir, Guid.NewGuid().ToString("N"));
            // A new GUID directory per attempt lets Download open with CreateNew without colliding
            // with earlier files.
            Directory.CreateDirectory(dir);
            var setup = Path.Combine(dir, "GalveVik-Setup.exe");
            Download(url, setup, status, log);
            // Throws on a bad file, so the catch below records the failure and nothing is started.
            Verify(setup, sha);

            // ---- Run it detached; this process exits so the installer can replace the files.
            var wrapper = Path.Combine(dir, "run.ps1");
            // Written with a UTF-8 BOM so Windows PowerShell reads non-ASCII paths correctly.
            File.WriteAllText(wrapper, Wrapper(setup, Path.Combine(dir, "install.log"), Exe()), new UTF8Encoding(true));
            status.State = "instalando";
            status.Detail = null;
            status.Save();
            StartDetached("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + wrapper + "\"");
            log("[sysupdate] instalador iniciado (silencioso); este processo sai para liberar os arquivos");
            return 0;
        }
        catch (Exception ex)
        {
            log("[sysupdate] falhou: " + ex.GetType().Name + ": " + ex.Message);
            // Keeps the target when the failure happens after the manifest was read, so the
            // counter check above applies to the right version.
            status.Target = target ?? status.Target;
            Fail(status, ex.Message);
            return 1;
        }
    }

    /// <summary><c>--post-update &lt;code&gt;</c>: the installer's last step. Returns the exit code.</summary>
    public static int RunPostUpdate(string[] args, Action<string> log)
    {
        if (!UpdaterTask.IsSystem()) return 2;

        var i = Array.IndexOf(args, "--post-update");
        // A missing or non-numeric code becomes -1, which is treated as a failure.
        var code = i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var c) ? c : -1;
        var status = UpdateStatusFile.TryRead() ?? new UpdateStatusFile();
        var installed = InstalledVersion();

        // Success needs both an accepted exit code (0, or 3010 for reboot required) and this
        // running exe being at least the target version.
        var adopted = Version.TryParse(status.Target, out var want) && installed >= want;
        if ((code == 0 || code == 3010) && adopted)
        {
            status.State = "atualizado";
            status.Detail = $"{status.From} → {installed}";
            status.Failures = 0;
            status.LastFailureUtc = null;
            status.Save();
            log($"[postupdate] atualizado para {installed} (instalador {code})");
        }
        else
        {
            log($"[postupdate] instalação falhou (código {code}, versão {installed})");
            Fail(status, code == 1618 ? "outra instalação do Windows em andamento" : $"instalador terminou com código {code}");
        }

        // Give the old process a moment to exit, then reopen the app in every session that had it running.
        Thread.Sleep(2000);
        var exe = Exe();
        // Duplicates collapse so one session is not opened twice with identical arguments.
        foreach (var r in status.Relaunch.DistinctBy(r => (r.Session, r.Args, r.Elevated)))
        {
            try
            {
                // Skips a session where another GalveVik.Client is already running; processes that
                // exit or deny access during the check count as absent.
                if (Process.GetProcessesByName("GalveVik.Client").Any(p => { try { return p.Id != Environment.ProcessId && p.SessionId == r.Session; } catch { return false; } finally { p.Dispose(); } }))
                {
                    log($"[postupdate] sessão {r.Session}: GalveVik já está aberto");
                    continue;
                }
                // Ensures the relaunched app starts with --background, adding it only once.
                var relaunchArgs = r.Args.Contains("--background", StringComparison.OrdinalIgnoreCase) ? r.Args : (r.Args + " --background").Trim();
                var pid = UserSession.SpawnInSession((uint)r.Session, exe, relaunchArgs, r.Elevated, m => log("[postupdate] " + m));
                log($"[postupdate] reaberto na sessão {r.Session} (pid {pid}{(r.Elevated ? ", elevado" : "")}) '{relaunchArgs}'");
            }
            catch (Exception ex) { log($"[postupdate] reabrir na sessão {r.Session} falhou: {ex.Message}"); }
        }

        CleanOldDownloads(log);
        return 0;
    }

    private static void Fail(UpdateStatusFile st, string detail)
    {
        st.State = "falhou";
        // Detail is capped at 140 characters.
        st.Detail = detail.Length > 140 ? detail[..140] : detail;
        st.Failures++;
        st.LastFailureUtc = DateTime.UtcNow;
        st.Save();
    }

    private static void Download(string url, string path, UpdateStatusFile st, Action<string> log)
    {
        using var http = new HttpClient(EndpointConnector.CreateHttpHandler()) { Timeout = TimeSpan.FromMinutes(20) };
        using var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        // Without a Content-Length, total stays 0 and progress is not reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        using var input = response.Content.ReadAsStream();
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        var buffer = new byte[81920];
        long done = 0;
        int lastPct = -1;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            done += read;
            if (total > 0)
            {
                // Progress is reported in tenths, so the status file is rewritten at most about 11
                // times. Example: 37 MB of 100 MB gives pct 3, saved as "30%".
                var pct = (int)(done * 10 / total);
                if (pct != lastPct) { lastPct = pct; st.Detail = pct * 10 + "%"; st.Save(); }
            }
        }
        log($"[sysupdate] baixado {done / 1e6:F1} MB de {url}");
    }

    private static void Verify(string path, string? sha256)
    {
        var size = new FileInfo(path).Length;
        // Anything under 5 MB is rejected before hashing.
        if (size < 5_000_000) throw new InvalidDataException($"instalador baixado pequeno demais ({size} bytes)");
        // The hash check runs only when the manifest publishes one; size and version-resource
        // checks always run.
        if (!string.IsNullOrWhiteSpace(sha256))
        {
            using var fs = File.OpenRead(path);
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("hash do instalador não confere com o publicado");
        }
        var info = FileVersionInfo.GetVersionInfo(path);
        // Both ProductName and CompanyName in the file's version resource must equal "GalveVik".
        if (info.ProductName != "GalveVik" || info.CompanyName != "GalveVik")
            throw new InvalidDataException($"arquivo baixado não é o instalador do GalveVik ({info.ProductName}/{info.CompanyName})");
    }

    /// <summary>The detached wrapper: run the installer, then let the NEW exe record the result and
    /// reopen the app.</summary>
    private static string Wrapper(string setup, string logPath, string exe)
    {
        // PowerShell single-quoted literal: an embedded quote is doubled, so paths cannot break
        // out of the string.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        return
            "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
            "# GalveVik silent update (SYSTEM): run the installer, then let the NEW exe record the result and reopen the app.\r\n" +
            $"$p = Start-Process -FilePath {Q(setup)} -ArgumentList @('/quiet','/norestart','/log',{Q(logPath)}) -PassThru -Wait -WindowStyle Hidden\r\n" +
            $"$code = -1; if ($p) {{ $code = $p.ExitCode }}\r\n" +
            $"Start-Process -FilePath {Q(exe)} -ArgumentList @('--post-update', \"$code\") -Wait -WindowStyle Hidden\r\n";
    }

    /// <summary>Installer downloads older than two days — nothing runs them after that.</summary>
    private static void CleanOldDownloads(Action<string> log)
    {
        try
        {
            foreach (var d in new DirectoryInfo(UpdateStatusFile.Dir).GetDirectories())
                if (d.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-2))
                {
                    // A directory that cannot be deleted is left for a later run; cleanup never
                    // fails the post-update.
                    try { d.Delete(true); } catch { }
                }
        }
        catch { }
    }

    private static void StartDetached(string exe, string args)
    {
        // Start the wrapper with no window; first try to break away from this process's job,
        // then fall back to a plain start.
        foreach (var flags in new uint[] { CREATE_NO_WINDOW | CREATE_BREAKAWAY, CREATE_NO_WINDOW })
        {
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            // CreateProcessW may modify the command line buffer, which is why a StringBuilder is
            // passed instead of a string.
            if (CreateProcessW(null, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero, null, ref si, out var pi))
            {
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return;
            }
        }
        // Reached only when both the breakaway and the plain start fail.
        throw new InvalidOperationException($"não consegui iniciar o instalador (Win32 {Marshal.GetLastWin32Error()})");
    }

    private static Version InstalledVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
    /// <summary>
    /// Falls back to the exe name beside the app's base directory when the process path is unknown.
    /// </summary>
    private static string Exe() => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GalveVik.Client.exe");

    // ---- Win32 process creation.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    private const uint CREATE_NO_WINDOW = 0x08000000, CREATE_BREAKAWAY = 0x01000000;
}
