using System.Windows;

namespace GalveVik.Client;

/// <summary>
/// GalveVik.Client.exe. <c>--sysupdate</c> and <c>--post-update &lt;code&gt;</c> run the machine-wide
/// updater (its return value is the exit code, its log goes to standard error); otherwise the
/// connection settings window opens.
/// </summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        if (e.Args.Contains("--sysupdate"))
        {
            Shutdown(SystemUpdater.RunSystemUpdate(Console.Error.WriteLine));
            return;
        }
        if (e.Args.Contains("--post-update"))
        {
            Shutdown(SystemUpdater.RunPostUpdate(e.Args, Console.Error.WriteLine));
            return;
        }
        Loc.Init();
        new SettingsWindow().ShowDialog();
        Shutdown();
    }
}
