/*
 * Modal dialog for machine name, sharing, startup registration, fullscreen, status bar and
 * language. The constructor copies values from HubConfig, StartupRegistration and
 * GalveVikSettings.Current into the controls. OnSave writes them back and closes with DialogResult
 * true; OnCancel closes with false. The HubConfig is changed in memory only here, while
 * GalveVikSettings is saved.
 */
using System.Windows;

namespace GalveVik.Client;

public partial class HubSettingsDialog : ModalWindow
{
    private readonly HubConfig _cfg;

    public HubSettingsDialog(HubConfig cfg)
    {
        InitializeComponent();
        _cfg = cfg;
        NameBox.Text = cfg.MachineName;
        ShareBox.IsChecked = cfg.ShareThisMachine;
        StartupBox.IsChecked = StartupRegistration.IsEnabled();
        FullscreenBox.IsChecked = GalveVikSettings.Current.OpenFullscreen;
        StatusBarBox.IsChecked = GalveVikSettings.Current.ShowStatusBar;
        // Any language other than "en" shows the pt option as selected.
        if (GalveVikSettings.Current.Language == "en") LangEn.IsChecked = true;
        else LangPt.IsChecked = true;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the existing name; otherwise the trimmed text is stored.
        if (!string.IsNullOrWhiteSpace(NameBox.Text)) _cfg.MachineName = NameBox.Text.Trim();
        _cfg.ShareThisMachine = ShareBox.IsChecked == true;
        // Startup registration is applied immediately on save, independent of the other settings.
        StartupRegistration.Set(StartupBox.IsChecked == true);
        var settings = GalveVikSettings.Current;
        settings.OpenFullscreen = FullscreenBox.IsChecked == true;
        settings.ShowStatusBar = StatusBarBox.IsChecked == true;
        settings.Language = LangEn.IsChecked == true ? "en" : "pt";
        settings.Save();
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
