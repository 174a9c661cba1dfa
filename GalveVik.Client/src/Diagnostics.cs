using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using GalveVik.Host.Session;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// End-to-end diagnostics for agent↔farm connectivity — runs INSIDE the CLIENT, covering
/// executable existence, whether the instance is reachable through the relay, the
/// license's seat cap and raw egress:443.
/// </summary>
public static class Diagnostics
{
    private static readonly string LogPrimary = @"C:\ProgramData\GalveVik\diagnostico.log";
    private static readonly string LogFallback = Path.Combine(Path.GetTempPath(), "galvevik-diagnostico.log");

    /// <summary>Runs the whole battery, streaming each result to <paramref name="progress"/>
    /// as it completes (so a dead stage doesn't make the UI look frozen). Returns the full
    /// set and also appends a transcript to the diagnostics log for remote troubleshooting.</summary>
    public static async Task<List<DiagCheck>> RunAsync(HubConfig cfg, Action<DiagCheck>? progress = null, CancellationToken ct = default)
    {
        var results = new List<DiagCheck>();
        // Each result is streamed to the caller as soon as it is recorded, in the same order as
        // the returned list.
        void Add(DiagCheck c) { results.Add(c); progress?.Invoke(c); }

        // Must resolve the same defaults as CheckGateway so the reported gateway and the probed
        // relay match.
        string relayHost = string.IsNullOrWhiteSpace(cfg.GatewayHost) ? "relay.example" : cfg.GatewayHost!;
        int relayPort = cfg.GatewayPort > 0 ? cfg.GatewayPort : 443;

        // Turn host logging ON first, so later stages actually have something
        // to diagnose with.
        Add(CheckAndEnableLogging());

        // 0) Config sanity: a gateway of 127.0.0.1 publishes to a LOCAL mini-relay, so the
        //    instance only answers on the same machine — it can never be reached by an
        //    outside client over the central relay. Catch that explicitly.
        Add(CheckGateway(cfg));

        // 0b) Virtual-cursor (per-seat mouse isolation) injection status — is the 32-bit
        //    injector actually loading, or blocked by antivirus (the "no drag, no
        //    off-screen hover" symptom)?
        Add(CheckVirtualCursor());

        // 1) Can THIS box reach the relay at all (egress :443)?
        Add(await CheckRelayReachableAsync(relayHost, relayPort, ct));

        var config = MultiInstanceConfig.Load();
        var instances = config.Instances ?? new List<MultiInstanceConfig.InstanceEntry>();
        if (instances.Count == 0)
        {
            Add(new DiagCheck { Title = "Instâncias publicadas", State = DiagState.Info,
                Detail = "Nenhuma instância publicada nesta máquina (modo cliente ou agente único)." });
        }
        else
        {
            foreach (var inst in instances)
            {
                // Cancellation is checked once per instance; a cancel between instances skips the
                // report, since WriteReport is never reached.
                ct.ThrowIfCancellationRequested();
                // Desktop instances have no executable to check.
                if (!inst.Desktop) Add(CheckExec(inst));
                Add(await SelfServeAsync(inst, relayHost, relayPort, ct));
                Add(await CheckSeatsAsync(inst, relayHost, relayPort, ct));
            }
        }

        WriteReport(results);
        return results;
    }

    // ===== individual checks =====

