namespace GalveVik.Host.Session;

/// <summary>
/// A host process serving a remote session keeps a marker file named by its process id in
/// <see cref="Dir"/> while the session lasts; markers of processes that are gone do not count.
/// </summary>
public static class ActiveSessionMarker
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "sessions");

    /// <summary>How many live processes are serving a session right now.</summary>
    public static int BusyProcessCount()
    {
        if (!Directory.Exists(Dir)) return 0;
        var busy = 0;
        foreach (var file in Directory.GetFiles(Dir))
        {
            if (!int.TryParse(Path.GetFileName(file), out var pid)) continue;
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                if (!p.HasExited) busy++;
            }
            catch (ArgumentException) { /* process gone: stale marker */ }
        }
        return busy;
    }
}
