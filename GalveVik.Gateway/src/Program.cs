using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using GalveVik.Protocol;

namespace GalveVik.Gateway;

public static class Program
{
    public const int IdBytes = 64;

    // Primary log path; falls back to C:\Windows\Temp if ProgramData is unwritable.
    private static readonly string PrimaryDiagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "gateway-startup.log");
    private const string FallbackDiagPath = @"C:\Windows\Temp\galvevik-gateway-startup.log";

    private static void Diag(string msg)
    {
        // Short-circuit when operator has disabled diag in
        // C:\ProgramData\GalveVik\logging.json (default = enabled).
        if (!LogConfig.Enabled) return;
        // Round-trip "O" local timestamp plus pid, so lines from successive service starts can be
        // told apart in one file.
        var line = $"[{DateTime.Now:O}] [pid={Environment.ProcessId}] {msg}{Environment.NewLine}";
        // Primary path first; fallback path only if that write fails.
        if (RotatingLog.TryAppend(PrimaryDiagPath, line)) return;
        // The fallback result is ignored. If both writes fail the line is dropped.
        RotatingLog.TryAppend(FallbackDiagPath, line);
    }

    // Independent диагностика до того как WinSW/host пишут что-то полезное.
    // Использует raw File.AppendAllText чтобы НЕ зависеть от ILogger (которого
    // ещё нет на самом раннем этапе).
    private static bool TryWriteDiag(string path, string line)
    {
        try
        {
            // Any failure, including an unwritable directory, returns false so the caller can try
            // the fallback path.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, line);
            return true;
        }
        catch { return false; }
    }

    public static async Task<int> Main(string[] args)
    {
        // Catch-all for pre-host failures so a config / DI
        // exception doesn't disappear without a trace (the host's own
        // exception logger isn't wired up yet at that point). Writes
        // to the same diag files as Diag().
        try
        {
            return await MainImpl(args);
        }
        catch (Exception ex)
        {
            // Written through TryWriteDiag, not Diag, so the fatal line is recorded even when
            // logging.json disables diag.
            var fatalLine = $"[{DateTime.Now:O}] [pid={Environment.ProcessId}] FATAL UNHANDLED: {ex.GetType().FullName}: {ex.Message}\n{ex}\n";
            if (!TryWriteDiag(PrimaryDiagPath, fatalLine))
                TryWriteDiag(FallbackDiagPath, fatalLine);
            // Exit codes: 0 clean stop, 1 crash inside RunAsync, 2 startup failure, 99 anything
            // escaping MainImpl, such as the first Diag call, which sits outside its try.
            return 99;
        }
    }

    private static async Task<int> MainImpl(string[] args)
    {
        // SERVICE DIAG: independent startup log. Пишется ДО любой возможной
        // ошибки WinSW/host/WindowsService hostinit — гарантирует что мы
        // всегда сможем понять почему сервис умирает на старте.
        Diag($"=== Main entered === args=[{string.Join(' ', args)}] user={Environment.UserName} cwd={Environment.CurrentDirectory}");

        try
        {
            Diag("creating ApplicationBuilder");
            var builder = Host.CreateApplicationBuilder(args);

            Diag("parsing GatewayOptions");
            // A non-numeric or out-of-range --port makes int.Parse throw here, ending in exit code
            // 2.
            var opts = new GatewayOptions(args);
            Diag($"  port={opts.Port} pfx={opts.TlsPfxPath}");
            builder.Services.AddSingleton(opts);

            Diag("AddWindowsService");
            builder.Services.AddWindowsService(o => { o.ServiceName = "GalveVikGateway"; });
            Diag("ClearProviders + AddConsole + AddDebug");
            // ClearProviders removes every logger provider registered up to this point, so only
            // Console and Debug remain.
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.AddDebug();

            Diag("registering GatewayWorker as HostedService");
            builder.Services.AddHostedService<GatewayWorker>();

            Diag("building host...");
            var host = builder.Build();

            Diag("host built; calling RunAsync");
            // RunAsync exceptions must reach the diag file below.
            try
            {
                // Returns when the host stops, for example on a service stop request.
                await host.RunAsync();
                Diag("RunAsync returned cleanly; exit 0");
                return 0;
            }
            catch (Exception ex)
            {
                Diag($"CRASH inside RunAsync: {ex.GetType().FullName}: {ex.Message}\n{ex}");
                Console.Error.WriteLine($"[gateway] crashed: {ex.GetType().Name}: {ex.Message}");
                return 1;
            }
        }
        catch (Exception ex)
        {
            Diag($"CRASH during startup: {ex.GetType().FullName}: {ex.Message}\n{ex}");
            Console.Error.WriteLine($"[gateway] startup crash: {ex.GetType().Name}: {ex.Message}");
            return 2;
        }
    }
}

public sealed class GatewayOptions
{
    public int Port { get; }
    public string TlsPfxPath { get; }
    public string TlsPfxPassword { get; }

    public GatewayOptions(string[] args)
    {
        Port = ArgInt(args, "--port", 9000);
        // CommonApplicationData is typically C:\ProgramData, giving
        // C:\ProgramData\GalveVik\gateway.pfx.
        TlsPfxPath = ArgStr(args, "--tls-pfx", null)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "gateway.pfx");
        TlsPfxPassword = ArgStr(args, "--tls-pfx-pwd", null) ?? "<tls-pfx-password>";
    }

    private static string ArgStr(string[] args, string key, string? def)
    {
        var i = Array.IndexOf(args, key);
        // Exact, case-sensitive match on the first occurrence only. "--port=9000" is not
        // recognised. A key given as the last argument falls back to the default.
        return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : def!;
    }
    private static int ArgInt(string[] args, string key, int def)
    {
        var s = ArgStr(args, key, null);
        // Parses with the current culture. Malformed input throws FormatException or
        // OverflowException instead of using the default.
        return s != null ? int.Parse(s) : def;
    }
}
