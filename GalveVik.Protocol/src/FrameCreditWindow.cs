using System;
using System.Collections.Generic;

namespace GalveVik.Protocol;

/// <summary>
/// Host-side ack window. It caps the frames in flight to the viewer at the ack depth, so
/// the encode rate follows the measured viewer service rate. A frame ships while there is
/// capacity. Once the window is full the host holds until an ack frees a credit. Acks are
/// cumulative. Frames shipped with countsAgainstWindow=false (stats-delivery frames the
/// viewer never acks) take no credit.
///
/// The window stays off until the viewer first acks. A hold that lasts past the stall
/// release is let go. The release is at least <see cref="StallReleaseMs"/>, 3x the
/// viewer's last render+copy cost and 2x the smoothed ack latency, and at most
/// <see cref="MaxStallReleaseMs"/>. After <see cref="MaxConsecutiveStallReleases"/>
/// releases without an advancing ack, the window turns off and the host encodes freely
/// until acks resume. Callers snapshot <see cref="TakeStats"/> per second for the bench.
/// Thread-safe (locks internally).
/// </summary>
public sealed class FrameCreditWindow
{
    public const int DefaultWindow = 3;
    public const long DefaultStallReleaseMs = 1000;
    public const int MaxConsecutiveStallReleases = 5;

    /// <summary>Upper clamp on HOLD durations so the stall gate stays responsive even when
    /// the viewer reports a large render cost.</summary>
    public const long MaxStallReleaseMs = 10_000;

    private readonly object _gate = new();
    private readonly int _window;
    private readonly long _stallReleaseMs;

    private bool _active;
    private bool _everAcked;
    private bool _anyShipped;
    private uint _lastShipped;
    private uint _lastAcked;
    private int _consecutiveReleases;

    // Ship times of outstanding (unacked) frames, keyed by frame id, used for the
    // cumulative-ack latency estimate.
    private const int MaxShipTimes = 128;
    private readonly Queue<(uint Frame, long AtMs)> _shipTimes = new();

    // Frame ids of shipped frames that count against the window and that the cumulative
    // ack has not yet passed; their count is the credit in use. Stats-delivery frames are
    // NOT counted: the viewer never acks them, so counting one would strand a window slot.
    private const int MaxCostly = 4096;
    private readonly Queue<uint> _costly = new();

    // Telemetry, reset by TakeStats.
    private int _acks;
    private int _holdEpisodes;
    private int _stallReleases;
    private long _heldMs;
    private readonly List<int> _ackLatencies = new();
    private long _fullSinceMs = -1;
    private long _heldFromMs = -1;
    private ushort _lastRenderMs;
    private ushort _lastPending;
    private long _lastAckMs = -1;
    private double _ackLatencyEma = -1;

    public FrameCreditWindow(int window = DefaultWindow, long stallReleaseMs = DefaultStallReleaseMs)
    {
        _window = window;
        // Floor of 100 ms: a zero or negative setting would otherwise release every hold on its
        // first check.
        _stallReleaseMs = Math.Max(100, stallReleaseMs);
    }

    public int Window => _window;
    public long StallReleaseMs => _stallReleaseMs;

    /// <summary>False until the viewer proves it acks — the host then encodes freely.</summary>
    public bool Active { get { lock (_gate) return _active; } }

    public int InFlight { get { lock (_gate) return InFlightLocked(); } }

