using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GalveVik.Client;

/// <summary>
/// Diagnostica uma chamada “sistema lento / não abre” antes de culpar máquina/ISP.
/// Faz três checagens baratas — DNS, TCP-handshake na porta, GET /health — e
/// devolve uma frase curta para repassar ao usuário.
/// </summary>
public static class ConnectionDoctor
{
    public readonly record struct Result(bool Ok, string Message);

    /// <summary>
    /// DNS → TCP → GET /health. Uma frase por falha, sem jargão.
    /// </summary>
    public static async Task<Result> DiagnoseAsync(string gatewayHost, int gatewayPort)
    {
        // Normaliza o host (pode vir com esquema /path ou :porta por engano da config).
        string host = (gatewayHost ?? string.Empty).Trim();
        if (host.Contains("://"))
        {
            host = host[(host.IndexOf("://", StringComparison.Ordinal) + 3)..];
        }
        host = host.Split('/')[0];
        int colon = host.IndexOf(':');
        if (colon > 0 && colon == host.LastIndexOf(':')) host = host[..colon];
        // A port of 0 falls back to 443.
        int port = gatewayPort == 0 ? 443 : gatewayPort;

        // Checked after normalising, so a value holding only a scheme or slashes counts as
        // unconfigured.
        if (string.IsNullOrWhiteSpace(host))
        {
            return new Result(false, "Servidor não configurado — abra Configurações.");
        }

        // 1) DNS — o endereço do servidor resolve?
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            // An empty answer gets the same message as a failed lookup.
            if (addresses.Length == 0)
            {
                ClientLog.Log($"[doctor] DNS {host}: 0 endereços");
                return new Result(false, "Sem internet? Não resolvi o endereço do servidor.");
            }
            ClientLog.Log($"[doctor] DNS {host} → {addresses[0]}");
        }
        catch (Exception ex)
        {
            ClientLog.Log($"[doctor] DNS {host} falhou: {ex.Message}");
            return new Result(false, "Sem internet? Não resolvi o endereço do servidor.");
        }

        // 2) TCP — a porta abre (firewall, filtro do provedor)?
        try
        {
            using var tcp = new TcpClient();
            // Caps the connect at 6 seconds; the cancellation lands in the catch below and reads
            // as unreachable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ClientLog.Log($"[doctor] TCP {host}:{port} falhou: {ex.Message}");
            return new Result(false, $"Não alcancei o servidor na porta {port} (internet/firewall).");
        }

        // 3) GET /health — o portal respondeu? Sucesso = vivo.
        try
        {
            // A timeout throws and is reported as no response, not as a status code.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // /health vive na raiz do host.
            string baseUrl = port == 443 ? $"https://{host}" : $"http://{host}:{port}";
            // Only port 443 is probed over HTTPS, with no port in the URL; any other port uses
            // plain HTTP.
            using var res = await http.GetAsync(baseUrl + "/health").ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                ClientLog.Log($"[doctor] /health → {(int)res.StatusCode}");
                return new Result(false, $"Portal respondeu {(int)res.StatusCode} — pode estar fora do ar.");
            }
        }
        catch (Exception ex)
        {
            ClientLog.Log($"[doctor] /health falhou: {ex.Message}");
            return new Result(false, "Portal não respondeu (fora do ar?).");
        }

        // Tudo verde: internet + TCP + portal vivo.
        return new Result(true, "ok");
    }
}
