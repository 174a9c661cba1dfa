using System;
using System.Threading;

namespace GalveVik.Protocol;

/// <summary>
/// Detects "stuck" WebSocket connections on the viewer side: no frames have arrived from the host
/// in `StuckGapSeconds` — but the socket still reports Open.
/// The single-flight controller keeps emitting REQ_F forever in that state. The fix is to detect the lock
/// and force-close so the controller's reconnect loop can start fresh.
///
/// Frame-arrival is recorded from the receive loop in a lock-free manner.
/// </summary>
public sealed class ConnectionHealthMonitor
{
    public enum Quality
    {
        Unknown,
        Good,    // we have fresh frames AND the recent FPS is decent
        Fair,    // we have fresh frames but bandwidth/FPS is low
        Poor,    // last frame is older than `PoorGapSeconds` but not yet stuck
        Stuck,   // last frame is older than `StuckGapSeconds` — socket appears dead
    }

    /// <summary>
    /// Zero means no frame has arrived since construction or the last Reset.
    /// </summary>
    private long _lastFrameTicks;
    private long _connectionStartedTicks;

    public double StuckGapSeconds { get; set; } = 5.0;
    public double PoorGapSeconds { get; set; } = 3.0;
    public double FairGapSeconds { get; set; } = 1.0;
    public double GoodFpsThreshold { get; set; } = 10.0;
    public double FairFpsThreshold { get; set; } = 5.0;
    public double GracePeriodSeconds { get; set; } = 3.0;  // no classification during the first 3 s after a connection

    public ConnectionHealthMonitor()
    {
        _connectionStartedTicks = DateTime.UtcNow.Ticks;
        // Until the first frame, the gap is measured from construction or Reset time.
        _lastFrameTicks = 0;
    }

    /// <summary>
    /// Reset the timer — call when a new connection is about to start (right before sending REQ_F).
    /// Until the first frame arrives the monitor will keep classifying as "Unknown" during a short grace
    /// window (the `GracePeriodSeconds` after _connectionStartedTicks).
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _connectionStartedTicks, DateTime.UtcNow.Ticks);
        // Both fields are written separately, so a concurrent Classify may see the new start with
        // the old last-frame value for one call.
        Interlocked.Exchange(ref _lastFrameTicks, 0);
    }

    /// <summary>Record the arrival of any data frame from the host — call from the receive loop.</summary>
    public void NoteFrameArrived() => Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);

    /// <summary>Classify the connection given the current FPS.</summary>
    public Quality Classify(double recentFps)
    {
        var now = DateTime.UtcNow.Ticks;
        var connStarted = Interlocked.Read(in _connectionStartedTicks);
        var lastFrame = Interlocked.Read(in _lastFrameTicks);

        // Ticks are 100 ns, so 10,000,000 ticks make one second. Example: a 35,000,000-tick gap is
        // 3.5 s.
        var gapSec = lastFrame > 0
            ? (now - lastFrame) / (double)TimeSpan.TicksPerSecond
            : (now - connStarted) / (double)TimeSpan.TicksPerSecond;

        // With the defaults, no frame for 3 s after start is Stuck directly, skipping Poor,
        // because grace and stuck share the same no-frame test.
        if (lastFrame == 0 && gapSec < GracePeriodSeconds)
            return Quality.Unknown;  // just-started connection — give it a grace window

        if (gapSec >= StuckGapSeconds || (lastFrame == 0 && gapSec >= GracePeriodSeconds))
            return Quality.Stuck;

        // Checks run worst-first, so a low FPS alone downgrades a fresh connection. Example: a gap
        // of 0.2 s at 4 fps is Poor.
        if (gapSec >= PoorGapSeconds || recentFps < FairFpsThreshold)
            return Quality.Poor;

        if (gapSec >= FairGapSeconds || recentFps < GoodFpsThreshold)
            return Quality.Fair;

        return Quality.Good;
    }

    /// <summary>Seconds elapsed since the last frame we saw — useful for "stats.gap_seconds" reporting.</summary>
    public double SecondsSinceLastFrame
    {
        get
        {
            var now = DateTime.UtcNow.Ticks;
            var lastFrame = Interlocked.Read(in _lastFrameTicks);
            if (lastFrame > 0)
                return (now - lastFrame) / (double)TimeSpan.TicksPerSecond;
            var connStarted = Interlocked.Read(in _connectionStartedTicks);
            return (now - connStarted) / (double)TimeSpan.TicksPerSecond;
        }
    }

    /// <summary>
    /// Unknown and any unlisted value share the "evaluating" label.
    /// </summary>
    public static string Label(Quality q) => q switch
    {
        Quality.Good => "🟢 conexão boa",
        Quality.Fair => "🟡 conexão razoável",
        Quality.Poor => "🟠 conexão lenta",
        Quality.Stuck => "🔴 sem frames do servidor",
        Quality.Unknown or _ => "⚪ avaliando…",
    };
}
