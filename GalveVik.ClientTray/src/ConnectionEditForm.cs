/*
 * Shows a modal dialog whose fields mirror a ConnectionProfile. The constructor fills the fields
 * from the profile, and CommitFromUI copies them back, trimmed and normalized, when OK is clicked
 * or Enter is pressed. The Detectar button, and optionally leaving the host box while the
 * thumbprint is blank, runs ProbeThumbprintAsync. That method opens a TLS connection on a pool
 * thread and puts the SHA-256 of the server certificate into the thumbprint box. A failed probe is
 * reported in a message box and changes no field.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using GalveVik.Client;

namespace GalveVik.ClientTray;

/// <summary>
/// Edits a ConnectionProfile in place; the profile changes only when OK is clicked, so Cancel leaves it
/// as it was.
/// </summary>
sealed class ConnectionEditForm : Form
{
    /// <summary>
    /// This is the caller's own instance, and CommitFromUI writes into it directly, so the caller
    /// sees the edits through its own reference.
    /// </summary>
    private readonly ConnectionProfile _profile;
    private readonly TextBox _txtName;
    private readonly TextBox _txtHost;
    private readonly TextBox _txtPort;
    private readonly TextBox _txtTunnel;
    private readonly TextBox _txtThumbprint;
    private readonly CheckBox _chkNoTls;
    private readonly CheckBox _chkFullscreen;
    private readonly Button _btnProbe;
    private readonly Button _btnOk;
    private readonly Button _btnCancel;

    public ConnectionEditForm(ConnectionProfile profile, bool autoProbeThumbprint)
    {
        _profile = profile;
        Text = "Conexão";
        Size = new Size(560, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;

        // y is the top of the next row: AddTextBox moves it down by 30 and AddLabel only reads it,
        // so each label sits on its text box's row.
        int y = 14;
        AddLabel("Nome:", ref y);
        _txtName = AddTextBox(ref y);

        AddLabel("Servidor (host):", ref y);
        _txtHost = AddTextBox(ref y);

        AddLabel("Porta:", ref y);
        _txtPort = AddTextBox(ref y);
        _txtPort.Width = 80;

        AddLabel("tunnelId:", ref y);
        _txtTunnel = AddTextBox(ref y);
        _txtTunnel.PlaceholderText = "Cole do final summary do server-setup (ex: exemplo-3f8a9c2e...)";

        AddLabel("Thumbprint TLS:", ref y);
        _txtThumbprint = AddTextBox(ref y);
        _txtThumbprint.PlaceholderText = "Auto-detectado pelo botão à direita, ou cole do server-setup";
        // Narrowed so that it ends at 410, just left of the probe button at 420.
        _txtThumbprint.Width = 250;

        // y has already moved past the thumbprint row, so y - 30 places the button on that row.
        _btnProbe = new Button { Text = "Detectar", Left = 420, Top = y - 30, Width = 100, Height = 26 };
        _btnProbe.Click += async (_, _) => await ProbeThumbprintAsync();
        Controls.Add(_btnProbe);

        _chkNoTls = new CheckBox { Text = "Sem TLS (DEV/teste)", Left = 160, Top = y, Width = 200 };
        Controls.Add(_chkNoTls);
        y += 30;

        _chkFullscreen = new CheckBox { Text = "Iniciar em fullscreen", Left = 160, Top = y, Width = 200 };
        Controls.Add(_chkFullscreen);
        y += 30;

        _btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 360, Top = y + 8, Width = 80, Height = 32 };
        _btnCancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 450, Top = y + 8, Width = 80, Height = 32 };
        // AcceptButton sends Enter through this same Click handler, while Cancel and the close box
        // never reach it.
        _btnOk.Click += (_, _) => CommitFromUI();
        Controls.Add(_btnOk);
        Controls.Add(_btnCancel);
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        // Preenche campos com valores do perfil
        _txtName.Text = profile.Name;
        _txtHost.Text = profile.GatewayHost;
        _txtPort.Text = profile.GatewayPort.ToString();
        _txtTunnel.Text = profile.TunnelId;
        _txtThumbprint.Text = profile.ThumbprintPin;
        _chkNoTls.Checked = profile.NoTls;
        _chkFullscreen.Checked = profile.Fullscreen;

        // Auto-probe quando o usuario sai de campo host (se vazio)
        if (autoProbeThumbprint)
        {
            _txtHost.Leave += async (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(_txtThumbprint.Text) && !string.IsNullOrWhiteSpace(_txtHost.Text))
                    await ProbeThumbprintAsync();
            };
        }
    }

    private void CommitFromUI()
    {
        _profile.Name = _txtName.Text.Trim();
        _profile.GatewayHost = _txtHost.Text.Trim();
        // Empty, non-numeric, zero or negative input falls back to 9000, so "abc" and "-1" both
        // become 9000 and "3389" stays 3389.
        _profile.GatewayPort = int.TryParse(_txtPort.Text, out var p) && p > 0 ? p : 9000;
        _profile.TunnelId = _txtTunnel.Text.Trim();
        // Pasted hex with colons or spaces is accepted: "ab:cd 12" becomes "ABCD12", the same form
        // ProbeGateway produces.
        _profile.ThumbprintPin = _txtThumbprint.Text.Trim().Replace(":", "").Replace(" ", "").ToUpperInvariant();
        _profile.NoTls = _chkNoTls.Checked;
        _profile.Fullscreen = _chkFullscreen.Checked;
    }

    private async Task ProbeThumbprintAsync()
    {
        if (!int.TryParse(_txtPort.Text, out var port)) port = 9000;
        var host = _txtHost.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            MessageBox.Show(this, "Preencha o host primeiro.", "Detectar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The button is disabled while the probe runs so it cannot start a second one, and finally
        // restores it after success or failure.
        _btnProbe.Enabled = false;
        _btnProbe.Text = "...";

        try
        {
            // The blocking connect and handshake run on a pool thread, and the await resumes on
            // the UI thread, where setting the text box is allowed.
            var thumbprint = await Task.Run(() => ProbeGateway(host, port));
            _txtThumbprint.Text = thumbprint;
        }
        catch (Exception ex)
        {
            // A refused connection also lands here, wrapped in an AggregateException from the
            // connect Wait.
            MessageBox.Show(this, $"Probe falhou: {ex.Message}\n\nCole o thumbprint manualmente do final summary do server-setup.",
                "Erro probe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _btnProbe.Enabled = true;
            _btnProbe.Text = "Detectar";
        }
    }

    private static string ProbeGateway(string host, int port)
    {
        using var tcp = new TcpClient();
        // Bounds the connect to 5 seconds, and each read and write of the handshake that follows too.
        if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(5)))
            throw new TimeoutException($"connect timeout to {host}:{port}");
        tcp.ReceiveTimeout = tcp.SendTimeout = 5000;
        string? captured = null;
        // The callback runs inside AuthenticateAsClient and fills captured. Because
        // leaveInnerStreamOpen is false, disposing ssl also closes the TCP stream.
        using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
            (sender, cert, chain, errors) =>
            {
                if (cert is not null)
                {
                    // The pin is the SHA-256 of the certificate as uppercase hex without
                    // separators, the same form CommitFromUI stores. Hashed from the raw bytes,
                    // since Mono's GetCertHashString(SHA256) is not supported.
                    captured = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.GetRawCertData()));
                }
                return true;  // probe — não validar
            });
        // The typed host is sent as SNI, and only TLS 1.2 and 1.3 are offered, so a server limited
        // to older versions makes this throw.
        ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        });
        // A null here means the server presented no certificate, which is reported as a probe
        // failure.
        return captured ?? throw new InvalidOperationException("no cert captured");
    }

    private Label AddLabel(string text, ref int y)
    {
        var lbl = new Label { Text = text, Left = 14, Top = y + 4, Width = 140, AutoSize = false };
        Controls.Add(lbl);
        return lbl;
    }

    private TextBox AddTextBox(ref int y)
    {
        // Each text box starts at x 160 with a width of 360, and callers narrow the port and
        // thumbprint boxes afterwards.
        var tb = new TextBox { Left = 160, Top = y, Width = 360 };
        Controls.Add(tb);
        y += 30;
        return tb;
    }
}
