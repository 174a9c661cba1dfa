/*
 * Hides a window from screen capture through the window display affinity. TryExclude works on an
 * existing handle and only reports success. Apply hooks a WPF window so the affinity is set once
 * its handle exists, falling back to monitor-only affinity when exclusion is refused.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalveVik.Client;

/// <summary>
/// Exclui uma janela da captura de tela (WDA_EXCLUDEFROMCAPTURE, Windows 10 2004+). Onde não há
/// suporte (ou a chamada falha), Apply recorre a WDA_MONITOR — a janela aparece preta na captura;
/// TryExclude apenas devolve false.
/// </summary>
internal static class CaptureExclusion
{
    private const uint WDA_MONITOR = 0x00000001;          // fallback: a janela aparece preta na captura
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    /// <summary>
    /// Build 19041 is the first build that accepts the exclude-from-capture affinity.
    /// </summary>
    public static bool ExcludeSupported => Environment.OSVersion.Version.Build >= 19041; // Win10 2004

    public static bool TryExclude(IntPtr hwnd)
    {
        // No fallback here: a zero handle or an older build simply returns false, and the window
        // affinity is left unchanged.
        if (hwnd == IntPtr.Zero || !ExcludeSupported)
        {
            return false;
        }
        try
        {
            return SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
        }
        catch
        {
            return false;
        }
    }

    public static void Apply(Window w)
    {
        // The HWND exists only after SourceInitialized, so Apply must be called before the window
        // is shown or the handler never runs.
        w.SourceInitialized += (_, _) =>
        {
            try
            {
                var h = new WindowInteropHelper(w).Handle;
                if (h == IntPtr.Zero)
                {
                    return;
                }
                // Apply does not check ExcludeSupported; it relies on the call failing on older
                // systems to trigger the fallback.
                if (!SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE))
                {
                    SetWindowDisplayAffinity(h, WDA_MONITOR); // pré-2004: ao menos aparece preta
                }
            }
            catch { }
        };
    }
}
