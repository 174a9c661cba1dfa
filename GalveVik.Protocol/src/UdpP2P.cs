using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using KcpSharp;

namespace GalveVik.Protocol;

/// <summary>
/// Moves a relayed session onto a direct UDP path when one can be proven.
///
/// The relay is BORROWED, not replaced:
///  - Negotiation runs over the relay connection itself: both sides STUN from
///    the socket they will use, the viewer sends its candidates, and the host
///    answers with its own. Neither side moves to UDP until the viewer has
///    seen a probe of its own acknowledged.
///  - If the punch fails, the session stays where it started: same socket,
///    same connection. No reconnect, no second authentication.
///  - Strict NATs (symmetric both ends) cannot be punched; the relay then
///    carries the session.
///  - The host declines when the relay is on its own network or public /24:
///    the relay is then already on the shortest path.
/// </summary>
public sealed class UdpP2P : IDisposable
{
    /// First byte of the viewer's negotiation frame.
    public const byte Marker = 0x50; // 'P'

    // Negotiation verdict, single byte over the relay.
    private const byte DecisionUse = 0x55;  // 'U'
    private const byte DecisionKeep = 0x4B; // 'K'

    // ---- Wire ---- "P3U1" + 8-byte tag + type + body. 13 bytes of header.
    static readonly byte[] Magic = "P3U1"u8.ToArray();
    const byte TProbe = 1, TAck = 2, TData = 3, TClose = 4, HeaderLen = 4 + 8 + 1;
    const int MaxCandidates = 8;

    readonly Socket _sock;
    readonly bool _viewer;
    readonly Action<string> _log;
    readonly CancellationTokenSource _life = new();
    readonly byte[] _token = RandomNumberGenerator.GetBytes(16);
    readonly List<byte[]> _stunTx = new();
    readonly List<IPEndPoint> _mapped = new();
    readonly TaskCompletionSource _stunGot =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Tag = first 8 bytes of SHA256(Magic + viewerToken + hostToken): both
    // sides compute the same value from the exchanged tokens.
    byte[]? _tag;
    Func<IPEndPoint, bool>? _pathFilter;
    volatile IPEndPoint? _heardFrom;   // a probe we verified (tag ok, it was not us)
    volatile IPEndPoint? _confirmed;   // a peer that heard a probe of ours
    volatile IPEndPoint? _target;
    KcpConversation? _conv;
    int _disposed;

    /// <summary>
    /// Enabled unless P3R_P2P is exactly "0". Unset or any other value means on.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("P3R_P2P") != "0";
    static bool Forced =>
        string.Equals(Environment.GetEnvironmentVariable("P3R_P2P"), "force",
            StringComparison.OrdinalIgnoreCase);

    // ---- Lifetime ---------------------------------------------------------
    // Every live instance is disposed on process exit, so an established peer
    // still receives its close marker.

    internal static bool OfferLoopbackForTest;
    internal static double DropDataForTest;   // hole-punch fault injection
    internal static bool BlockProbesForTest;  // exercise the keep-alive path

    static readonly System.Collections.Concurrent.ConcurrentDictionary<UdpP2P, byte> Live = new();

    static (bool Value, DateTime Until, string? Host) _worthCache;

