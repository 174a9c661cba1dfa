/*
 * Checks the connected portal for a newer client version and downloads the installer. CheckAsync
 * reads /api/version and returns an UpdateInfo only when the advertised version is greater than
 * this assembly's. StartUpdateAsync admits one download at a time through an interlocked flag. It
 * creates a fresh timestamped folder, launches UpdateRunner with the installer path, the current
 * executable, and a status file, then streams the download. Progress goes into status.txt as
 * pipe-separated lines of the form STAGE|percent|title|detail. Its result tells the caller whether
 * to exit.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using GalveVik.Gateway;
using GalveVik.Host.Session;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// Atualização embutida do GalveVik.Client: baixa o instalador novo para uma pasta temporária,
/// informando o progresso num status.txt que o assistente (UpdateRunner) acompanha; a troca do
/// executável fica com o assistente. Verificação contra /api/version do portal conectado; rede
/// cortada não bloqueia o aplicativo.
/// </summary>
internal static class ClientUpdater
{
    public const string DefaultDownloadUrl = "https://downloads.example/baixar";

    private static readonly HttpClient Http = new(EndpointConnector.CreateHttpHandler())
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// 0 means idle and 1 means a download is running; it is set through CompareExchange and reset
    /// in StartUpdateAsync's finally block.
    /// </summary>
    private static int _updateInProgress;

    /// <summary>True enquanto o download da atualização está em curso.</summary>
    public static bool UpdateRunning => Volatile.Read(ref _updateInProgress) != 0;

    /// <summary>
    /// Host dedicado/servidor: tem configuração de SERVIDOR (instâncias do registry OU opção
    /// ServerMode) — atualizar deve reabrir/reaparecer na TRAY, nunca na tela.
    /// </summary>
    public static bool IsDedicatedHost()
    {
        try
        {
            // Server mode alone decides; a failure loading that config falls through to the
            // instance check.
            if (HubConfig.Load().ServerMode)
            {
                return true;
            }
        }
        catch
        {
        }
        try
        {
            // An empty logging callback is passed, and any exception counts as not dedicated.
            return MultiInstanceConfig.Load(_ => { }).HasInstances;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Aceita host puro OU URL completa (wss://host/ws/x); host final sempre sem esquema.</summary>
    private static string NormalizeHost(string? host) =>
        (host ?? "").Replace("wss://", "").Replace("ws://", "")
            .Replace("https://", "").Replace("http://", "").Split('/')[0];

    /// <summary>Consulta /api/version no portal conectado. Null = sem atualização (ou sem rede).</summary>
    public static async Task<UpdateInfo?> CheckAsync(string? portalHost)
    {
        try
        {
            var host = NormalizeHost(portalHost);
            if (host.Length == 0)
            {
                return null;
            }
            var mine = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            var body = await Http.GetStringAsync($"https://{host}/api/version").ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var latestRaw = root.TryGetProperty("latest", out var latestEl) ? latestEl.GetString() : null;
            var label = root.TryGetProperty("label", out var labelEl) ? labelEl.GetString() : null;
            var downloadUrl = DefaultDownloadUrl;
            if (root.TryGetProperty("url", out var urlEl))
            {
                var u = urlEl.GetString();
                if (!string.IsNullOrEmpty(u))
                {
                    if (u.StartsWith("http"))
                    {
                        if (IsHttps(u))
                        {
                            downloadUrl = u;
                        }
                    }
                    else
                    {
                        // A relative path such as "/dl/setup" is resolved against the same portal
                        // host over HTTPS.
                        downloadUrl = $"https://{host}{u}";
                    }
                }
            }
            // An unparseable or missing "latest", or an equal or older version, gives null; parse
            // errors, HTTP failures, and the 10-second timeout also end in null through the catch.
            return Version.TryParse(latestRaw, out var latest) && mine < latest
                ? new UpdateInfo(latest, label, downloadUrl)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Abre o assistente (UpdateRunner) e baixa o instalador novo. true = download concluído e
    /// entregue ao assistente (quem chama encerra o processo); false também quando outro download
    /// já está em curso (quem chama segue aberto). Host dedicado: o assistente roda em
    /// segundo plano (--background); cliente-usuário: mostra o guia visual dos passos.
    /// </summary>
    public static async Task<bool> StartUpdateAsync(string? updateUrl, Action<string>? log = null)
    {
        // Only the caller that flips the flag from 0 to 1 proceeds; a concurrent call returns
        // false at once, without touching the flag or the folders.
        if (Interlocked.CompareExchange(ref _updateInProgress, 1, 0) != 0)
        {
            return false; // já em curso: quem chama não encerra o download dele
        }
        log ??= _ => { };
        // A blank or non-HTTPS URL is replaced with the built-in default.
        if (string.IsNullOrWhiteSpace(updateUrl) || !IsHttps(updateUrl))
        {
            updateUrl = DefaultDownloadUrl;
        }
        var tempRoot = Path.Combine(Path.GetTempPath(), "GalveVik-Update");
        Directory.CreateDirectory(tempRoot);
        // Sobras de atualizações anteriores: a pasta da atualização CORRENTE é sempre nova.
        try
        {
            foreach (var old in Directory.GetDirectories(tempRoot))
            {
                // Only folders last written more than 15 minutes ago are deleted, so a download
                // started a moment earlier by another process keeps its folder.
                try { if ((DateTime.Now - Directory.GetLastWriteTime(old)).TotalMinutes > 15) Directory.Delete(old, true); } catch { }
            }
        }
        catch { }
        // The millisecond timestamp gives each attempt its own folder, installer, and status file.
        var tempDir = Path.Combine(tempRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(tempDir);
        var tmp = Path.Combine(tempDir, "GalveVik-Setup.exe");
        var statusFile = Path.Combine(tempDir, "status.txt");
        // Status writes swallow errors, so a locked status.txt never aborts the download.
        void WriteStatus(string s) { try { File.WriteAllText(statusFile, s); } catch { } }
        var current = Path.Combine(AppContext.BaseDirectory, "GalveVik.Client.exe");
        // The first status line is written before the runner starts, so it has something to show
        // right away.
        WriteStatus("DL|0|Baixando a atualização…|Conectando ao servidor…");
        // O Runner já espera deste processo sair e abre a janela do assistente — vale para os dois
        // casos: na tela (cliente-usuário) e na tray (host dedicado).
        UpdateRunner.Launch(tmp, current, statusFile, IsDedicatedHost() ? "--background" : "");
        try
        {
            // Download com progresso: lê o stream em blocos e escreve o arquivo do instalador + o
            // status.txt que a janela do assistente acompanha.
            using var dl = new HttpClient(EndpointConnector.CreateHttpHandler())
            {
                Timeout = TimeSpan.FromMinutes(20)
            };
            // ResponseHeadersRead returns as soon as the headers arrive, letting the body be
            // streamed in 80 KB chunks instead of buffered whole, under the 20-minute timeout.
            using var resp = await dl.GetAsync(updateUrl!, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // A missing Content-Length becomes 0, which switches progress to a bytes-only message
            // with the percentage fixed at 0.
            var total = resp.Content.Headers.ContentLength ?? 0L;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read);
            var buf = new byte[81920];
            long read = 0;
            int n, lastPct = -1;
            while ((n = await src.ReadAsync(buf.AsMemory())) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                read += n;
                if (total > 0)
                {
                    // Example: 30,000,000 of 120,000,000 bytes gives 25. The status file is
                    // rewritten only when the whole percentage changes, so at most about 101
                    // times.
                    var pct = (int)(read * 100 / total);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        WriteStatus($"DL|{pct}|Baixando a atualização…|{read / 1e6:F0} MB de {total / 1e6:F0} MB");
                    }
                }
                else
                {
                    WriteStatus($"DL|0|Baixando a atualização…|{read / 1e6:F0} MB");
                }
            }
            // A instalação em si fica com o assistente — este processo sai logo: só dá um
            // instante para a janela mostrar o passo de instalação.
            for (var i = 0; i < 5; i++)
            {
                // Five writes at 120 ms give the runner about 0.6 s to show the install step
                // before this method returns true.
                WriteStatus("INSTALL|70|Instalando a atualização…|");
                await Task.Delay(120);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Download/escrita falharam: avisa a janela do assistente e abre a página de download no
            // navegador (fallback — ele baixa direito lá).
            log("[update] in-app update failed: " + ex.GetType().Name + ": " + ex.Message);
            // Pipes in the exception text become '/', so the message cannot add fields to the
            // status line.
            WriteStatus("ERROR|0|Não consegui baixar a atualização.|" + ex.Message.Replace('|', '/'));
            // The download URL also opens in the default browser; a failure to launch it is
            // ignored.
            try { Process.Start(new ProcessStartInfo(updateUrl!) { UseShellExecute = true }); } catch { }
            return false;
        }
        finally
        {
            // Reset on every exit path, success or failure, so a later call can start a new
            // download.
            _updateInProgress = 0;
        }
    }

    public sealed record UpdateInfo(Version Latest, string? Label, string Url);

    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

}
