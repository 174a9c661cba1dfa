using System;
using System.Collections.Generic;
using System.Linq;

namespace GalveVik.Protocol;

/// <summary>
/// Decides, per session, whether the screen content is "mostly static" (a document, a chat window),
/// "mixed"/"motion-heavy" (video playback, scrolling), or something in the middle. The decision is
/// based on the recent mean of the per-frame `changed_tiles / total_tiles` ratio — a single observation
/// is too noisy because of randomness in JPEG/VP9 vs DXGI busy-state.
///
/// Decisions are intentionally *slow* to change: a new class is adopted only after
/// `ConsecutiveFramesToSwitch` frames in a row point to it, because flipping back and forth
/// would cause visible quality drops.
/// </summary>
public sealed class ContentTypeDetector
{
    public enum ContentClass
    {
        /// <summary>
        /// Static means an average changed ratio of at most StaticTileChangedPct (default 10 %);
        /// Motion means at least MotionTileChangedPct (default 60 %).
        /// </summary>
        Static,   // >= 90 % tiles unchanged, e.g. a document or chat window
        Mixed,    // some scroll/type activity, not pure motion
        Motion,   // >= 60 % tiles changed, e.g. a video or a game
    }

    public double MotionTileChangedPct { get; set; } = 0.60;
    public double StaticTileChangedPct { get; set; } = 0.10;
    public int WindowSize { get; set; } = 30;          // frames to average over
    public int ConsecutiveFramesToSwitch { get; set; } = 5;

    private readonly Queue<double> _ratios = new();
    private double _sum = 0.0;

    /// <summary>
    /// A new detector starts as Static until the window is half full and a switch is confirmed.
    /// </summary>
    private ContentClass _current = ContentClass.Static;
    private ContentClass _candidate = ContentClass.Static;
    private int _candidateStreak = 0;

    /// <summary>
    /// Observe one frame. Call after every tiled-frame is decoded. Returns true if the recommended
    /// class changed with this observation (caller may want to bump FPS / quality immediately).
    /// </summary>
    public bool Observe(int totalTiles, int changedTiles)
    {
        // Frames with no tiles are ignored and do not enter the window.
        if (totalTiles <= 0) return false;
        var ratio = (double)changedTiles / totalTiles;
        _ratios.Enqueue(ratio);
        _sum += ratio;
        while (_ratios.Count > WindowSize) _sum -= _ratios.Dequeue();
        // With the default window of 30, classification starts after 15 observations.
        if (_ratios.Count < WindowSize / 2) return false;  // not enough data yet

        var avg = _sum / _ratios.Count;
        var target = avg >= MotionTileChangedPct ? ContentClass.Motion :
                     avg <= StaticTileChangedPct ? ContentClass.Static : ContentClass.Mixed;

        // Any frame that agrees with the current class resets the streak, so a switch needs
        // uninterrupted agreement.
        if (target == _current)
        {
            _candidate = _current;
            _candidateStreak = 0;
            return false;
        }

        if (target == _candidate)
        {
            _candidateStreak++;
            if (_candidateStreak >= ConsecutiveFramesToSwitch)
            {
                _current = _candidate;
                _candidateStreak = 0;
                return true;
            }
        }
        else
        {
            // The first frame pointing to a new target counts as 1. With the default of 5, the
            // switch happens on the fifth consecutive frame.
            _candidate = target;
            _candidateStreak = 1;
        }
        return false;
    }

    public ContentClass Current => _current;

    /// <summary>Mean change ratio over the recent window — for logging.</summary>
    public double AverageChangeRatio => _ratios.Count == 0 ? 0.0 : _sum / _ratios.Count;

    /// <summary>Recommend a codec by class. Static/Mixed ⇒ tiles (best quality), Motion ⇒ H264.</summary>
    public string RecommendedCodec => _current == ContentClass.Motion ? "h264" : "tiles";
}