    /// <summary>
    /// Returns to the state before any ack: window off, no frames tracked, telemetry cleared.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _active = false;
            _everAcked = false;
            _anyShipped = false;
            _lastShipped = 0;
            _lastAcked = 0;
            _fullSinceMs = -1;
            _heldFromMs = -1;
            _lastAckMs = -1;
            _consecutiveReleases = 0;
            _shipTimes.Clear();
            _costly.Clear();
            _acks = 0;
            _holdEpisodes = 0;
            _stallReleases = 0;
            _heldMs = 0;
            _ackLatencies.Clear();
            _lastRenderMs = 0;
            _lastPending = 0;
            _ackLatencyEma = -1;
        }
    }

    /// <summary>Records a frame shipped to the viewer (occupies one credit until acked;
    /// <paramref name="countsAgainstWindow"/>=false for stats-delivery frames the viewer
    /// never acks).</summary>
    public void OnShipped(uint frameId, long nowMs, bool countsAgainstWindow = true)
    {
        lock (_gate)
        {
            _lastShipped = frameId;
            _anyShipped = true;
            _shipTimes.Enqueue((frameId, nowMs));
            while (_shipTimes.Count > MaxShipTimes) _shipTimes.Dequeue();
            if (countsAgainstWindow)
            {
                _costly.Enqueue(frameId);
                while (_costly.Count > MaxCostly) _costly.Dequeue();
            }
        }
    }

    /// <summary>Records a viewer ack; returns true when the window was full and the ack
    /// freed a credit (the ack is the event a held frame waits for). Ignores stale and
    /// non-advancing acks.</summary>
    public bool OnAck(uint frameId, ushort renderMs, ushort pending, long nowMs)
    {
        lock (_gate)
        {
            // Fullness is sampled before this ack retires anything, so the return value reports
            // whether this ack opened a slot. Before the first ack _active is false, so that ack
            // never reports a freed credit.
            var wasFull = _active && _window > 0 && InFlightLocked() >= _window;
            _acks++;
            _lastRenderMs = renderMs;
            _lastPending = pending;
            // Render cost, pending count and ack time update even for stale acks, so the stall
            // release and stats follow the newest viewer report.
            _lastAckMs = nowMs;

            // Duplicate or older ids, compared wrap-aware, change no window state. Before any ack,
            // any id is accepted.
            if (_everAcked && !IsNewer(frameId, _lastAcked)) return false;

            _lastAcked = frameId;

            // An ack beyond the last shipped frame is clamped to it: acks stay monotonic
            // against frames we actually sent.
            if (_anyShipped && IsNewer(_lastAcked, _lastShipped))
                _lastAcked = _lastShipped;

            _everAcked = true;
            _active = true;
            // Any advancing ack clears the release run, so only releases with no progress between
            // them shut the window. Setting _active here also turns pacing back on after a stall
            // shutdown.
            _consecutiveReleases = 0;

            // Everything up to the cumulative ack is received.
            while (_shipTimes.Count > 0 && !IsNewer(_shipTimes.Peek().Frame, _lastAcked))
            {
                var (f, at) = _shipTimes.Dequeue();
                // A latency sample is taken only when the acked id itself still has a ship time.
                // Frames the cumulative ack skips past are dropped without one. EMA weight 0.2: an
                // average of 100 ms and a new 200 ms sample give 120 ms.
                if (f == _lastAcked)
                {
                    var lat = Math.Max(0, nowMs - at);
                    if (_ackLatencies.Count < MaxCostly) _ackLatencies.Add((int)Math.Min(lat, int.MaxValue));
                    _ackLatencyEma = _ackLatencyEma < 0 ? lat : _ackLatencyEma * 0.8 + lat * 0.2;
                }
            }

            // Retire counted frames the cumulative ack has passed (wrap-safe at u32).
            while (_costly.Count > 0 && !IsNewer(_costly.Peek(), _lastAcked))
                _costly.Dequeue();

            // Uses the strict window. The extra input credit from ShouldHold does not count here.
            var full = _window > 0 && InFlightLocked() >= _window;
            if (!full)
            {
                EndHoldLocked(nowMs);
            }
            else if (_fullSinceMs >= 0)
            {
                _fullSinceMs = nowMs; // acks are flowing — restart the stall timer
            }

            // True only on the full-to-not-full transition, once per freed slot.
            return wasFull && !full;
        }
    }

    /// <summary>True while the window is full. Also advances the stall timer and, once
    /// stalled past max(<see cref="StallReleaseMs"/>, 3×last viewer render+copy,
    /// 2×smoothed ack latency) (clamped to <see cref="MaxStallReleaseMs"/>), releases the
    /// hold and — if that repeats — turns the window off so a broken ack path can't hang
    /// the host.
    /// </summary>
    public bool ShouldHold(long nowMs, bool inputCredit = false)
    {
        lock (_gate)
        {
            // Nothing is held before the first ack, after a stall shutdown, or when the window is
            // zero or less.
            if (!_active || _window <= 0) return false;

            // Input-priority budget: one extra credit for the post-input frame, so pointer
            // pixels can ship without waiting for a lagging-viewer ack. Once that extra
            // frame is outstanding the window is strict again.
            if (InFlightLocked() < _window + (inputCredit ? 1 : 0))
            {
                EndHoldLocked(nowMs);
                return false;
            }

            // The first full check of an episode starts both timers. Acks restart _fullSinceMs,
            // but only TakeStats moves _heldFromMs, so held time survives a stall-timer restart.
            if (_fullSinceMs < 0)
            {
                _fullSinceMs = nowMs;
                _heldFromMs = nowMs;
                _holdEpisodes++;
            }

            // The release must scale with the viewer's own service time: 3x the viewer's
            // last reported render+copy ms keeps holds short when the viewer is fast and
            // long enough when it is slow (clamped to 10s).
            var releaseMs = Math.Max(_stallReleaseMs, 3L * _lastRenderMs);
            // Keep the stall release at least twice the smoothed ack latency, so the
            // escape doesn't fire while acks are merely slow.
            if (_ackLatencyEma > 0) releaseMs = Math.Max(releaseMs, (long)(2 * _ackLatencyEma));
            // Example: base 1000 ms with render 500 gives 1500. An EMA of 900 raises it to 1800. A
            // render of 5000 gives 15000, which is clamped to 10000.
            releaseMs = Math.Min(MaxStallReleaseMs, releaseMs);
            if (nowMs - _fullSinceMs < releaseMs) return true;

            // The held frame must ship (a broken viewer must not hang the host).
            EndHoldLocked(nowMs);
            _stallReleases++;
            // After five releases in a row with no advancing ack, pacing stops until an advancing
            // ack sets _active again.
            if (++_consecutiveReleases >= MaxConsecutiveStallReleases)
            {
                _active = false; // no acks coming at all — stop pacing
                _consecutiveReleases = 0;
            }

            return false;
        }
    }

    /// <summary>Snapshot + reset the per-second telemetry (bench).</summary>
    public FrameCreditStats TakeStats(long nowMs)
    {
        lock (_gate)
        {
            // Hold time still in progress counts toward this snapshot, but the hold
            // episode keeps going so the next second extends it.
            var held = _heldMs;
            if (_fullSinceMs >= 0) held += Math.Max(0, nowMs - _heldFromMs);
            // Moving the start to now keeps the next snapshot or EndHoldLocked from counting this
            // stretch twice.
            if (_fullSinceMs >= 0) _heldFromMs = nowMs;

            _ackLatencies.Sort();
            // Nearest-rank percentile over sorted samples. With 10 samples, p50 is index 5 and p95
            // is index 9. With no samples it returns 0.
            int P(double p) => _ackLatencies.Count == 0
                ? 0
                : _ackLatencies[(int)Math.Min(_ackLatencies.Count - 1, Math.Floor(p * _ackLatencies.Count))];

            var s = new FrameCreditStats(
                _active, _window, InFlightLocked(), _acks,
                P(0.50), P(0.95), _ackLatencies.Count == 0 ? 0 : _ackLatencies[^1],
                _holdEpisodes, held, _stallReleases,
                _lastRenderMs, _lastPending,
                _lastAckMs < 0 ? -1 : nowMs - _lastAckMs);

            _acks = 0;
            _holdEpisodes = 0;
            _stallReleases = 0;
            _heldMs = 0;
            _ackLatencies.Clear();
            return s;
        }
    }

    /// <summary>
    /// While the window is off, in-flight reads zero even though _costly may still hold ids.
    /// </summary>
    private int InFlightLocked() => _active ? _costly.Count : 0;

    private void EndHoldLocked(long nowMs)
    {
        if (_fullSinceMs < 0) return;
        _heldMs += Math.Max(0, nowMs - _heldFromMs);
        _fullSinceMs = -1;
        _heldFromMs = -1;
    }

    /// <summary>
    /// Serial-number order: a is newer when it leads b by less than half the u32 range. So 0 is
    /// newer than 0xFFFFFFFF, and equal ids are never newer.
    /// </summary>
    private static bool IsNewer(uint a, uint b) => a != b && (uint)(a - b) < 0x80000000u;
}

/// <summary>Per-window ack-window snapshot for the bench.</summary>
public readonly record struct FrameCreditStats(
    bool Active,
    int Window,
    int InFlight,
    int Acks,
    int AckLatencyP50Ms,
    int AckLatencyP95Ms,
    int AckLatencyMaxMs,
    int HoldEpisodes,
    long HeldMs,
    int StallReleases,
    ushort ViewerRenderMs,
    ushort ViewerPending,
    long MsSinceLastAck)
{
    /// <summary>
    /// Shows the full line when the window is on or any ack arrived this period. Otherwise it shows
    /// a short off notice.
    /// </summary>
    public override string ToString() => Active || Acks > 0
        ? $"ack-window {InFlight}/{Window} acks={Acks} lat p50={AckLatencyP50Ms}ms p95={AckLatencyP95Ms}ms max={AckLatencyMaxMs}ms " +
          $"holds={HoldEpisodes} held={HeldMs}ms stallReleases={StallReleases} viewerRender={ViewerRenderMs}ms viewerPending={ViewerPending}" +
          (Active ? "" : " (OFF: viewer stopped acking)")
        : "ack-window off (viewer not acking)";
}