    /// <summary>If host logging was switched OFF, every failure would be invisible. This
    /// flips it back on (idempotent).</summary>
    private static DiagCheck CheckAndEnableLogging()
    {
        var c = new DiagCheck { Title = "Registro de logs do host" };
        try
        {
            const string path = @"C:\ProgramData\GalveVik\logging.json";
            // A file that says "enabled": false in any letter case counts as disabled; a missing
            // file or any other content is treated as logging already on.
            bool onceDisabled = false;
            if (File.Exists(path) && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(path),
                    "\"enabled\"\\s*:\\s*false", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                onceDisabled = true;

            if (!onceDisabled)
            {
                c.State = DiagState.Ok;
                c.Detail = "Logs ativados — falhas do host ficam registradas em agent.log.";
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Overwrites the whole file with only the enabled flag, dropping any other
                // settings it held.
                File.WriteAllText(path, "{ \"enabled\": true }");
                c.State = DiagState.Warn;
                c.Detail = "Os logs do host estavam DESLIGADOS — por isso nenhuma falha aparecia em"
                         + " lugar nenhum. Reativei agora.";
                c.Fix = "Feche e reabra o GalveVik (ou reproduza a conexão) e o agent.log passará a"
                      + " registrar o motivo exato de qualquer falha.";
            }
        }
        catch (Exception ex)
        {
            c.State = DiagState.Warn;
            c.Detail = "Não consegui verificar/ativar os logs: " + ex.Message;
        }
        return c;
    }

    /// <summary>Is the per-seat VIRTUAL CURSOR injection live? Scans the tail of the host's
    /// agent.log for the latest "hook LIVE", "missing"/"FALTANDO", "blocked"/antivirus and
    /// "VIRTUAL-CURSOR mode" markers, so support sees in one report why isolated drags
    /// don't work.</summary>
    private static DiagCheck CheckVirtualCursor()
    {
        var c = new DiagCheck { Title = "Cursor virtual (mouse isolado)" };
        var lines = TailLines(@"C:\ProgramData\GalveVik\agent.log", 500);
        int lastLive = -1, lastBlocked = -1, lastRequested = -1, lastMissing = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            if (l.Contains("virtual-cursor hook LIVE")) lastLive = i;
            else if (l.Contains("missing in") || l.Contains("FALTANDO"))
                lastMissing = i;   // injector/DLL absent from install dir (old installer build)
            else if (l.Contains("NOT confirmed") || l.Contains("BLOQUEAD") || l.Contains("antivírus") || l.Contains("antivirus") || l.Contains("injeção BLOQU"))
                lastBlocked = i;
            // Kept out of the else-chain so a line can mark both a requested mode and one of the
            // statuses above.
            if (l.Contains("VIRTUAL-CURSOR mode")) lastRequested = i;
        }
        // Only the newest marker counts: a LIVE line wins only when it comes after every blocked
        // and missing line, so an older success followed by a later block reports blocked.
        if (lastLive >= 0 && lastLive > Math.Max(lastBlocked, lastMissing))
        {
            c.State = DiagState.Ok;
            c.Detail = "Injeção do cursor ATIVA (hook LIVE) — mouse isolado por sessão: posição própria"
                     + " + estado do botão falseado (drag concorrente).";
        }
        else if (lastMissing >= 0 && lastMissing >= lastBlocked)
        {
            c.State = DiagState.Fail;
            c.Detail = "O injetor do cursor (P3RInject32.exe / P3RCursorHook*.dll) está FALTANDO nesta"
                     + " instalação — por isso o SAGI (32-bit) não isola o mouse nem arrasta. Instaladores"
                     + " antigos não empacotavam o injetor.";
            c.Fix = "Atualize/reinstale o GalveVik pro build mais novo (que já inclui o injetor). NÃO é"
                  + " antivírus — o botão 'Liberar antivírus' não resolve arquivo faltando.";
        }
        else if (lastBlocked >= 0)
        {
            c.State = DiagState.Fail;
            c.Detail = "Injeção do cursor BLOQUEADA (provável antivírus/EDR) — o mouse caiu pra PostMessage,"
                     + " SEM drag/hover isolado. É por isso que o arrasto não funciona.";
            c.Fix = "Clique em 'Liberar antivírus' aqui embaixo (libera automático no Windows Defender,"
                  + " pede administrador), feche+reabra o GalveVik e reconecte. Se usar outro antivírus,"
                  + " libere manualmente P3RInject32.exe, P3RCursorHook32.dll e P3RCursorHook.dll (na pasta do GalveVik).";
        }
        else if (lastRequested >= 0)
        {
            c.State = DiagState.Warn;
            c.Detail = "Modo cursor virtual selecionado, mas a injeção ainda não confirmou. Conecte uma"
                     + " sessão (abra o app) e rode o diagnóstico de novo.";
        }
        else
        {
            c.State = DiagState.Info;
            c.Detail = "Cursor virtual não ativo aqui (instância com 1 seat, ou sem sessão recente). Só"
                     + " farms com 2+ seats usam o cursor isolado.";
        }
        return c;
    }

