using GalveVik.Client;

namespace GalveVik.ClientTray;

/// <summary>
/// The tray icon and its menu: the saved connections (click one to edit it), an entry to add a
/// connection, the update dialog, and Exit.
/// </summary>
sealed class TrayApp : ApplicationContext
{
    private readonly ConnectionStore _store;
    private readonly NotifyIcon _icon;

    internal ContextMenuStrip Menu { get; } = new();

    public TrayApp(ConnectionStore store)
    {
        _store = store;
        TrayMenuTheme.Apply(Menu);
        Rebuild();
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "GalveVik", ContextMenuStrip = Menu, Visible = true };
    }

    private void Rebuild()
    {
        Menu.Items.Clear();
        foreach (var profile in _store.Connections)
            Menu.Items.Add(profile.Name, null, (_, _) => Edit(profile, isNew: false));
        Menu.Items.Add(new ToolStripSeparator());
        Menu.Items.Add("Adicionar conexão…", null, (_, _) => Edit(new ConnectionProfile(), isNew: true));
        Menu.Items.Add("Atualizações…", null, (_, _) => { using var dialog = new UpdateDialog("client"); dialog.ShowDialog(); });
        Menu.Items.Add("Sair", null, (_, _) => ExitThread());
    }

    /// <summary>A new profile gets the thumbprint auto-probe; OK saves the store.</summary>
    private void Edit(ConnectionProfile profile, bool isNew)
    {
        using var form = new ConnectionEditForm(profile, autoProbeThumbprint: isNew);
        if (form.ShowDialog() != DialogResult.OK) return;
        if (isNew) _store.Connections.Add(profile);
        _store.Save();
        Rebuild();
    }

    protected override void ExitThreadCore()
    {
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
