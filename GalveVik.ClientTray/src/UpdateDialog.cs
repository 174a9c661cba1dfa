/*
 * Shows a fixed-size Windows Forms dialog that reads an update manifest from a URL and installs
 * the newer binary for one component. The constructor places the controls top to bottom using a
 * running y offset. It also fills in the stored URL and the current version. "Verificar agora"
 * runs DoCheckAsync, which saves the result in _lastCheck and turns on the install button only
 * when a newer version has a binary URL for this component. "Instalar agora" runs DoInstallAsync,
 * which reads _lastCheck, asks for confirmation, downloads with progress and shows the installer
 * exit code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using GalveVik.Protocol;

namespace GalveVik.ClientTray;

/// <summary>
/// Diálogo Windows nativo com botão "Verificar agora" / "Instalar agora".
/// Usado para forçar verificação manual de atualização.
/// </summary>
internal sealed class UpdateDialog : Form
{
    /// <summary>
    /// Any value other than "server" selects the manifest's Client binary, in both the check and
    /// the install.
    /// </summary>
    private readonly string _component; // "client" ou "server"
    private readonly Label _lblStatus;
    private readonly Label _lblCurrentVer;
    private readonly Label _lblLatestVer;
    private readonly Label _lblReleaseDate;
    private readonly TextBox _txtNotes;
    private readonly TextBox _txtUrl;
    private readonly Button _btnCheck;
    private readonly Button _btnInstall;
    private readonly Button _btnSaveUrl;
    private readonly Button _btnClose;
    private readonly ProgressBar _progress;

    /// <summary>
    /// Stays null until a check succeeds. A later failed check keeps the old result, but the
    /// install button remains disabled, so that result can't be installed.
    /// </summary>
    private UpdateChecker.CheckResult? _lastCheck;

    public UpdateDialog(string component)
    {
        _component = component;
        Text = $"GalveVik — Atualizações ({component})";
        Size = new Size(620, 540);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Font = SystemFonts.MessageBoxFont;

        // AddRow reads y when it is called, so each row's label must be added before y moves on to
        // the next row.
        int y = 14;
        AddRow("URL do manifest:");
        _txtUrl = new TextBox { Left = 160, Top = y, Width = 320 };
        _btnSaveUrl = new Button { Text = "Salvar URL", Left = 490, Top = y - 1, Width = 90, Height = 28 };
        // The check reads the text box, not the saved value, so an unsaved URL can still be
        // checked.
        _btnSaveUrl.Click += (_, _) => { UpdateChecker.SetConfiguredUrl(_txtUrl.Text.Trim()); _lblStatus.Text = "URL salva."; };
        Controls.Add(_txtUrl); Controls.Add(_btnSaveUrl);

        y += 34;
        _btnCheck = new Button { Text = "🔄 Verificar agora", Left = 160, Top = y, Width = 160, Height = 28 };
        _btnCheck.Click += async (_, _) => await DoCheckAsync();
        Controls.Add(_btnCheck);

        y += 40;
        AddRow("Versão atual:");
        _lblCurrentVer = new Label { Left = 160, Top = y + 4, Width = 420, Text = "-" };
        Controls.Add(_lblCurrentVer);

        y += 28;
        AddRow("Versão disponível:");
        _lblLatestVer = new Label { Left = 160, Top = y + 4, Width = 420, Text = "-" };
        Controls.Add(_lblLatestVer);

        y += 28;
        AddRow("Publicado:");
        _lblReleaseDate = new Label { Left = 160, Top = y + 4, Width = 420, Text = "-" };
        Controls.Add(_lblReleaseDate);

        y += 28;
        AddRow("Notas de release:");
        _txtNotes = new TextBox { Left = 160, Top = y, Width = 420, Height = 180 };
        _txtNotes.Multiline = true; _txtNotes.ReadOnly = true; _txtNotes.ScrollBars = ScrollBars.Vertical;
        Controls.Add(_txtNotes);

        // 188 is the 180-pixel notes box plus an 8-pixel gap.
        y += 188;
        _progress = new ProgressBar { Left = 160, Top = y, Width = 420, Height = 18, Visible = false };
        Controls.Add(_progress);

        y += 24;
        _lblStatus = new Label { Left = 14, Top = y, Width = 580, Text = "" };
        Controls.Add(_lblStatus);

        y += 28;
        _btnInstall = new Button { Text = "⬇ Instalar agora", Left = 160, Top = y + 4, Width = 160, Height = 28, Enabled = false, BackColor = Color.FromArgb(16, 128, 64), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        _btnInstall.Click += async (_, _) => await DoInstallAsync();
        Controls.Add(_btnInstall);

        // DialogResult.Cancel closes the dialog when clicked, and CancelButton maps the Esc key to
        // this button.
        _btnClose = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, Left = 480, Top = y + 4, Width = 100, Height = 28 };
        Controls.Add(_btnClose);

        CancelButton = _btnClose;

        _txtUrl.Text = UpdateChecker.GetConfiguredUrl() ?? "";
        _lblCurrentVer.Text = UpdateChecker.GetCurrentVersion().ToString();

        Label AddRow(string text)
        {
            var l = new Label { Text = text, Left = 14, Top = y + 4, Width = 150, AutoSize = false };
            Controls.Add(l);
            return l;
        }
    }

    private async Task DoCheckAsync()
    {
        var url = _txtUrl.Text.Trim();
        // Returns before any button is disabled, so nothing needs to be restored.
        if (string.IsNullOrWhiteSpace(url))
        {
            _lblStatus.Text = "Digite a URL do manifest primeiro.";
            return;
        }
        _btnCheck.Enabled = false;
        // Disabled during the check so an install can't start from an earlier result while a new
        // one is loading.
        _btnInstall.Enabled = false;
        _lblStatus.Text = "Verificando...";
        try
        {
            var current = UpdateChecker.GetCurrentVersion();
            // After 15 seconds the token cancels the check, and the cancellation exception is
            // shown by the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // ConfigureAwait(true) resumes on the UI thread, which the control updates that follow
            // require.
            var result = await UpdateChecker.CheckAsync(url, current, cts.Token).ConfigureAwait(true);
            _lastCheck = result;
            _lblLatestVer.Text = result.Manifest.LatestVersion + (result.IsNewer ? "  ← NOVA" : "");
            _lblReleaseDate.Text = result.Manifest.ReleaseDate;
            _txtNotes.Text = result.Manifest.ReleaseNotes;
            var binary = _component == "server" ? result.Manifest.Server : result.Manifest.Client;
            // A newer version whose manifest has no entry, or an empty URL, for this component
            // falls through to the last branch.
            if (result.IsNewer && binary != null && !string.IsNullOrEmpty(binary.Url))
            {
                _btnInstall.Enabled = true;
                _lblStatus.Text = $"Atualização disponível: {result.LatestVersion} (atual: {current})";
            }
            else if (!result.IsNewer)
            {
                _lblStatus.Text = "Você já está na versão mais recente.";
            }
            else
            {
                _lblStatus.Text = $"Nova versão {result.LatestVersion} existe, mas o manifest não tem binário '{_component}'.";
            }
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Erro: " + ex.Message;
        }
        finally
        {
            // Only the check button is re-enabled here. The install button stays as the success
            // branch left it.
            _btnCheck.Enabled = true;
        }
    }

    private async Task DoInstallAsync()
    {
        // Guards against a click before any successful check.
        if (_lastCheck == null) return;
        var binary = _component == "server" ? _lastCheck.Manifest.Server : _lastCheck.Manifest.Client;
        if (binary == null) return;

        var confirm = MessageBox.Show(this,
            $"Baixar e instalar versão {_lastCheck.LatestVersion}?\n\n" +
            "O serviço será parado e reiniciado durante o processo. Sessões ativas serão interrompidas.",
            "Confirmar instalação",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes) return;

        _btnCheck.Enabled = false;
        _btnInstall.Enabled = false;
        // Close is disabled so the dialog can't be closed while the download and install run.
        _btnClose.Enabled = false;
        _progress.Visible = true;
        _progress.Style = ProgressBarStyle.Continuous;
        // A size of 0 gives Maximum 1. The handler below then never sets Value, so the bar stays
        // empty.
        _progress.Maximum = (int)Math.Max(1, binary.SizeBytes);
        _lblStatus.Text = "Baixando...";

        try
        {
            // Progress<T> created on the UI thread posts callbacks back to it. For example, b =
            // 2048000 with SizeBytes = 4096000 shows "Baixando... 2000 KB / 4000 KB". Math.Min
            // keeps Value from going past Maximum.
            var progressHandler = new Progress<long>(b =>
            {
                if (binary.SizeBytes > 0)
                    _progress.Value = (int)Math.Min(b, binary.SizeBytes);
                _lblStatus.Text = $"Baixando... {b / 1024} KB" +
                    (binary.SizeBytes > 0 ? $" / {binary.SizeBytes / 1024} KB" : "");
            });
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var exit = await UpdateChecker.DownloadAndApplyAsync(binary, progressHandler, cts.Token);
            // Exit code 0 counts as success. On both outcomes, check and install stay disabled and
            // only Close comes back.
            _lblStatus.Text = exit == 0 ? $"Instalação concluída (exit={exit}). Recomenda-se fechar este diálogo." : $"Instalador retornou exit={exit}. Verifique os logs.";
            _btnClose.Enabled = true;
        }
        catch (Exception ex)
        {
            // After a failure a new check is possible, but install stays off until that check
            // succeeds.
            _lblStatus.Text = "Falha: " + ex.Message;
            _btnCheck.Enabled = true;
            _btnClose.Enabled = true;
        }
        finally
        {
            // Hidden whether the install succeeded or threw.
            _progress.Visible = false;
        }
    }
}
