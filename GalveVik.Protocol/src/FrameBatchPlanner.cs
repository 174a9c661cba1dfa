using System;
using System.Collections.Generic;
using System.Linq;

namespace GalveVik.Protocol;

/// <summary>
/// Client-side render plan for a TiledFrameBatch.
///
/// The server decides *what* to send; this decides *how much of it to paint*. The point is to
/// mutate the backbuffer less and to present fewer intermediate frames when the on-screen content
/// didn't change between them:
///
/// * Tile runs are coalesced: a tile whose rect is entirely covered by LATER tiles of the same
///   run is dropped outright. Net: paint ops become proportional to the screen's CHANGED area,
///   not to the frame count × full-frame size.
/// * H264 runs become one step whose frames are applied in order and only the last is painted.
///
/// Invariants:
/// * A tile is dropped only when later same-run tiles cover its whole rect (opaque overwrite),
///   so the kept set paints exactly the same pixels as painting them all in order.
/// * Keyframes, H264 runs, dimension changes and pointer-copy frames cut a tile run.
/// </summary>
public sealed class RenderStep
{
    public bool IsH264 { get; private init; }

    // Tile step: one backbuffer pass painting every kept tile in order.
    public uint Width { get; private init; }
    public uint Height { get; private init; }
    public bool StartsWithKeyframe { get; private init; }
    public IReadOnlyList<Tile> Tiles { get; private init; } = Array.Empty<Tile>();
    public int DroppedTiles { get; private init; }

    // H264 run: frames in server order; caller applies the chain and paints only the last one.
    public IReadOnlyList<TiledFrameMessage> H264Frames { get; private init; } =
        Array.Empty<TiledFrameMessage>();
    public bool BlitLastOnly => IsH264;

    public uint LastFrameId { get; private init; }
    public int FrameCount { get; private init; }
    public int DroppedFrames { get; private init; }

    internal static RenderStep TilesStep(uint w, uint h, bool keyframe, IReadOnlyList<Tile> tiles,
        uint lastId, int frames, int droppedTiles, int droppedFrames) =>
        new()
        {
            IsH264 = false,
            Width = w,
            Height = h,
            StartsWithKeyframe = keyframe,
            Tiles = tiles,
            LastFrameId = lastId,
            FrameCount = frames,
            DroppedTiles = droppedTiles,
            DroppedFrames = droppedFrames,
        };

    /// <summary>
    /// run must be non-empty, because its last frame supplies LastFrameId.
    /// </summary>
    internal static RenderStep H264(IReadOnlyList<TiledFrameMessage> run, int droppedFrames) =>
        new()
        {
            IsH264 = true,
            H264Frames = run,
            LastFrameId = run[run.Count - 1].FrameId,
            FrameCount = run.Count,
            DroppedFrames = droppedFrames,
        };
}

public static class FrameBatchPlanner
{
    /// <summary>Tile-painting video frames: keyframe and delta.</summary>
    public static bool IsTileVideo(FrameType t) => t == FrameType.Keyframe || t == FrameType.Delta;
    /// <summary>H.264 frames: a decoder-state chain that only the scanout matters for, so a run
    /// plans as ONE step painting only its last frame.</summary>
    public static bool IsH264Video(FrameType t) => t == FrameType.H264Keyframe || t == FrameType.H264Delta;
    public static bool IsVideo(FrameType t) => IsTileVideo(t) || IsH264Video(t);

