namespace GalveVik.Protocol;

/// <summary>
/// A pointer-copy tile: instead of pixels its data starts with the magic "P3C1" (the way
/// <see cref="FastTileCodec"/> marks its tiles) and references an off-screen source. A frame
/// holding one must paint in order, so <see cref="FrameBatchPlanner"/> cuts tile runs at it.
/// </summary>
public static class CopyRectTile
{
    private static ReadOnlySpan<byte> Magic => "P3C1"u8;

    public static bool IsCopyTile(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data.Slice(0, 4).SequenceEqual(Magic);

    public static bool HasCopy(TiledFrameMessage frame) => frame.Tiles.Any(t => IsCopyTile(t.JpegData));
}
