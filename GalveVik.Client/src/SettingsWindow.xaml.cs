/*
 * Edits and stores two sets of settings: connection settings in a JSON file under the local
 * application data folder, and quality preferences through ClientPreferencesStore. The constructor
 * fills the form from the saved connection file first and then from the stored preferences. The
 * preset combo and the individual quality controls are kept in step through _suppressCustom. While
 * code writes into the controls, their change handlers do nothing, and a real user edit switches
 * the preset to "Personalizado". Saving checks the fields, writes the connection file, saves the
 * preferences, starts a new copy of the executable and shuts this one down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace GalveVik.Client;

public partial class SettingsWindow : ModalWindow
{
    /// <summary>
    /// True while code, not the user, is changing control values, so OnPresetChanged and
    /// MarkCustomIfUserEdit return early and programmatic updates neither reapply a preset nor
    /// reset it to custom.
    /// </summary>
    private bool _suppressCustom;

    /// <summary>
    /// OnSave always writes here, and LoadCurrent checks this path before the copy beside the
    /// executable.
    /// </summary>
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalveVik", "connection.json");

    public SettingsWindow()
    {
        InitializeComponent();
        LoadCurrent();
        LoadPreferences();
    }

    // ---------- Preferences (perfil de qualidade) ----------

    private void LoadPreferences()
    {
        // Set before any control is touched so the change events raised by ApplyPrefsToUi and
        // SelectPresetByName are ignored; the finally clears it even if Load throws.
        _suppressCustom = true;
        try
        {
            var prefs = ClientPreferencesStore.Load();
            ApplyPrefsToUi(prefs);
            // With the flag set, selecting the saved profile only restores the combo and does not
            // overwrite the loaded values with that preset's defaults.
            SelectPresetByName(prefs.ProfileName ?? "Personalizado");
        }
        finally { _suppressCustom = false; }
    }

    private void ApplyPrefsToUi(GalveVik.Protocol.ClientPreferences p)
    {
        WidthBox.Text   = p.PreferredWidth.ToString();
        HeightBox.Text  = p.PreferredHeight.ToString();
        FpsBox.Text     = p.PreferredFps.ToString();
        BitrateBox.Text = p.PreferredBitrateKbps.ToString();

        // A null or empty codec shows as h264; if no item's text matches, the previous selection
        // stays.
        var codec = string.IsNullOrEmpty(p.PreferredCodec) ? "h264" : p.PreferredCodec;
        for (int i = 0; i < CodecBox.Items.Count; i++)
        {
            if (CodecBox.Items[i] is ComboBoxItem it &&
                it.Content as string == codec)
            { CodecBox.SelectedIndex = i; break; }
        }

        HideCursorBox.IsChecked = p.HideCursor;
        HideWallpaperBox.IsChecked = p.HideWallpaper;
        AdaptiveBox.IsChecked = p.AdaptiveQuality;
        StatsOverlayBox.IsChecked = p.ShowStatsOverlay;

        // Clamped to 0..4 and applied only if the combo has that many items, e.g. a stored 7
        // becomes 4 and is skipped when fewer than five monitors are listed.
        int monIdx = Math.Max(0, Math.Min(4, p.PreferredMonitorIndex));
        if (MonitorBox.Items.Count > monIdx)
            MonitorBox.SelectedIndex = monIdx;
    }

    /// <summary>
    /// Matches item text exactly; an unknown name falls back to "Personalizado", and if that item
    /// is absent too, the selection is left unchanged.
    /// </summary>
    private void SelectPresetByName(string name)
    {
        for (int i = 0; i < PresetBox.Items.Count; i++)
        {
            if (PresetBox.Items[i] is ComboBoxItem it && (it.Content as string) == name)
            {
                PresetBox.SelectedIndex = i;
                return;
            }
        }
        // fallback: Personalizado (último)
        for (int i = 0; i < PresetBox.Items.Count; i++)
            if (PresetBox.Items[i] is ComboBoxItem it && (it.Content as string) == "Personalizado")
            { PresetBox.SelectedIndex = i; return; }
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCustom) return;
        var name = (PresetBox.SelectedItem as ComboBoxItem)?.Content as string;
        if (name == null) return;
        // A name with no matching preset leaves the controls as they are.
        var p = GalveVik.Protocol.PreferencePresets.ByName(name);
        if (p == null) return;
        _suppressCustom = true;
        // The flag keeps the values written by the preset from immediately switching the combo
        // back to "Personalizado".
        try { ApplyPrefsToUi(p); } finally { _suppressCustom = false; }
    }

    private void OnCustomEdit(object sender, TextChangedEventArgs e)
        => MarkCustomIfUserEdit();
    private void OnCustomComboEdit(object sender, SelectionChangedEventArgs e)
        => MarkCustomIfUserEdit();
    private void OnCustomCheckEdit(object sender, RoutedEventArgs e)
        => MarkCustomIfUserEdit();
    /// <summary>
    /// Any hand edit to a quality control ends on the custom preset, so the saved ProfileName never
    /// names a preset whose values were changed.
    /// </summary>
    private void MarkCustomIfUserEdit()
    {
        if (_suppressCustom) return;
        SelectPresetByName("Personalizado");
    }

    private GalveVik.Protocol.ClientPreferences BuildPrefsFromUi()
    {
        var presetName = (PresetBox.SelectedItem as ComboBoxItem)?.Content as string ?? "Personalizado";
        int monIdx = 0;
        // The saved index comes from the item's Tag, not its position; a missing or non-numeric
        // Tag gives 0.
        if (MonitorBox.SelectedItem is ComboBoxItem mon && mon.Tag is string s)
            int.TryParse(s, out monIdx);

        return new GalveVik.Protocol.ClientPreferences
        {
            ProfileName            = presetName,
            PreferredWidth         = ParseUInt(WidthBox.Text),
            PreferredHeight        = ParseUInt(HeightBox.Text),
            PreferredFps           = ParseUInt(FpsBox.Text),
            PreferredBitrateKbps   = ParseUInt(BitrateBox.Text),
            PreferredCodec         = (CodecBox.SelectedItem as ComboBoxItem)?.Content as string ?? "h264",
            HideCursor             = HideCursorBox.IsChecked    == true,
            HideWallpaper          = HideWallpaperBox.IsChecked == true,
            AdaptiveQuality        = AdaptiveBox.IsChecked      == true,
            ShowStatsOverlay       = StatsOverlayBox.IsChecked  == true,
            PreferredMonitorIndex  = monIdx,
        };
    }

    /// <summary>
    /// Empty, negative, non-numeric or too-large text gives 0, e.g. "-30" or "abc" both become 0.
    /// </summary>
    internal static uint ParseUInt(string s) => uint.TryParse(s, out var v) ? v : 0u;

    private void LoadCurrent()
    {
        // Tried in order; the first file that parses wins.
        var candidates = new[]
        {
            ConfigPath,
            Path.Combine(AppContext.BaseDirectory, "connection.json"),
        };
        var loaded = false;
        foreach (var path in candidates)
        {
            if (!File.Exists(path)) continue;
            try
            {
                var form = JsonSerializer.Deserialize<ConnectionForm>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A file holding JSON null is skipped and the next candidate is tried.
                if (form is null) continue;
                HostBox.Text = form.GatewayHost ?? "";
                // A stored port of 0 or below shows as 9000.
                PortBox.Text = (form.GatewayPort > 0 ? form.GatewayPort : 9000).ToString();
                TunnelBox.Text = form.TunnelId ?? "";
                ThumbBox.Text = form.ThumbprintPin ?? "";
                // An empty pin means the file was saved with "trust any certificate".
                TrustAnyBox.IsChecked = string.IsNullOrWhiteSpace(form.ThumbprintPin);
                FullscreenBox.IsChecked = form.Fullscreen;
                UserBox.Text = form.User ?? "";
                // A senha vem cifrada para o usuário (DPAPI, ver OnSave); um arquivo antigo ainda a traz em claro.
                if (!string.IsNullOrEmpty(form.Password))
                {
                    // Stored as base64 of DPAPI bytes; if decoding or unprotecting fails, the
                    // stored text itself is used as the password.
                    try { PasswordBox.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(form.Password), null, DataProtectionScope.CurrentUser)); }
                    catch { PasswordBox.Password = form.Password; }
                }
                loaded = true;
                break;
            }
            catch { }
        }
        // With no file loaded, the other fields stay blank and only the port gets its default.
        if (!loaded) PortBox.Text = "9000";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text?.Trim() ?? "";
        var port = PortBox.Text?.Trim() ?? "";
        var tunnel = TunnelBox.Text?.Trim() ?? "";
        // Normalised so both separator styles match, e.g. "ab:cd:ef" becomes "ABCDEF".
        var thumb = ThumbBox.Text?.Trim().Replace(":", "").ToUpperInvariant() ?? "";

        if (string.IsNullOrWhiteSpace(host)) { ShowError("Informe o servidor (IP ou hostname)."); return; }
        if (!int.TryParse(port, out var portN) || portN < 1 || portN > 65535) { ShowError("Porta inválida."); return; }
        if (string.IsNullOrWhiteSpace(tunnel)) { ShowError("Informe o identificador do túnel."); return; }

        var trustAny = TrustAnyBox.IsChecked == true;
        // A pin is required unless every certificate is trusted.
        if (!trustAny && string.IsNullOrWhiteSpace(thumb))
        { ShowError("Cole o thumbprint do certificado TLS, ou marque 'Confiar em qualquer certificado'."); return; }

        var form = new ConnectionForm
        {
            GatewayHost = host,
            GatewayPort = portN,
            TunnelId = tunnel,
            ThumbprintPin = trustAny ? null : thumb,
            Fullscreen = FullscreenBox.IsChecked == true,
            NoTls = false,
            User = string.IsNullOrWhiteSpace(UserBox.Text) ? null : UserBox.Text.Trim(),
            Password = string.IsNullOrEmpty(PasswordBox.Password) ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(PasswordBox.Password), null, DataProtectionScope.CurrentUser)),
        };

        try
        {
            // Creates the GalveVik folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            var json = JsonSerializer.Serialize(form, new JsonSerializerOptions
            { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
            File.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex) { ShowError("Falha salvando: " + ex.Message); return; }

        // Salvar preferências de qualidade (best-effort)
        try { ClientPreferencesStore.Save(BuildPrefsFromUi()); } catch { }

        // Relança o próprio exe e encerra o app
        try
        {
            // A new instance is started with the saved settings; if the path is unknown, the app
            // still shuts down without restarting.
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
        }
        catch { }

        DialogResult = true;
        Close();
        // Ends this instance once the window is closed.
        Application.Current.Shutdown();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Nothing is written on cancel.
        DialogResult = false;
        Close();
    }

    private void ShowError(string msg)
        => MessageBox.Show(this, msg, "Configuração", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Property names are the JSON keys, matched case-insensitively on load; Password holds base64
    /// DPAPI output.
    /// </summary>
    private sealed class ConnectionForm
    {
        public string? GatewayHost { get; set; }
        /// <summary>
        /// Used when the key is missing from the file.
        /// </summary>
        public int GatewayPort { get; set; } = 9000;
        public string? TunnelId { get; set; }
        public string? ThumbprintPin { get; set; }
        public bool Fullscreen { get; set; }
        public bool NoTls { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
    }
}