    /// <summary>
    /// Plan a whole video batch. Walks maximal same-kind runs: a tile run is cut at the next
    /// keyframe, at a different tile canvas size, or at a pointer-copy frame (which references an
    /// off-screen source and must paint in order); every maximal video run becomes exactly one
    /// <see cref="RenderStep"/>, H264 runs atomic. Output steps are in server frame order.
    /// Throws on a non-video frame in the batch.
    /// </summary>
    public static IReadOnlyList<RenderStep> Plan(IReadOnlyList<TiledFrameMessage> frames)
    {
        var steps = new List<RenderStep>();
        if (frames.Count == 0) return steps;
        // All frames are validated first, so a bad frame throws before any step is built.
        for (int i = 0; i < frames.Count; i++)
            if (!IsVideo(frames[i].Type))
                throw new ArgumentException($"FrameBatchPlanner: non-video frame {frames[i].Type} in batch", nameof(frames));

        // Start at the LAST keyframe: frames before it skip their backbuffer work but still
        // count toward the first step's dropped-frame credit.
        int lastKeyframe = 0;
        // Only tile keyframes count. With none, lastKeyframe stays 0 and every frame is planned.
        for (int i = frames.Count - 1; i >= 0; i--)
            if (frames[i].Type == FrameType.Keyframe) { lastKeyframe = i; break; }
        // For example, with 8 frames and tile keyframes at 2 and 5, frames 0..4 are skipped and
        // the first step reports 5 dropped frames.
        int missed = lastKeyframe;

        int k = lastKeyframe;
        while (k < frames.Count)
        {
            var head = frames[k];
            int runEnd = k + 1;
            // H264 keyframes do not cut an H264 run; only a tile frame ends it.
            if (IsH264Video(head.Type))
            {
                // Maximal H264 run: every frame is fed to the decoder in order; only the last
                // frame's picture is painted.
                while (runEnd < frames.Count && IsH264Video(frames[runEnd].Type)) runEnd++;
                var run = new List<TiledFrameMessage>(runEnd - k);
                for (int i = k; i < runEnd; i++) run.Add(frames[i]);
                steps.Add(RenderStep.H264(run, missed));
                k = runEnd;
                // The skipped-frame credit goes to the first step only.
                missed = 0;
                continue;
            }
            // The head itself may be a keyframe or a pointer-copy frame. Only later frames of
            // those kinds cut the run.
            while (runEnd < frames.Count && IsTileVideo(frames[runEnd].Type) &&
                   frames[runEnd].Width == head.Width && frames[runEnd].Height == head.Height &&
                   frames[runEnd].Type != FrameType.Keyframe &&
                   !CopyRectTile.HasCopy(frames[runEnd])) runEnd++;
            // runEnd is at least k+1, so the loop always advances.
            steps.Add(CoalesceTiles(frames, k, runEnd, missed));
            k = runEnd;
            missed = 0;
        }
        return steps;
    }

    /// <summary>
    /// Within a tile run, drop every tile whose rect is fully covered by later tiles of the same
    /// run. Iterating latest-to-earliest against the kept later rects finds exactly the invisible
    /// tiles.
    /// </summary>
    private static RenderStep CoalesceTiles(IReadOnlyList<TiledFrameMessage> frames,
                                           int from, int to, int droppedFrames)
    {
        var head = frames[from];
        uint w = head.Width, h = head.Height;
        var all = new List<Tile>();
        // Tiles are gathered in frame order, then in-frame order, so a later entry paints over
        // earlier ones.
        for (int i = from; i < to; i++)
            foreach (var t in frames[i].Tiles)
                // invalid or out-of-bounds tiles never count
                if (t.JpegData.Length > 0 && t.Width > 0 && t.Height > 0 && t.X + t.Width <= w && t.Y + t.Height <= h)
                    all.Add(t);

        var keepReversed = new List<Tile>(all.Count);
        int dropped = 0;
        // Cell-binned later-tile lookup: a linear rescan of every later kept tile would be
        // O(n²) overall.
        var grid = new CoverGrid(all);
        var candidates = new List<Tile>();
        // Walk from last to first. Every dropped later tile is already covered by kept tiles after
        // it, so testing against kept tiles alone matches testing against all later tiles.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            grid.Candidates(all[i], keepReversed, candidates);
            if (IsCovered(all[i], candidates)) dropped++;
            else
            {
                // The grid stores the index the tile is about to take in keepReversed, so Add must
                // run before the list append.
                grid.Add(all[i], keepReversed.Count);
                keepReversed.Add(all[i]);
            }
        }
        // Restore server paint order.
        keepReversed.Reverse();

