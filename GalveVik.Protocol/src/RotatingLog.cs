namespace GalveVik.Protocol;

/// <summary>
/// Append-only text log that never throws: the folder is created on demand, and a file past
/// <see cref="MaxBytes"/> is rolled over to "&lt;path&gt;.1" (replacing the previous one) before the
/// next append.
/// </summary>
public static class RotatingLog
{
    public const long MaxBytes = 1024 * 1024;

    public static bool TryAppend(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var info = new FileInfo(path);
            if (info.Exists && info.Length >= MaxBytes) File.Move(path, path + ".1", overwrite: true);
            File.AppendAllText(path, text);
            return true;
        }
        catch { return false; }
    }
}