    private static DiagCheck CheckGateway(HubConfig cfg)
    {
        var c = new DiagCheck { Title = "Gateway / rendezvous do host" };
        string host = string.IsNullOrWhiteSpace(cfg.GatewayHost) ? "relay.example" : cfg.GatewayHost!;
        int port = cfg.GatewayPort > 0 ? cfg.GatewayPort : 443;
        bool localhost = host == "127.0.0.1" || host == "localhost" || host == "::1";
        bool haveInstances = false;
        // A failed or unreadable config is treated as having no instances, which only changes the
        // advice text.
        try { haveInstances = MultiInstanceConfig.Load().Instances?.Count > 0; } catch { }
        if (localhost)
        {
            c.State = DiagState.Warn;
            c.Detail = $"Config: gateway = {host}:{port} — este host está como rendezvous LOCAL (\"Modo Servidor\"). Sozinho,"
                     + " isso serve só na rede local.";
            c.Fix = haveInstances
                ? "As instâncias agora são forçadas a publicar no relay central (relay.example:443), então o acesso de"
                  + " FORA deve funcionar mesmo neste modo — feche e reabra o GalveVik para re-publicar. Para 100%, aponte o"
                  + " gateway para relay.example em Configurações."
                : "Para acessar esta máquina de fora, aponte o gateway para relay.example em Configurações.";
        }
        else
        {
            c.State = DiagState.Ok;
            c.Detail = $"Config: gateway = {host}:{port} — publica no relay central (alcançável de fora).";
        }
        return c;
    }

    private static async Task<DiagCheck> CheckRelayReachableAsync(string host, int port, CancellationToken ct)
    {
        var c = new DiagCheck { Title = $"Relay acessível ({host}:{port})" };
        try
        {
            // Linked to the caller's token so either a user cancel or the 10 s cap stops the
            // connect.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(10));
            // The stream is opened only to prove the connection and is disposed right away.
            using var stream = await RelayTransport.ConnectAsync(host, port, linked.Token);
            c.State = DiagState.Ok;
            c.Detail = "Conexão de saída na 443 (WSS) OK — internet e relay alcançáveis.";
        }
        catch (Exception ex)
        {
            c.State = DiagState.Fail;
            c.Detail = "Não conectou ao relay: " + ex.Message;
            c.Fix = "Verifique a internet e se a saída 443 (HTTPS) está liberada no firewall/proxy da rede. O GalveVik só usa saída 443 — nenhuma porta de entrada precisa ser aberta.";
        }
        return c;
    }

    private static DiagCheck CheckExec(MultiInstanceConfig.InstanceEntry inst)
    {
        var c = new DiagCheck { Title = "Executável — " + NameOf(inst) };
        string exec = inst.Exec ?? "";
        if (string.IsNullOrWhiteSpace(exec)) { c.State = DiagState.Fail; c.Detail = "Nenhum executável definido para esta instância."; c.Fix = "Abra Instâncias e defina o executável em EXECUTÁVEL."; }
        else if (File.Exists(exec)) { c.State = DiagState.Ok; c.Detail = "Encontrado: " + exec; }
        else { c.State = DiagState.Fail; c.Detail = "Não encontrado nesta máquina: " + exec; c.Fix = "O caminho existe em outra máquina mas não aqui. Abra Instâncias → EXECUTÁVEL e aponte para o .exe correto desta máquina."; }
        return c;
    }