        return RenderStep.TilesStep(w, h, head.Type == FrameType.Keyframe, keepReversed,
            frames[to - 1].FrameId, frames: to - from, droppedTiles: dropped, droppedFrames);
    }

    /// <summary>True when t's rect lies entirely inside the union of the later rects
    /// (exact subtraction — robust to partially overlapping rows, not just containment).</summary>
    public static bool IsCovered(Tile t, List<Tile> later)
    {
        // The uncovered part of t, kept as disjoint half-open rects.
        var remaining = new List<(int X0, int Y0, int X1, int Y1)>
            { (t.X, t.Y, t.X + t.Width, t.Y + t.Height) };
        var next = new List<(int, int, int, int)>();
        foreach (var l in later)
        {
            int lx0 = l.X, ly0 = l.Y, lx1 = l.X + l.Width, ly1 = l.Y + l.Height;
            // Skip later rects that miss t entirely.
            if (lx1 <= t.X || lx0 >= t.X + t.Width || ly1 <= t.Y || ly0 >= t.Y + t.Height) continue;
            next.Clear();
            foreach (var r in remaining)
            {
                if (lx1 <= r.X0 || lx0 >= r.X1 || ly1 <= r.Y0 || ly0 >= r.Y1) { next.Add(r); continue; }
                // cut r by l into up to 4 pieces (top / bottom / left / right of the overlap)
                if (ly0 > r.Y0) next.Add((r.X0, r.Y0, r.X1, ly0));
                // Top and bottom strips span the full width, while left and right strips cover
                // only the overlap's rows, so pieces never overlap. For example, r=(0,0,10,10) cut
                // by l=(3,3,6,6) gives (0,0,10,3), (0,6,10,10), (0,3,3,6) and (6,3,10,6).
                if (ly1 < r.Y1) next.Add((r.X0, ly1, r.X1, r.Y1));
                int cy0 = Math.Max(r.Y0, ly0), cy1 = Math.Min(r.Y1, ly1);
                if (lx0 > r.X0) next.Add((r.X0, cy0, lx0, cy1));
                if (lx1 < r.X1) next.Add((lx1, cy0, r.X1, cy1));
            }
            (remaining, next) = (next, remaining);
            if (remaining.Count == 0) return true;
        }
        return remaining.Count == 0;
    }

    /// <summary>
    /// Uniform cell index over a tile run: per-tile "later tiles that might overlap me" becomes a
    /// bucket walk instead of a rescan of every kept tile.
    /// </summary>
    private sealed class CoverGrid
    {
        private readonly int _cell;
        private readonly int _cols;
        private readonly List<int>[] _buckets;   // kept indices per cell
        private int _query;                      // per-query dedup stamp
        private int[] _seen = Array.Empty<int>();

        public CoverGrid(List<Tile> tiles)
        {
            // Starting at 1 keeps at least one cell even with no tiles.
            int w = 1, h = 1;
            foreach (var t in tiles) { w = Math.Max(w, t.X + t.Width); h = Math.Max(h, t.Y + t.Height); }
            // cells of at least 128 px, and at most 256 cells across the longer axis
            _cell = Math.Max(128, (Math.Max(w, h) + 255) / 256);
            _cols = (w + _cell - 1) / _cell;
            int rows = (h + _cell - 1) / _cell;
            _buckets = new List<int>[_cols * rows];
        }

        public void Add(Tile t, int keptIndex)
        {
            // The span ends at the last covered pixel, so Width and Height must be at least 1.
            int c0 = t.X / _cell, c1 = (t.X + t.Width - 1) / _cell;
            int r0 = t.Y / _cell, r1 = (t.Y + t.Height - 1) / _cell;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    (_buckets[r * _cols + c] ??= new List<int>(4)).Add(keptIndex);
        }

        // Candidates = every kept tile whose cell span intersects t's cell span: a SUPERSET of the
        // tiles that could overlap t — IsCovered filters spatially, so coverage stays exact.
        public void Candidates(Tile t, List<Tile> kept, List<Tile> result)
        {
            result.Clear();
            // New slots start at 0 and _query is at least 1 after the increment, so fresh entries
            // never read as already seen.
            if (_seen.Length < kept.Count) Array.Resize(ref _seen, Math.Max(kept.Count, _seen.Length * 2));
            _query++;
            int c0 = t.X / _cell, c1 = (t.X + t.Width - 1) / _cell;
            int r0 = t.Y / _cell, r1 = (t.Y + t.Height - 1) / _cell;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    var bucket = _buckets[r * _cols + c];
                    if (bucket == null) continue;
                    foreach (int idx in bucket)
                        if (_seen[idx] != _query) { _seen[idx] = _query; result.Add(kept[idx]); }
                }
        }
    }
}
