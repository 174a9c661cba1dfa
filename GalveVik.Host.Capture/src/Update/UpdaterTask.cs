using System.Security.Principal;

namespace GalveVik.Host.Update;

/// <summary>The machine-wide updater runs as a scheduled task under the SYSTEM account.</summary>
public static class UpdaterTask
{
    /// <summary>True when this process runs as LocalSystem; false where that can't be told (not Windows).</summary>
    public static bool IsSystem()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return id.IsSystem;
        }
        catch (PlatformNotSupportedException) { return false; }
    }
}
