using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalveVik.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalveVik.Gateway;

/// <summary>
/// The gateway service: a TLS listener on every address. Each connection opens with a tag byte and
/// <see cref="Program.IdBytes"/> bytes of id (UTF-8, zero padded):
///   'R' one registry request/response (4-byte little-endian length + JSON), id unused;
///   'H' a host parks on its tunnel id and waits for a viewer;
///   'C' a viewer takes the host parked on that tunnel id, and bytes are copied both ways until
///       either side closes.
/// Registrations live in memory.
/// </summary>
public sealed class GatewayWorker : BackgroundService
{
    private const int MaxRequestBytes = 1_048_576;

    private readonly GatewayOptions _opts;
    private readonly ILogger<GatewayWorker> _log;
    private readonly Dictionary<long, RegistryEntry> _entries = new();
    private readonly ConcurrentDictionary<string, ParkedHost> _parked = new();

    public GatewayWorker(GatewayOptions opts, ILogger<GatewayWorker> log)
    {
        _opts = opts;
        _log = log;
    }

    /// <summary>A host waiting on its tunnel: the viewer that takes it is handed over here.</summary>
    private sealed class ParkedHost
    {
        public required SslStream Stream { get; init; }
        public TaskCompletionSource<SslStream> Viewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var cert = X509CertificateLoader.LoadPkcs12FromFile(_opts.TlsPfxPath, _opts.TlsPfxPassword);
        var listener = TcpListener.Create(_opts.Port);
        listener.Start();
        _log.LogInformation("gateway listening on port {Port}", _opts.Port);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var tcp = await listener.AcceptTcpClientAsync(stop);
                _ = Task.Run(() => HandleAsync(tcp, cert, stop), stop);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task HandleAsync(TcpClient tcp, X509Certificate2 cert, CancellationToken stop)
    {
        // The listener is dual-mode, so IPv4 callers arrive as ::ffff:a.b.c.d.
        var remote = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address;
        if (remote is { IsIPv4MappedToIPv6: true }) remote = remote.MapToIPv4();
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            var head = new byte[1 + Program.IdBytes];
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                handshake.CancelAfter(TimeSpan.FromSeconds(15));
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = cert,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                }, handshake.Token);
                await ssl.ReadExactlyAsync(head, handshake.Token);
            }
            var id = Encoding.UTF8.GetString(head, 1, Program.IdBytes).TrimEnd('\0');
            switch (head[0])
            {
                case (byte)'R': await RegistryAsync(ssl, remote, stop); break;
                case (byte)'H': await ParkAsync(id, ssl, stop); break;
                case (byte)'C': await JoinAsync(id, ssl, stop); break;
                default: _log.LogWarning("unknown tag 0x{Tag:X2} from {Remote}", head[0], remote); break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.LogDebug("connection from {Remote} ended: {Error}", remote, ex.Message);
        }
        finally
        {
            ssl.Dispose();
            tcp.Dispose();
        }
    }

    // ---- registry ------------------------------------------------------------------------

    private async Task RegistryAsync(SslStream ssl, IPAddress? remote, CancellationToken stop)
    {
        var lenBuf = new byte[4];
        await ssl.ReadExactlyAsync(lenBuf, stop);
        var len = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        RegistryResponse resp;
        if (len == 0 || len > MaxRequestBytes)
            resp = new RegistryResponse { Ok = false, Status = $"bad request length {len}" };
        else
        {
            var body = new byte[len];
            await ssl.ReadExactlyAsync(body, stop);
            var req = RegistryRequest.TryFromJsonUtf8(body);
            resp = req is null ? new RegistryResponse { Ok = false, Status = "malformed request" } : Handle(req, remote);
        }
        var json = resp.ToJsonUtf8();
        BinaryPrimitives.WriteUInt32LittleEndian(lenBuf, (uint)json.Length);
        await ssl.WriteAsync(lenBuf, stop);
        await ssl.WriteAsync(json, stop);
        await ssl.FlushAsync(stop);
    }

    private RegistryResponse Handle(RegistryRequest req, IPAddress? remote)
    {
        var now = DateTime.UtcNow;
        lock (_entries)
        {
            _entries.TryGetValue(req.Id, out var entry);
            switch (req.Op)
            {
                case RegistryRequest.OpRegister:
                    if (entry != null && entry.Fingerprint != req.Fingerprint)
                        return new RegistryResponse { Ok = false, Id = req.Id, Status = "id taken" };
                    _entries[req.Id] = new RegistryEntry
                    {
                        Id = req.Id, TunnelId = req.TunnelId ?? "", Name = req.Name, Role = req.Role,
                        Fingerprint = req.Fingerprint, Thumbprint = req.Thumbprint, Endpoint = req.Endpoint,
                        Direct = req.Direct, P2P = req.P2P, E2E = req.E2E,
                        LastSeenUtc = now.ToString("o"), LastSeenIp = remote?.ToString(),
                        ClockSkewSeconds = DateTime.TryParse(req.ClientUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var client)
                            ? (client.ToUniversalTime() - now).TotalSeconds : 0,
                    };
                    return new RegistryResponse { Ok = true, Id = req.Id, Status = "registered" };

                case RegistryRequest.OpResolve when entry != null:
                    return new RegistryResponse
                    {
                        Ok = true, Id = entry.Id, TunnelId = entry.TunnelId, Name = entry.Name, Thumbprint = entry.Thumbprint,
                        Endpoint = entry.Endpoint, Direct = entry.Direct, P2P = entry.P2P == true, E2E = entry.E2E,
                        Online = entry.TunnelId.Length > 0 && _parked.ContainsKey(entry.TunnelId),
                    };

                case RegistryRequest.OpHeartbeat when entry != null:
                    entry.LastSeenUtc = now.ToString("o");
                    entry.LastSeenIp = remote?.ToString();
                    return new RegistryResponse { Ok = true, Id = entry.Id, Status = "ok" };

                case RegistryRequest.OpUnregister when entry != null:
                    _entries.Remove(req.Id);
                    return new RegistryResponse { Ok = true, Id = req.Id, Status = "unregistered" };

                case RegistryRequest.OpResolve or RegistryRequest.OpHeartbeat or RegistryRequest.OpUnregister:
                    return new RegistryResponse { Ok = false, Id = req.Id, Status = "unknown id" };

                case RegistryRequest.OpList:
                    return new RegistryResponse { Ok = true, Entries = _entries.Values.OrderBy(e => e.Id).ToArray() };

                default:
                    return new RegistryResponse { Ok = false, Status = $"unknown op '{req.Op}'" };
            }
        }
    }

    // ---- relay ---------------------------------------------------------------------------

    /// <summary>Host side: parked until a viewer takes it; its bytes (even those sent before the
    /// viewer came) go to that viewer. Returns when the host closes or the relay ends.</summary>
    private async Task ParkAsync(string tunnel, SslStream host, CancellationToken stop)
    {
        var me = new ParkedHost { Stream = host };
        _parked.AddOrUpdate(tunnel, me, (_, old) => { old.Viewer.TrySetCanceled(); return me; });
        _log.LogInformation("host parked on tunnel '{Tunnel}'", tunnel);
        SslStream? viewer = null;
        try
        {
            var buf = new byte[16 * 1024];
            int n;
            while ((n = await host.ReadAsync(buf, stop)) > 0)
            {
                viewer ??= await me.Viewer.Task.WaitAsync(stop);
                await viewer.WriteAsync(buf.AsMemory(0, n), stop);
                await viewer.FlushAsync(stop);
            }
        }
        finally
        {
            _parked.TryRemove(new KeyValuePair<string, ParkedHost>(tunnel, me));
            if (me.Viewer.Task.IsCompletedSuccessfully) me.Viewer.Task.Result.Dispose();
            me.Viewer.TrySetCanceled();
        }
    }

    /// <summary>Viewer side: takes the parked host and copies its own bytes to it; a viewer with no
    /// host parked is closed.</summary>
    private async Task JoinAsync(string tunnel, SslStream viewer, CancellationToken stop)
    {
        if (!_parked.TryRemove(tunnel, out var host) || !host.Viewer.TrySetResult(viewer))
        {
            _log.LogInformation("viewer for tunnel '{Tunnel}': no host parked", tunnel);
            return;
        }
        _log.LogInformation("viewer joined tunnel '{Tunnel}'", tunnel);
        try { await viewer.CopyToAsync(host.Stream, stop); }
        finally { host.Stream.Dispose(); }
    }
}
