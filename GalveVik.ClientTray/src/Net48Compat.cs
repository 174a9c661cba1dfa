#if NETFRAMEWORK
// The net48 forms of the few .NET-only members the tray's files call (on .NET the framework has them).
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Net48Forms
    {
        extension(Application)
        {
            /// <summary>System-aware DPI for the process (SetProcessDPIAware); false where user32 lacks it.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                try { return mode == HighDpiMode.SystemAware && SetProcessDPIAware(); }
                catch (TypeLoadException) { return false; }
            }
        }

        extension(TextBox box)
        {
            /// <summary>The cue banner (EM_SETCUEBANNER); not shown where user32 lacks it.</summary>
            public string PlaceholderText
            {
                set
                {
                    try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
                    catch (TypeLoadException) { }
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}

namespace System.Net.Security
{
    internal sealed class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; } = "";
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    internal static class Net48SslStream
    {
        public static void AuthenticateAsClient(this SslStream ssl, SslClientAuthenticationOptions options) =>
            ssl.AuthenticateAsClient(options.TargetHost, null, options.EnabledSslProtocols, checkCertificateRevocation: false);
    }
}
#endif