    static UdpP2P()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Dispose removes each instance from Live during this loop. ConcurrentDictionary
            // tolerates changes while its keys are enumerated.
            foreach (var p in Live.Keys) p.Dispose();
        };
    }

    // ---- Establishment ----------------------------------------------------

    UdpP2P(bool viewer, Action<string> log)
    {
        _viewer = viewer;
        _log = log;
        // IPv4 only, matching ParseCandidates, which drops every other address family.
        _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // SIO_UDP_CONNRESET off: Windows otherwise reports a peer's
        // port-unreachable as a receive error.
        if (OperatingSystem.IsWindows())
        {
            try { _sock.IOControl(-1744830452, new byte[4], null); } catch { }
        }
        // The punch sends datagrams back-to-back; a small socket buffer drops
        // what arrives while it is full.
        try { _sock.ReceiveBufferSize = 4 * 1024 * 1024; _sock.SendBufferSize = 4 * 1024 * 1024; }
        catch { }
        // Port 0 lets the OS choose. The same socket is used for STUN and for the punch, so the
        // mapped address is the one probes leave from.
        try { _sock.Bind(new IPEndPoint(IPAddress.Any, 0)); }
        catch { _sock.Dispose(); throw; }
        Live[this] = 0;
        // The loop starts before any tag exists. Until SetPeer, only STUN responses are handled.
        _ = Task.Run(ReceiveLoop);
    }

    /// <summary>
    /// Viewer half. <paramref name="relay"/> is positioned right after the
    /// viewer's packed Hello was flushed; on return it is positioned after
    /// the single decision byte — exactly where the session stream expects
    /// to take over. Returns null when the session stays on the relay.
    /// </summary>
    public static Stream ViewerNegotiate(Stream relay, CancellationToken ct,
        Action<string>? log = null, int answerTimeoutMs = 6000, int punchMs = 2000,
        Func<IPEndPoint, bool>? pathFilter = null)
    {
        log ??= _ => { };
        var p = new UdpP2P(true, log) { _pathFilter = pathFilter };
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            p.GatherAsync(800, ct).GetAwaiter().GetResult();
            var offer = p.Offer();
            var frame = new byte[3 + offer.Length];
            frame[0] = Marker;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1, 2), (ushort)offer.Length);
            offer.CopyTo(frame, 3);
            relay.Write(frame);
            relay.Flush();

            var answer = ReadFrame(relay, answerTimeoutMs, ct);   // 0 bytes = host declined
            if (answer.Length == 0)
            {
                log("p2p: host declined (relay kept)");
                // null means the session stays on the relay. The stream is positioned after the
                // host's empty frame.
                return null!;
            }
            var host = ParseOffer(answer) ?? throw new IOException(
                "p2p: the host answered something that is not an offer");
            // Our own token goes first because we are the viewer. The host mirrors this order in
            // HostNegotiate.
            p.SetPeer(p._token, host.Token);
            log($"p2p: local {Describe(p.LocalCandidates())} ↔ host {Describe(host.Candidates)}");

            var won = p.PunchAsync(host.Candidates, punchMs, untilConfirmed: true, ct).GetAwaiter().GetResult();
            if (!won)
            {
                // Keep is sent so the host stops probing and stays on the relay.
                WriteDecision(relay, DecisionKeep);
                log($"p2p: no UDP path in {punchMs} ms (strict NAT/firewall; heard host: {p._heardFrom?.ToString() ?? "nothing"}) → relay");
                return null!;
            }
            // The reply came FROM a live path: that is the honest one, not
            // necessarily the first thing heard.
            p._target = p._confirmed;
            WriteDecision(relay, DecisionUse);
            log($"p2p: UDP path to {p._target} in {sw.ElapsedMilliseconds} ms — session leaves the relay");
            var s = p.OpenStream();
            // Cleared so the finally does not dispose what the stream now owns.
            p = null!;   // ownership transferred to the stream
            return s;
        }
        finally { p?.Dispose(); }
    }

    /// <summary>
    /// Host half. Returns a null stream when the peer did not offer or the
    /// relay is on our own network: the caller continues the relay path
    /// unchanged with the returned decision. -1 means the connection ended.
    /// </summary>
    public static (Stream? Stream, int Decision) HostNegotiate(
        Stream relay, string relayHost, CancellationToken ct, Action<string>? log = null,
        Func<IPEndPoint, bool>? pathFilter = null)
    {
        log ??= _ => { };
        // The offer frame is read before Enabled is checked. A disabled host still consumes it, so
        // the relay stream stays aligned for the empty reply.
        var offer = ParseOffer(ReadFrame(relay, 10000, ct));
        if (!Enabled || offer == null)
        {
            // An empty frame tells the viewer we declined. The next relay byte is handed back as
            // the decision, or -1 when the relay ended.
            WriteFrame(relay, Array.Empty<byte>());
            return (null, ReadByte(relay, 10000, ct));
        }
        var p = new UdpP2P(false, log) { _pathFilter = pathFilter };
        try
        {
            p.GatherAsync(800, ct).GetAwaiter().GetResult();
            // "force" skips the same-network check and always answers with an offer.
            if (!Forced && p.SharesPublicIpWith(relayHost))
            {
                log("p2p: the relay is on our own network — declined (no gain)");
                WriteFrame(relay, Array.Empty<byte>());
                return (null, ReadByte(relay, 10000, ct));
            }
            // Both sides hash viewer token then host token, in that order. The host passes the
            // viewer's token first so both derive the same tag and conversation id.
            p.SetPeer(offer.Token, p._token);
            WriteFrame(relay, p.Offer());

            // Probe while the viewer punches; its decision ends the probing.
            using var punchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            int decision;
            try
            {
                // Not awaited: the probing runs in the background. Cancelling punchCts in the
                // finally stops it once the decision byte has been read or the read has failed.
                p.PunchAsync(offer.Candidates, 15000, untilConfirmed: false, punchCts.Token);
                decision = ReadByte(relay, 10000, ct);
            }
            finally { punchCts.Cancel(); }

            if (decision == DecisionKeep)
            {
                log($"p2p: viewer found no UDP path (heard viewer: {p._heardFrom?.ToString() ?? "nothing"}, acked by: {p._confirmed?.ToString() ?? "nothing"}) — relay kept");
                return (null, ReadByte(relay, 10000, ct));
            }
            // Any byte other than Use or Keep, including -1 at end of stream, ends the connection.
            if (decision != DecisionUse) return (null, -1);   // closed: caller ends

            // Prefer the address that acked one of our probes. Fall back to where the viewer's
            // probes came from when the host saw no ack.
            p._target = p._confirmed ?? p._heardFrom;
            if (p._target == null)
            {
                log("p2p: viewer chose UDP but none of its probes reached us — closing");
                return (null, -1);
            }
            var s = p.OpenStream();
            p = null!;
            // The decision the caller continues with is the first byte
            // that arrives over the new path.
            int verdict;
            // Ownership has moved to s, so a failure here must dispose s itself. The finally no
            // longer sees p.
            try { verdict = ReadByte(s, 10000, ct); }
            catch { s.Dispose(); throw; }
            if (verdict < 0) { s.Dispose(); return (null, -1); }
            log($"p2p: session on UDP via {((KcpStream)s).Remote} (relay left)");
            return (s, verdict);
        }
        finally { p?.Dispose(); }
    }

    public static bool WorthOffering(string? relayHost, Action<string>? log = null)
    {
        if (!Enabled) return false;
        if (Forced) return true;
        // No relay host, or a relay on this machine: "UDP" would be a
        // loopback path, and a cached answer from an earlier run must not
        // hide that.
        if (relayHost is null or "127.0.0.1" or "localhost" or "::1") return false;
        // Decide once per network and relay, not once per connection: the public
        // address does not change while the process runs. Memory only.
        if (DateTime.UtcNow < _worthCache.Until && _worthCache.Host == relayHost) return _worthCache.Value;
        var worth = true;
        try
        {
            using var p = new UdpP2P(false, log ?? (_ => { }));
            p.GatherAsync(800, CancellationToken.None).GetAwaiter().GetResult();
            worth = !p.SharesPublicIpWith(relayHost);
            (log ?? (_ => { }))($"p2p: {(worth ? "offered" : "not offered — the relay is on our own network")} (public {Describe(p._mapped)})");
        }
        catch { /* unjudgeable: offer as before */ }
        // A failed probe is cached as well, as "worth offering", for 10 minutes.
        _worthCache = (worth, DateTime.UtcNow.AddMinutes(10), relayHost);
        return worth;
    }

    // ---- Handshake wire ---------------------------------------------------

    static void WriteDecision(Stream relay, byte d)
    {
        relay.WriteByte(d);
        relay.Flush();
    }

    static void WriteFrame(Stream s, byte[] payload)
    {
        var f = new byte[2 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(f, (ushort)payload.Length);
        payload.CopyTo(f, 2);
        s.Write(f);
        s.Flush();
    }

    static T Bounded<T>(Stream s, int timeoutMs, CancellationToken ct, Func<T> read)
    {
        // 0 open, 1 finished, 2 timed out / cancelled. A stalled peer must
        // not be able to hold the negotiation past our budget, so the
        // deadline and a caller cancel both tear the stream down and the
        // read is convicted as failed. The state transition is the arbiter:
        // a read that loses the race to a torn-down stream cannot succeed.
        var state = 0;
        using var timer = new Timer(_ =>
        {
            // Disposing the stream is the only way to unblock a synchronous Read. A timeout
            // therefore ends the relay connection itself, not just this negotiation.
            if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                try { s.Dispose(); } catch { }
        }, null, timeoutMs, Timeout.Infinite);
        using var reg = ct.Register(() =>
        {
            if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                try { s.Dispose(); } catch { }
        });
        try
        {
            var result = read();
            // The timer or a cancel can win after read() has already returned. Its dispose has
            // then torn the stream down, so the result is discarded and the read counts as timed
            // out.
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                throw new IOException("p2p negotiation timed out");
            return result;
        }
        catch when (Volatile.Read(ref state) == 2)
        {
            throw new IOException("p2p negotiation timed out");
        }
    }

    static byte[] ReadFrame(Stream s, int timeoutMs, CancellationToken ct)
    {
        return Bounded(s, timeoutMs, ct, () =>
        {
            var len = new byte[2];
            ReadExact(s, len);
            var n = BinaryPrimitives.ReadUInt16BigEndian(len);
            // The 2-byte length allows up to 65535 bytes. Anything over 4096 is refused before
            // allocation.
            if (n > 4096) throw new IOException("p2p frame too large");
            var b = new byte[n];
            ReadExact(s, b);
            return b;
        });
    }

    static int ReadByte(Stream s, int timeoutMs, CancellationToken ct)
        => Bounded(s, timeoutMs, ct, () =>
        {
            var b = new byte[1];
            // Returns -1 at end of stream, so callers can tell it apart from a decision byte.
            return s.Read(b, 0, 1) != 1 ? -1 : b[0];
        });

    static void ReadExact(Stream s, byte[] b)
    {
        var got = 0;
        while (got < b.Length)
        {
            var r = s.Read(b, got, b.Length - got);
            if (r <= 0) throw new EndOfStreamException("relay closed during p2p negotiation");
            got += r;
        }
    }

    // ---- Offer ------------------------------------------------------------

    sealed record PeerOffer(byte[] Token, List<IPEndPoint> Candidates);

    byte[] Offer()
    {
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["v"] = 1,
            ["t"] = Convert.ToBase64String(_token),
            ["c"] = string.Join(';', LocalCandidates().Select(e => e.ToString())),
        });
    }

    static PeerOffer? ParseOffer(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            var token = Convert.FromBase64String(r.GetProperty("t").GetString() ?? "");
            // The token must be exactly 16 bytes because SetPeer copies 16 bytes per side into the
            // seed. An offer without usable candidates also parses as null.
            if (token.Length != 16) return null;
            var cand = ParseCandidates(r.TryGetProperty("c", out var c) ? c.GetString() : null);
            return cand.Count == 0 ? null : new PeerOffer(token, cand);
        }
        catch { return null; }
    }

    /// <summary>
    /// IPv4 unicast with a port only, loopback only under test, no
    /// duplicates, at most <see cref="MaxCandidates"/> entries.
    /// </summary>
    internal static List<IPEndPoint> ParseCandidates(string? s)
    {
        var list = new List<IPEndPoint>();
        foreach (var part in (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!IPEndPoint.TryParse(part, out var e)) continue;
            if (e.AddressFamily != AddressFamily.InterNetwork || e.Port == 0) continue;
            var b = e.Address.GetAddressBytes();
            // A first octet of 0, or 224 and above, is rejected as not unicast.
            if (b[0] == 0 || b[0] >= 224) continue;      // not unicast
            if (IPAddress.IsLoopback(e.Address) && !OfferLoopbackForTest) continue;
            // Duplicates are dropped. Parsing stops at MaxCandidates, so later entries are
            // ignored.
            if (!list.Contains(e)) list.Add(e);
            if (list.Count == MaxCandidates) break;
        }
        return list;
    }

    /// <summary>
    /// When two or more distinct public addresses of the peer share a /24 and
    /// a port, the addresses around them (three below the lowest to three
    /// above the highest, at most 12 new per group) are probed as well. The
    /// result is capped at 16 entries.
    /// </summary>
    internal static List<IPEndPoint> ExpandAddressPool(List<IPEndPoint> peer)
    {
        var add = new List<IPEndPoint>(peer);
        // Groups public addresses by /24 prefix and port. Only groups with at least two distinct
        // addresses are expanded.
        foreach (var g in peer.Where(e => !IsPrivate(e.Address))
            .GroupBy(e => (Net: BinaryPrimitives.ReadUInt32BigEndian(e.Address.GetAddressBytes()) >> 8, e.Port))
            .Where(g => g.Select(e => e.Address).Distinct().Count() >= 2))
        {
            var known = g.Select(e => e.Address.GetAddressBytes()[3]).ToList();
            // Host octets are clamped to 1..254, so .0 and .255 are never probed. At most 12 new
            // endpoints are added per group.
            for (int h = Math.Max(1, known.Min() - 3), cnt = 0;
                 h <= Math.Min(254, known.Max() + 3) && cnt < 12; h++)
            {
                var b = BitConverter.GetBytes((g.Key.Net << 8) | (uint)h);
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                var e = new IPEndPoint(new IPAddress(b), g.Key.Port);
                if (!add.Contains(e)) { add.Add(e); cnt++; }
            }
        }
        // The peer's own candidates come first in the list, so the cap of 16 only trims expanded
        // guesses.
        return add.Take(16).ToList();
    }

    static bool IsPrivate(System.Net.IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32)
            || (b[0] == 192 && b[1] == 168) || b[0] == 127
            || (b[0] == 100 && b[1] >= 64 && b[1] < 128)   // CGNAT
            || (b[0] == 169 && b[1] == 254);
    }

    List<IPEndPoint> LocalCandidates()
    {
        var port = ((IPEndPoint)_sock.LocalEndPoint!).Port;
        var list = new List<IPEndPoint>();
        // Mapped addresses go first. The Take below can then only drop LAN addresses, never a
        // server-reflexive one.
        lock (_mapped) list.AddRange(_mapped);   // server-reflexive first: it is the one the NAT accepts inbound on
        foreach (var (addr, mask) in DirectCandidates.LocalNetworks())
        {
            var e = new IPEndPoint(addr, port);
            if (!list.Contains(e)) list.Add(e);
        }
        if (OfferLoopbackForTest) list.Add(new IPEndPoint(IPAddress.Loopback, port));
        return list.Take(MaxCandidates).ToList();
    }

    static string Describe(IEnumerable<IPEndPoint> eps) => string.Join(",", eps);

    /// <summary>
    /// True when the relay is on our own network: it resolves to loopback,
    /// lies on one of our local subnets, or shares a /24 with one of our
    /// STUN-mapped public addresses. An unresolvable relay answers false
    /// (offer, as before).
    /// </summary>
    bool SharesPublicIpWith(string? relayHost)
    {
        if (string.IsNullOrWhiteSpace(relayHost)) return false;
        // The scheme and any path are not host part.
        if (relayHost.Contains("://") && Uri.TryCreate(relayHost, UriKind.Absolute, out var u)) relayHost = u.Host;
        IPAddress[] relay;
        try
        {
            if (IPAddress.TryParse(relayHost, out var lit)) relay = [lit];
            else
            {
                var t = Dns.GetHostAddressesAsync(relayHost);
                // A resolution slower than 1 s counts as "not our network", so the offer is still
                // made.
                if (!t.Wait(1000)) return false;
                relay = t.Result;
            }
        }
        catch { return false; }
        // Same machine or same LAN: the relay already is the short path.
        if (relay.Any(IPAddress.IsLoopback)
            || DirectCandidates.OnSameSubnet(relay.Where(r => r.AddressFamily == AddressFamily.InterNetwork).Select(r => new IPEndPoint(r, 1)), DirectCandidates.LocalNetworks()).Count > 0)
            return true;
        // Prefix24 is 0 for non-IPv4 addresses. The != 0 check keeps an IPv6 relay from matching
        // anything.
        lock (_mapped)
            return _mapped.Any(m => relay.Any(r => Prefix24(r) != 0 && Prefix24(r) == Prefix24(m.Address)));
    }

    // ---- STUN + punch -----------------------------------------------------

    void SetPeer(byte[] viewerToken, byte[] hostToken)
    {
        // The seed is 36 bytes: 4 magic, 16 viewer token, 16 host token.
        var seed = new byte[Magic.Length + 16 + 16];
        Magic.CopyTo(seed, 0); viewerToken.CopyTo(seed, Magic.Length); hostToken.CopyTo(seed, Magic.Length + 16);
        var tag = SHA256.HashData(seed).AsSpan(0, 8).ToArray();

        var opts = KcpOptions();
        // Conversation id is the first 4 tag bytes read little-endian, so both ends agree without
        // sending it. _conv is set before _tag: HandleAsync drops everything until _tag is
        // non-null, so a data datagram that passes the tag check finds _conv in place.
        _conv = new KcpConversation(new Transport(this), BinaryPrimitives.ReadInt32LittleEndian(tag), opts);
        _tag = tag;
    }

    /// <summary>
    /// Both ends build the conversation with the same tag-derived id before
    /// any data flows.
    /// </summary>
    static KcpConversationOptions KcpOptions()
    {
        // Equal windows on both sides; P3R_P2P_WND overrides (16..4096).
        var window = int.TryParse(Environment.GetEnvironmentVariable("P3R_P2P_WND"), out var w) && w is >= 16 and <= 4096
            ? w : 256;
        return new KcpConversationOptions
        {
            Mtu = 1200,
            SendWindow = window,
            ReceiveWindow = window,
            RemoteReceiveWindow = window,
            SendQueueSize = window * 2,
            ReceiveQueueSize = window * 2,
            UpdateInterval = 10,
            NoDelay = true,
            FastResend = 2,
            DisableCongestionControl = true,
            StreamMode = true,
            // Dead-link detection: a peer that vanishes without a close
            // marker would otherwise leave a receiver parked in
            // ReceiveAsync forever.
            KeepAliveOptions = new KcpKeepAliveOptions(2000, 10000),
        };
    }

    async Task GatherAsync(int budgetMs, CancellationToken ct)
    {
        var servers = Stun.Servers();
        if (servers.Length == 0) return;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        cts.CancelAfter(budgetMs);

        // Race: the first mapping is all we need, but keep sending to a few.
        foreach (var server in servers)
            _ = Task.Run(async () =>
            {
                try
                {
                    var colon = server.LastIndexOf(':');
                    var host = colon > 0 ? server[..colon] : server;
                    // The port defaults to 3478, the standard STUN port, when the entry has none
                    // or it does not parse.
                    var port = colon > 0 && int.TryParse(server[(colon + 1)..], out var p) ? p : 3478;
                    var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cts.Token).ConfigureAwait(false);
                    if (addrs.Length == 0) return;
                    var req = Stun.BuildRequest(out var txid);
                    // Each server gets its own transaction id. HandleAsync accepts only responses
                    // matching one of them.
                    lock (_stunTx) _stunTx.Add(txid);
                    var to = new IPEndPoint(addrs[0], port);
                    // Up to three requests per server, 200 ms apart, bounded by the 800 ms gather
                    // budget.
                    for (var i = 0; i < 3 && !cts.IsCancellationRequested; i++)
                    {
                        await _sock.SendToAsync(req, SocketFlags.None, to, cts.Token).ConfigureAwait(false);
                        await Task.Delay(200, cts.Token).ConfigureAwait(false);
                    }
                }
                catch { /* that server is unreachable; others may answer */ }
            });
        try
        {
            // Waits only for the first mapping, plus 120 ms for a second one to arrive.
            await _stunGot.Task.WaitAsync(cts.Token).ConfigureAwait(false);
            // Let a second server speak: two mappings for different
            // destinations is the symmetric-NAT signal.
            await Task.Delay(120, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        lock (_mapped)
        {
            // With no mapping the offer still carries LAN addresses, so punching within one
            // network can still succeed.
            if (_mapped.Count == 0)
            {
                _log("p2p: STUN gave no public address (UDP blocked?) — LAN candidates only");
                return;
            }
            if (_mapped.Distinct().Count() > 1)
                _log("p2p: NAT maps per destination " + Describe(_mapped) + " — punching may fail");
        }
    }

    async Task<bool> PunchAsync(List<IPEndPoint> peer, int budgetMs, bool untilConfirmed, CancellationToken ct)
    {
        peer = ExpandAddressPool(peer);
        if (_pathFilter is not null)
            peer = peer.Where(_pathFilter).ToList();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < budgetMs && !ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0)
        {
            // One round every 40 ms, so a 2000 ms budget is about 50 rounds of probes to every
            // candidate.
            foreach (var ep in peer) SendCtl(TProbe, ep);
            var heard = _heardFrom;
            // A peer that probed us from an address we did not have as a
            // candidate is reached on what it showed.
            if (heard != null && !peer.Contains(heard)) SendCtl(TProbe, heard);
            // The viewer stops at the first ack. The host passes untilConfirmed false and keeps
            // probing until its budget runs out or it is cancelled.
            if (untilConfirmed && _confirmed != null) return true;
            try { await Task.Delay(40, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        return _confirmed != null;
    }

    /// <summary>
    /// Control datagrams go out best-effort: a send that fails is not
    /// retried, the punch loop sends more.
    /// </summary>
    void SendCtl(byte type, IPEndPoint to)
    {
        var local = _tag;
        if (local == null || (BlockProbesForTest && type != TClose)) return;
        // A control datagram is 14 bytes: 13 header bytes plus the role byte.
        var buf = new byte[HeaderLen + 1];
        Magic.CopyTo(buf, 0); local.CopyTo(buf, 4); buf[12] = type;
        // Role byte: viewer 0, host 1. A probe or ack carrying our own role is an echo of
        // ourselves, for example via loopback, and is ignored on receive.
        buf[HeaderLen] = (byte)(_viewer ? 0 : 1);   // who-am-I: defeats loopback self-delivery
        try { _sock.SendTo(buf, to); } catch { }
    }

    // ---- Receive loop -----------------------------------------------------

    async Task ReceiveLoop()
    {
        // 2048 bytes holds a full KCP segment: Mtu 1200 plus the 13-byte header is 1213.
        var buf = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_life.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try { r = await _sock.ReceiveFromAsync(buf, SocketFlags.None, any, _life.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                // A transient ICMP error (a peer's port-unreachable) can
                // surface this way and must NOT kill the loop.
                try { await Task.Delay(5, _life.Token).ConfigureAwait(false); }
                catch { break; }
                continue;
            }
            try { await HandleAsync(buf.AsMemory(0, r.ReceivedBytes), (IPEndPoint)r.RemoteEndPoint).ConfigureAwait(false); }
            catch { }
        }
    }

    async ValueTask HandleAsync(ReadOnlyMemory<byte> d, IPEndPoint from)
    {
        var span = d.Span;
        // STUN is checked before the tag, so mapping responses arrive even before SetPeer.
        if (Stun.IsStun(span))
        {
            // Only a response to one of our own transactions counts.
            IPEndPoint? ep = null;
            lock (_stunTx)
                foreach (var tx in _stunTx)
                    if ((ep = Stun.ParseResponse(span, tx)) != null) break;
            if (ep == null) return;
            lock (_mapped) if (!_mapped.Contains(ep)) _mapped.Add(ep);
            _stunGot.TrySetResult();
            return;
        }
        var tag = _tag;
        if (tag == null || d.Length < HeaderLen || !span[..4].SequenceEqual(Magic) || !span.Slice(4, 8).SequenceEqual(tag))
            return;
        var type = span[12];
        // The path filter applies to probes and acks only. Data and close datagrams still need the
        // tag but are not filtered.
        if (type is TProbe or TAck && _pathFilter?.Invoke(from) == false)
            return;
        switch (type)
        {
            case TProbe:
                // Skips probes whose role byte matches ours or that lack one. Every accepted probe
                // is acked, but only the first sets _heardFrom.
                if (d.Length > HeaderLen && span[HeaderLen] != (_viewer ? 0 : 1))
                {
                    // The FIRST tag-verified probe from the other party wins.
                    if (_heardFrom == null) _heardFrom = from;
                    SendCtl(TAck, from);
                }
                break;
            case TAck:
                // Confirmation must come from the other party: an echo of our
                // own probe is not a confirmed path. Ports stay unchecked.
                if (d.Length > HeaderLen && span[HeaderLen] != (_viewer ? 0 : 1) && _confirmed == null) _confirmed = from;
                break;
            case TData:
                if (_conv != null) await _conv.InputPakcetAsync(d[HeaderLen..], _life.Token).ConfigureAwait(false);
                break;
            case TClose:
                // Only OUR path's close counts: a stray datagram from any
                // other host must not be able to end the session.
                if (_target != null && from.Equals(_target))
                    try { _peerClosed.Cancel(); } catch { }
                break;
        }
    }

    readonly CancellationTokenSource _peerClosed = new();

    async ValueTask SendDataAsync(Memory<byte> packet, CancellationToken ct)
    {
        var to = _target; var tag = _tag;
        // Before a target is chosen, data segments are silently dropped.
        if (to == null || tag == null) return;
        if (DropDataForTest > 0 && Random.Shared.NextDouble() < DropDataForTest)
            return;
        var need = HeaderLen + packet.Length;
        // The rented buffer may be larger than needed, so only the first need bytes are sent.
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(need);
        try
        {
            Magic.CopyTo(buf, 0); tag.CopyTo(buf, 4); buf[12] = TData;
            packet.CopyTo(buf.AsMemory(HeaderLen));
            await _sock.SendToAsync(buf.AsMemory(0, need), SocketFlags.None, to, ct).ConfigureAwait(false);
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
    }

    Stream OpenStream() => new KcpStream(this, _conv!);

    public void Dispose()
    {
        // The exchange makes Dispose run once, whether called from the stream, the owner or
        // ProcessExit.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Live.TryRemove(this, out _);
        // Give unsent bytes a short chance to reach the peer before teardown.
        if (_target != null && _conv is { } drain)
        {
            try
            {
                // Waits at most 500 ms, and only when bytes are still unflushed.
                if (drain.UnflushedBytes > 0)
                    Task.Run(() => drain.FlushAsync(CancellationToken.None).AsTask()).Wait(500);
            }
            catch { }
        }
        var to = _target;
        if (to != null)
            for (int i = 0; i < 3; i++)
                SendCtl(TClose, to);   // let an active peer stop immediately
        try { _conv?.SetTransportClosed(); } catch { }
        try { _conv?.Dispose(); } catch { }
        try { _life.Cancel(); } catch { }
        try { _sock.Dispose(); } catch { }   // last: the loops observe it
    }

    /// <summary>
    /// The /24 prefix of an IPv4 address, or 0 for anything else.
    /// </summary>
    internal static uint Prefix24(IPAddress a)
        => a.AddressFamily == AddressFamily.InterNetwork
            ? BinaryPrimitives.ReadUInt32BigEndian(a.GetAddressBytes()) >> 8
            : 0u;

    // ---- KCP transport and stream ----------------------------------------

    sealed class Transport : IKcpTransport
    {
        readonly UdpP2P _o;
        public Transport(UdpP2P o) => _o = o;
        public ValueTask SendPacketAsync(Memory<byte> packet, CancellationToken cancellationToken)
            => _o.SendDataAsync(packet, cancellationToken);
    }

    sealed class KcpStream : Stream
    {
        readonly UdpP2P _o;
        readonly KcpConversation _c;
        readonly SemaphoreSlim _write = new(1, 1);

        public KcpStream(UdpP2P o, KcpConversation c) { _o = o; _c = c; }
        public IPEndPoint? Remote => _o._target;

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override bool CanTimeout => true;
        int _readTimeout = Timeout.Infinite;
        /// <see cref="Stream.ReadTimeout"/>: a dead link then surfaces as an
        /// IOException instead of a forever-parked read.
        public override int ReadTimeout { get => _readTimeout; set => _readTimeout = value <= 0 ? Timeout.Infinite : value; }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// With a SynchronizationContext, the async op runs on the thread pool. Blocking on it in
        /// place could deadlock a context that resumes on the blocked thread.
        /// </summary>
        static T Sync<T>(Func<Task<T>> op) =>
            SynchronizationContext.Current != null
                ? Task.Run(op).GetAwaiter().GetResult()
                : op().GetAwaiter().GetResult();

        public override int Read(byte[] buffer, int offset, int count)
            => Sync(() => ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask());
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // An empty buffer returns at once without waiting on the conversation.
            if (buffer.Length == 0) return 0;
            // After a close marker, reads no longer wait. They hand over what is buffered and then
            // return 0.
            var peerClosed = _o._peerClosed.Token;
            if (peerClosed.IsCancellationRequested)
                return Drain(buffer.Span);

            CancellationTokenSource? timeout = _readTimeout == Timeout.Infinite ? null
                : new CancellationTokenSource(_readTimeout);
            using CancellationTokenSource? linked =
                timeout == null ? CancellationTokenSource.CreateLinkedTokenSource(ct, peerClosed)
                : CancellationTokenSource.CreateLinkedTokenSource(ct, peerClosed, timeout.Token);
            try
            {
                var received = await _c.ReceiveAsync(buffer, linked.Token).ConfigureAwait(false);
                // A closed transport reads as end of stream, not as an error.
                return received.TransportClosed ? 0 : received.BytesReceived;
            }
            catch (OperationCanceledException) when (peerClosed.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // The peer's close marker arrived: buffered bytes are still
                // valid stream data — hand them over BEFORE reporting EOF.
                return Drain(buffer.Span);
            }
            catch (OperationCanceledException) when (timeout?.IsCancellationRequested == true && !ct.IsCancellationRequested)
            {
                // An IOException, not silence: a stall must become a failure
                // the caller can route around or report.
                throw new IOException("P2P read timed out");
            }
            catch (ObjectDisposedException)
            {
                // A conversation disposed underneath the read is also reported as end of stream.
                return 0;
            }
            finally { timeout?.Dispose(); }
        }

        int Drain(Span<byte> buffer)
        {
            // Returns one buffered chunk, or 0 when nothing is left, which the caller sees as end
            // of stream.
            try { var rr = default(KcpConversationReceiveResult); return _c.TryReceive(buffer, out rr) ? rr.BytesReceived : 0; }
            catch { return 0; }
        }

        public override void Write(byte[] buffer, int offset, int count)
            => Sync(async () => { await WriteAsync(buffer.AsMemory(offset, count), CancellationToken.None).ConfigureAwait(false); return 0; });
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0) return;
            // Once the peer has closed, writes fail at once instead of queueing.
            if (_o._peerClosed.IsCancellationRequested)
                throw new IOException("P2P connection closed by the peer");
            // Serialises writers so segments from concurrent writes cannot interleave.
            await _write.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                bool ok;
                try { ok = await _c.SendAsync(buffer, ct).ConfigureAwait(false); }
                catch (ObjectDisposedException) { ok = false; }
                if (!ok) throw new IOException("P2P connection closed");
            }
            finally { _write.Release(); }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the stream disposes the whole UdpP2P: socket, conversation and receive
            // loop.
            if (disposing) _o.Dispose();   // ends the conversation and the path
            base.Dispose(disposing);
        }
    }
}
