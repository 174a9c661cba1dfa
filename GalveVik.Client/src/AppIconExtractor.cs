/*
 * Produces PNG bytes of the icon embedded in an executable, or null when none can be read.
 * ExtractPng first asks the native icon extractor for a 256px and then a 48px rendition through
 * TryExtractAt. It falls back to the framework's associated icon only when both fail. Every path
 * ends in IconToPng, so callers always get PNG, never ICO.
 */
using System.Drawing;

namespace GalveVik.Client;

/// <summary>
/// Extrai o ícone de um executável como PNG (os slots do portal exibem o ícone de
/// cada aplicativo ao lado do nome; quem publica por este cliente é quem extrai). Duas armadilhas:
/// a imagem TEM de ser PNG (o portal + view do complemento PHP decodificam em Base64 e detectam
/// PNG/JPEG/GIF sem MIME de volta — um .ico num <img> server-side não aparece), e
/// ExtractAssociatedIcon devolve sempre o MENOR tamanho (~32px), que fica embaçado numa coluna de
/// ~20px — por isso tenta os tamanhos grandes embutidos primeiro.
/// </summary>
public static class AppIconExtractor
{
    /// <summary>
    /// Returns how many icons were extracted and fills phicon with native handles, which the caller
    /// owns and must release with DestroyIcon.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int PrivateExtractIcons(string lpszFile, int nIconIndex, int cxIcon, int cyIcon,
        [System.Runtime.InteropServices.Out] IntPtr[] phicon, [System.Runtime.InteropServices.Out] int[] piconid,
        int nIcons, int flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>PNG do ícone do binário, ou null se não há ícone.</summary>
    public static byte[]? ExtractPng(string exePath)
    {
        // A missing or blank path gives null rather than an exception, so callers can pass
        // unchecked paths.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return null;
        }
        // Tenta os tamanhos grandes (256, 48) primeiro; ExtractAssociatedIcon (32px) é último recurso.
        foreach (var size in new[] { 256, 48 })
        {
            // The first size that yields an icon wins, so a 256px rendition is never downscaled
            // from a smaller one.
            var png = TryExtractAt(exePath, size);
            if (png != null)
            {
                return png;
            }
        }
        try
        {
            // Last resort, reached when neither native size was extracted; any exception here
            // still ends in null.
            using var ico = Icon.ExtractAssociatedIcon(exePath);
            if (ico != null)
            {
                return IconToPng(ico);
            }
        }
        catch
        {
            // sem ícone associado
        }
        return null;
    }

    private static byte[]? TryExtractAt(string exePath, int size)
    {
        var phicon = new IntPtr[1];
        var piconid = new int[1];
        try
        {
            // Asks for exactly one icon, the first icon resource (index 0), rendered at size×size.
            // A result of 0 or less, or a zero handle, means no icon at that size.
            var n = PrivateExtractIcons(exePath, 0, size, size, phicon, piconid, 1, 0);
            if (n <= 0 || phicon[0] == IntPtr.Zero)
            {
                return null;
            }
            // Icon.FromHandle does not take ownership of the native handle, so disposing ico does
            // not release it; the finally block does that.
            using var ico = Icon.FromHandle(phicon[0]);
            return IconToPng(ico);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The finally block runs after IconToPng has already copied the pixels, so destroying
            // the handle cannot invalidate the returned bytes; it also runs on the failure paths.
            if (phicon[0] != IntPtr.Zero)
            {
                DestroyIcon(phicon[0]);
            }
        }
    }

    private static byte[] IconToPng(Icon ico)
    {
        // ToBitmap copies the icon into a managed bitmap with its alpha channel, and saving that
        // bitmap as PNG keeps the transparency.
        using var bmp = ico.ToBitmap();
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }
}