    /// <summary>Is the instance reachable end-to-end through the relay? Reachability is
    /// probed via a real RelayTransport + a client hello on the instance's tunnel + an
    /// access probe — the same thing a genuine client does, so it returns a TRUE answer
    /// about whether the instance will serve a connection, without any GUI interaction.</summary>
    private static async Task<DiagCheck> SelfServeAsync(MultiInstanceConfig.InstanceEntry inst, string host, int port, CancellationToken ct)
    {
        var c = new DiagCheck { Title = "Auto-teste de serviço — " + NameOf(inst) };
        string tunnel = inst.TunnelId;
        if (string.IsNullOrWhiteSpace(tunnel)) { c.State = DiagState.Warn; c.Detail = "Instância ainda sem túnel/ID (não registrou). Salve e aguarde o registro."; return c; }

        // Several quick samples are the reliable probe: give each attempt a generous
        // window (12s), poll up to 3 attempts, and don't give up early on a flaky first
        // packet. A final Idle behind the retries means nothing was reachable across the
        // whole window.
        HostAccessProbe best = HostAccessProbe.Idle;
        string? lastErr = null;
        // The loop stops as soon as any attempt returns a non-Idle answer; only Idle triggers
        // another try, so at most 3 attempts and 2 pauses occur.
        for (int attempt = 1; attempt <= 3 && best == HostAccessProbe.Idle; attempt++)
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(TimeSpan.FromSeconds(12));
                using var s = await RelayTransport.ConnectAsync(host, port, linked.Token);
                // Hello frame is always 65 bytes: 'C' then the tunnel id as UTF-8 in the remaining
                // 64, zero-padded; ids longer than 64 bytes are cut off, e.g. an 80-byte id sends
                // only its first 64 bytes.
                byte[] hello = new byte[65]; hello[0] = (byte)'C';
                byte[] tb = System.Text.Encoding.UTF8.GetBytes(tunnel);
                Array.Copy(tb, 0, hello, 1, Math.Min(tb.Length, 64));
                s.Write(hello, 0, 65); s.Flush();
                s.Write(new byte[] { (byte)'R' }, 0, 1); s.Flush();
                // Access probe run off-thread so a silent peer can't block the UI. A
                // WHOLE-probe cap stops a wedged peer from stalling a retry forever —
                // a timeout counts as failure.
                best = await ProbeAccessWithTimeoutAsync(s, TimeSpan.FromSeconds(10));
            }
            catch (OperationCanceledException) { lastErr = "timeout"; }
            catch (Exception ex) { lastErr = ex.Message; }
            if (best == HostAccessProbe.Idle && attempt < 3)
            {
                // The pause between attempts honours cancellation but swallows it; the next
                // attempt's ThrowIfCancellationRequested is absent, so the linked token's
                // cancellation ends that attempt through the catch instead.
                try { await Task.Delay(700, ct); } catch { }
            }
        }

        switch (best)
        {
            case HostAccessProbe.Open:
                c.State = DiagState.Ok; c.Detail = "Alcançável de FORA pelo relay e servindo (acesso Aberto). Conectável remotamente."; break;
            case HostAccessProbe.Password:
                c.State = DiagState.Ok; c.Detail = "Alcançável de FORA pelo relay e servindo (acesso por Senha). Conectável remotamente."; break;
            case HostAccessProbe.Ask:
                c.State = DiagState.Warn; c.Detail = "Alcançável pelo relay, mas no modo PERGUNTAR: cada acesso precisa de aprovação na tela do host."; c.Fix = "Num servidor SEM ninguém presente pra aprovar, ninguém consegue conectar. Se é servidor desatendido, troque o acesso desta instância para Aberto ou Senha em Instâncias."; break;
            default:
                c.State = DiagState.Fail; c.Detail = "NÃO alcançável de fora: nenhum host respondeu neste túnel pelo relay após 3 tentativas" + (lastErr == null ? "" : " (" + lastErr + ")") + ". Provável causa: o farm serve só na rede local, sem parkar no relay público.";
                c.Fix = "Feche e reabra o GalveVik para re-publicar. Se persistir, o farm não está discando pro relay (relay.example:443) — é um problema de configuração de gateway/relay do host, não da sua rede."; break;
        }
        return c;
    }

    /// <summary>Runs AccessProtocol.ProbeHostAccess off the calling thread and gives up
    /// after <paramref name="timeout"/>: when the stream is a WebSocket, the socket is
    /// aborted so the blocked synchronous reads underneath fail. Any failure counts as Idle.</summary>
    private static async Task<HostAccessProbe> ProbeAccessWithTimeoutAsync(Stream s, TimeSpan timeout)
    {
        var sock = (s as WebSocketStream)?.Socket;
        using var cts = new CancellationTokenSource(timeout);
        // Aborting the WebSocket is the only way out of the blocking synchronous reads; for any
        // other stream type sock is null and the probe can run past the timeout.
        using var reg = cts.Token.Register(() => { try { sock?.Abort(); } catch { } });
        // Any exception, including the one caused by the abort, is reported as Idle, so a timeout
        // and an unreachable host read the same.
        try { return await Task.Run(() => AccessProtocol.ProbeHostAccess(s)); }
        catch { return HostAccessProbe.Idle; }
    }

    private static async Task<DiagCheck> CheckSeatsAsync(MultiInstanceConfig.InstanceEntry inst, string host, int port, CancellationToken ct)
    {
        var c = new DiagCheck { Title = "Conexões simultâneas — " + NameOf(inst) };
        // Zero or negative seats in the config are treated as 1.
        int configSeats = inst.Seats < 1 ? 1 : inst.Seats;

        // Which seats are CURRENTLY serving: status files the host writes per connection.
        int active = 0;
        try
        {
            string statusDir = @"C:\ProgramData\GalveVik\status";
            if (Directory.Exists(statusDir) && !string.IsNullOrEmpty(inst.TunnelId))
                active = Directory.GetFiles(statusDir, SafePool(inst.TunnelId) + "-s*.json").Length;
        }
        catch { }

        // The EFFECTIVE limit is the LICENSE's seat cap as resolved by the control plane,
        // which overrides the locally configured seats.
        int? licSeats = null; string? plan = null;
        try
        {
            var ids = HostIdentitiesStore.Load();
            if (!string.IsNullOrEmpty(inst.TunnelId) && ids.TryGetValue(inst.TunnelId, out var idEntry) && idEntry.Id > 0)
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(TimeSpan.FromSeconds(10));
                var reg = await new HttpRegistryClient(host, port).ResolveAsync(idEntry.Id, linked.Token);
                licSeats = reg.Policy?.Seats;
                plan = reg.Policy?.Plan;
            }
        }
        catch { /* control plane unreachable/unknown id — can't determine the license cap */ }

        // "?" means the control plane gave no answer, "ilimitado" means the license returned 0
        // seats.
        string cap = licSeats == null ? "?" : (licSeats == 0 ? "ilimitado" : licSeats.ToString()!);
        // The license caps only when it is a positive number below the configured seats; null
        // (unknown) and 0 (unlimited) never trigger the warning. E.g. configured 4, license 2
        // gives a warning; license 6 does not.
        bool licenseCaps = licSeats is > 0 && licSeats.Value < configSeats;
        if (licenseCaps)
        {
            c.State = DiagState.Warn;
            c.Detail = $"Aceita só {licSeats} conexão(ões) simultânea(s) — você configurou {configSeats}, mas a LICENÇA ({plan}) limita a {licSeats}. Em uso agora: {active}.";
            c.Fix = "A licença (control-plane) sobrepõe a config local. Suba o plano/seats no portal → Licenciamento (botão Plano) para aceitar mais conexões juntas.";
        }
        else
        {
            c.State = DiagState.Ok;
            // With no license answer the configured seat count is shown as the accepted limit.
            string uni = licSeats == 0 ? "ilimitadas" : (licSeats?.ToString() ?? configSeats.ToString());
            c.Detail = $"Configurado: {configSeats} · Licença ({plan ?? "?"}): {cap} → aceita {uni} conexão(ões) simultânea(s). Em uso agora: {active}.";
        }
        return c;
    }

    // ===== shared helpers =====

    private static string SafePool(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in s)
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
        // Strips everything but letters, digits, '-' and '_' so the id can't add wildcard or path
        // characters to the file pattern; an id with none of those falls back to "inst".
        return sb.Length > 0 ? sb.ToString() : "inst";
    }

    private static string[] TailLines(string path, int n)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            // ReadWrite sharing lets the log be read while the host still has it open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var r = new StreamReader(fs);
            var all = new List<string>(); string? l;
            while ((l = r.ReadLine()) != null) all.Add(l);
            // Reads the whole file and keeps the last n lines; shorter files return all lines,
            // unreadable ones none.
            return all.Skip(Math.Max(0, all.Count - n)).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static string NameOf(MultiInstanceConfig.InstanceEntry i)
        => !string.IsNullOrWhiteSpace(i.Name) ? i.Name! : (i.Desktop ? "Área de trabalho" : "instância");

    private static void WriteReport(List<DiagCheck> results)
    {
        var sb = new System.Text.StringBuilder();
        string build = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
        sb.AppendLine($"===== DIAGNÓSTICO GalveVik — {DateTime.Now:yyyy-MM-dd HH:mm:ss} — build {build} — {Environment.MachineName} =====");
        foreach (var r in results) sb.AppendLine($"  [{r.Icon}] {r.Title}: {r.Detail}" + (r.Fix != null ? "  → " + r.Fix : ""));
        sb.AppendLine("  --- agent.log (farm) — últimas 90 linhas ---");
        var farmLog = TailLines(@"C:\ProgramData\GalveVik\agent.log", 90);
        if (farmLog.Length == 0) sb.AppendLine("    (agent.log vazio ou inacessível)");
        else foreach (var l in farmLog) sb.AppendLine("    " + l);
        sb.AppendLine(@"  --- multi-instance.json (config do farm) ---");
        try { sb.AppendLine("    " + File.ReadAllText(@"C:\ProgramData\GalveVik\multi-instance.json").Replace("\n", "\n    ")); }
        catch (Exception ex) { sb.AppendLine("    (não lido: " + ex.Message + ")"); }

        string text = sb.ToString();
        // The temp-folder fallback is tried only when the ProgramData append reports failure.
        if (!RotatingLog.TryAppend(LogPrimary, text))
        { try { RotatingLog.TryAppend(LogFallback, text); } catch { } }
    }

    /// <summary>Path the diagnostics report last landed in (for "open log" / support).</summary>
    public static string ReportLogPath => File.Exists(LogPrimary) || Directory.Exists(Path.GetDirectoryName(LogPrimary))
        ? LogPrimary : LogFallback;
}
