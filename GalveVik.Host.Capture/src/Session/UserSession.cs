using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace GalveVik.Host.Session;

/// <summary>Starts a program on the desktop of a user's session, from a SYSTEM process.</summary>
public static class UserSession
{
    /// <summary>
    /// Runs <paramref name="exe"/> with the session user's token (its linked full-rights token when
    /// <paramref name="elevated"/>) on winsta0\default. Returns the new process id; throws
    /// Win32Exception when the session has no user or the start fails.
    /// </summary>
    public static int SpawnInSession(uint session, string exe, string args, bool elevated, Action<string> log)
    {
        if (!WTSQueryUserToken(session, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error(), $"WTSQueryUserToken({session})");
        var env = IntPtr.Zero;
        try
        {
            if (elevated)
            {
                if (GetTokenInformation(token, TokenLinkedToken, out var linked, IntPtr.Size, out _)) { CloseHandle(token); token = linked; }
                else log($"sessão {session}: sem token elevado (erro {Marshal.GetLastWin32Error()}), abre sem elevação");
            }
            if (!CreateEnvironmentBlock(out env, token, false)) env = IntPtr.Zero;
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var cmd = new StringBuilder("\"" + exe + "\" " + args);
            if (!CreateProcessAsUser(token, null, cmd, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, env,
                    Path.GetDirectoryName(exe), ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            CloseHandle(token);
        }
    }

    private const int TokenLinkedToken = 19;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int cls, out IntPtr info, int length, out int returned);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
}
