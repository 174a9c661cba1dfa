using System.Management;
using System.Runtime.InteropServices;

namespace GalveVik.Host.Session;

/// <summary>The running GalveVik.Client instances, as the updater needs them to reopen the app.</summary>
public static class ProcessSnapshot
{
    public sealed record Client(int Pid, int Session, string Args, bool Elevated);

    /// <summary>
    /// Every GalveVik.Client process except <paramref name="selfPid"/> whose parent is not itself a
    /// GalveVik.Client (the children an instance starts are not reopened on their own).
    /// </summary>
    public static IReadOnlyList<Client> RootClients(int selfPid)
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT ProcessId, ParentProcessId, SessionId, CommandLine FROM Win32_Process WHERE Name = 'GalveVik.Client.exe'");
        var all = searcher.Get().Cast<ManagementObject>().Select(o => (
            Pid: (int)(uint)o["ProcessId"],
            Parent: (int)(uint)o["ParentProcessId"],
            Session: (int)(uint)o["SessionId"],
            CommandLine: o["CommandLine"] as string ?? "")).ToList();
        var clientPids = all.Select(p => p.Pid).ToHashSet();
        return all
            .Where(p => p.Pid != selfPid && !clientPids.Contains(p.Parent))
            .Select(p => new Client(p.Pid, p.Session, ArgsOf(p.CommandLine), IsElevated(p.Pid)))
            .ToList();
    }

    /// <summary>The command line without the program path, which comes first (quoted or not).</summary>
    private static string ArgsOf(string commandLine)
    {
        var s = commandLine.TrimStart();
        var end = s.StartsWith('"') ? s.IndexOf('"', 1) : s.IndexOf(' ');
        return end < 0 ? "" : s[(end + 1)..].Trim();
    }

    private static bool IsElevated(int pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return false;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return false;
            try { return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _) && elevated != 0; }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 0x0008;
    private const int TokenElevation = 20;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int length, out int returned);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
}
