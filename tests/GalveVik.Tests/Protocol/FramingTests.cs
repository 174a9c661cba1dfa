/*
 * Covers the wire formats for flat and tiled frames, input messages and the fast tile codec, and
 * the planner that merges a run of received frames into steps to draw. Each message type is
 * written to a MemoryStream and read back. Every reader must return null at a clean end of stream
 * and throw InvalidDataException on malformed or truncated data. The planner tests build frame
 * runs from short helpers and check which frames and tiles each step keeps.
 */
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

public class FramingTests
{
    [Fact]
    public void FrameMessage_RoundTripsAndEndsCleanly()
    {
        var ms = new MemoryStream();
        new FrameMessage { FrameId = 7, Width = 640, Height = 480, Payload = new byte[] { 1, 2, 3 } }.Write(ms);
        ms.Position = 0;
        var back = FrameMessage.Read(ms)!;
        Assert.Equal((7u, 640u, 480u), (back.FrameId, back.Width, back.Height));
        Assert.Equal(new byte[] { 1, 2, 3 }, back.Payload);
        // The stream ends exactly at a message boundary, so Read returns null instead of throwing.
        Assert.Null(FrameMessage.Read(ms));
    }

    [Fact]
    public void FrameMessage_RejectsBadMagicOversizeAndTruncation()
    {
        var ms = new MemoryStream();
        new FrameMessage { FrameId = 1, Width = 1, Height = 1, Payload = new byte[10] }.Write(ms);
        var good = ms.ToArray();

        var badMagic = (byte[])good.Clone();
        badMagic[0] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => FrameMessage.Read(new MemoryStream(badMagic)));

        var huge = (byte[])good.Clone();
        // Per this test, the four bytes at offset 20 hold the payload length. The value written is
        // one byte over 50 MiB, which Read must refuse before allocating.
        BitConverter.TryWriteBytes(huge.AsSpan(20, 4), 50u * 1024 * 1024 + 1);
        Assert.Throws<InvalidDataException>(() => FrameMessage.Read(new MemoryStream(huge)));

        // Cutting after 10 bytes ends inside the header, and cutting after 30 ends inside the
        // 10-byte payload. Both cases throw.
        Assert.Throws<InvalidDataException>(() => FrameMessage.Read(new MemoryStream(good[..10])));
        Assert.Throws<InvalidDataException>(() => FrameMessage.Read(new MemoryStream(good[..30])));
    }

    /// <summary>
    /// Tile builder whose data is a single fill byte. The planner only looks at geometry here, so
    /// the contents do not matter.
    /// </summary>
    private static Tile T(int x, int y, int w, int h, byte fill = 1) =>
        new() { X = (ushort)x, Y = (ushort)y, Width = (ushort)w, Height = (ushort)h, JpegData = new[] { fill } };

    private static TiledFrameMessage F(uint id, FrameType type, params Tile[] tiles) => F(id, type, 200, tiles);

    private static TiledFrameMessage F(uint id, FrameType type, uint size, params Tile[] tiles) =>
        new() { FrameId = id, Width = size, Height = size, Type = type, Tiles = tiles };

    [Fact]
    public void TiledFrame_RoundTripsTiles()
    {
        var ms = new MemoryStream();
        F(9, FrameType.Delta, T(1, 2, 3, 4, 5), new Tile { X = 10, Y = 20, Width = 30, Height = 40, JpegData = new byte[] { 6, 7 } }).Write(ms);
        ms.Position = 0;
        var back = TiledFrameMessage.Read(ms)!;
        Assert.Equal(FrameType.Delta, back.Type);
        Assert.Equal(2, back.Tiles.Count);
        Assert.Equal((10, 20, 30, 40), ((int)back.Tiles[1].X, (int)back.Tiles[1].Y, (int)back.Tiles[1].Width, (int)back.Tiles[1].Height));
        Assert.Equal(new byte[] { 6, 7 }, back.Tiles[1].JpegData);
        Assert.Null(TiledFrameMessage.Read(ms));
    }

    [Fact]
    public void TiledFrame_RejectsFlatVersionTooManyTilesAndOverrun()
    {
        var flat = new MemoryStream();
        new FrameMessage { FrameId = 1, Width = 1, Height = 1, Payload = new byte[4] }.Write(flat);
        flat.Position = 0;
        // A flat FrameMessage stream must not be read as a tiled frame.
        Assert.Throws<InvalidDataException>(() => TiledFrameMessage.Read(flat));

        // With 256 tiles the writer throws, so a frame can carry at most 255 tiles.
        var many = F(1, FrameType.Delta, Enumerable.Range(0, 256).Select(_ => T(0, 0, 1, 1)).ToArray());
        Assert.Throws<InvalidOperationException>(() => many.Write(new MemoryStream()));

        var ms = new MemoryStream();
        F(1, FrameType.Delta, T(0, 0, 1, 1)).Write(ms);
        var bytes = ms.ToArray();
        // The tiled header takes 28 bytes and the first tile's four ushort coordinates take 8
        // more. That offset is where the tile's data length goes.
        BitConverter.TryWriteBytes(bytes.AsSpan(28 + 8, 4), 1000u); // tile claims more than the payload
        Assert.Throws<InvalidDataException>(() => TiledFrameMessage.Read(new MemoryStream(bytes)));
    }

    [Fact]
    public void Planner_DropsTilesCoveredByLaterTilesOfTheRun()
    {
        var frames = new[]
        {
            F(1, FrameType.Delta, T(0, 0, 100, 100), T(150, 150, 10, 10)),
            F(2, FrameType.Delta, T(0, 0, 100, 50), T(0, 50, 100, 50)), // together cover the first tile
        };
        // Frame 2's two halves cover exactly (0,0,100,100) from frame 1, so that tile is dropped.
        // The result keeps 3 tiles in order, starting with the tile at 150, and one step spans
        // both frames.
        var step = Assert.Single(FrameBatchPlanner.Plan(frames));
        Assert.Equal(1, step.DroppedTiles);
        Assert.Equal(3, step.Tiles.Count);
        Assert.Equal(150, step.Tiles[0].X);
        Assert.Equal(2u, step.LastFrameId);
        Assert.Equal(2, step.FrameCount);
    }

    [Fact]
    public void Planner_StartsAtLastKeyframeAndCutsAtSizeChangeAndCopyTile()
    {
        // A tile whose data starts with this marker is treated as a copy tile. According to the
        // expectations below, it starts a new step.
        var copy = new Tile { X = 0, Y = 0, Width = 10, Height = 10, JpegData = "P3C1"u8.ToArray() };
        var frames = new[]
        {
            F(1, FrameType.Keyframe, T(0, 0, 10, 10)),
            F(2, FrameType.Keyframe, T(0, 0, 10, 10)),
            F(3, FrameType.Delta, T(0, 0, 10, 10)),
            F(4, FrameType.Delta, 300, T(0, 0, 10, 10)),
            F(5, FrameType.Delta, 300, copy),
            F(6, FrameType.Delta, 300, T(20, 20, 10, 10)),
        };
        // Frame 2 is the last keyframe, so frame 1 is dropped and step 0 holds frames 2 and 3. The
        // size change to 300 makes frame 4 its own step. The copy tile in frame 5 starts step 2,
        // which holds frames 5 and 6.
        var steps = FrameBatchPlanner.Plan(frames);
        Assert.Equal(3, steps.Count);
        Assert.True(steps[0].StartsWithKeyframe);
        Assert.Equal(1, steps[0].DroppedFrames);
        Assert.Equal(3u, steps[0].LastFrameId);
        Assert.Equal(300u, steps[1].Width);
        Assert.Equal(4u, steps[1].LastFrameId);
        Assert.Equal(6u, steps[2].LastFrameId);
        Assert.Equal(2, steps[2].FrameCount);
    }

    [Fact]
    public void Planner_MakesOneStepOfAnH264RunAndRefusesNonVideo()
    {
        var frames = new[]
        {
            F(1, FrameType.H264Keyframe),
            F(2, FrameType.H264Delta),
            F(3, FrameType.H264Keyframe),
            F(4, FrameType.Delta, T(0, 0, 5, 5)),
        };
        // The three H264 frames form one step that decodes every frame but draws only the last
        // one. The tiled delta that follows starts a second step.
        var steps = FrameBatchPlanner.Plan(frames);
        Assert.Equal(2, steps.Count);
        Assert.True(steps[0].IsH264 && steps[0].BlitLastOnly);
        Assert.Equal(3, steps[0].H264Frames.Count);
        Assert.Equal(3u, steps[0].LastFrameId);
        Assert.False(steps[1].IsH264);

        // A frame type that is not video, such as clipboard text, cannot be planned.
        Assert.Throws<ArgumentException>(() => FrameBatchPlanner.Plan(new[] { F(1, FrameType.ClipboardText) }));
    }

    [Fact]
    public void FastTileCodec_RoundTripsATileOfAFrame()
    {
        // A 40x30 RGB frame with three bands: a solid run in columns 0-9, small steps between
        // neighbours in columns 10-19, and random noise from column 20 on.
        const int w = 40, h = 30, stride = w * 3;
        var frame = new byte[stride * h];
        var rnd = new Random(5);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = y * stride + x * 3;
                if (x < 10) { frame[p] = 200; frame[p + 1] = 10; frame[p + 2] = 10; }          // a run
                else if (x < 20) { frame[p] = (byte)x; frame[p + 1] = (byte)(x + 1); frame[p + 2] = (byte)y; } // small deltas
                else rnd.NextBytes(frame.AsSpan(p, 3));                                          // noise
            }

        // This encodes the 30x20 tile at (5,3), which crosses all three bands. Decode returns rows
        // packed at 30 times 3, or 90, bytes each. Each row must match the source row that starts
        // at column 5 of row 3 plus row.
        var data = FastTileCodec.Encode(frame, stride, 5, 3, 30, 20);
        Assert.True(FastTileCodec.IsFastTile(data));
        var back = FastTileCodec.Decode(data, 30, 20);
        for (int row = 0; row < 20; row++)
            Assert.Equal(frame.AsSpan((3 + row) * stride + 5 * 3, 30 * 3).ToArray(), back.AsSpan(row * 90, 90).ToArray());

        // Five arbitrary bytes are not a valid fast tile, so Decode throws.
        Assert.Throws<InvalidDataException>(() => FastTileCodec.Decode(new byte[] { 1, 2, 3, 4, 5 }, 2, 2));
    }

    /// <summary>
    /// Writes a message, reads it back and checks that the type survived, so each case below only
    /// has to compare the decoded values.
    /// </summary>
    private static InputMessage Wire(InputMessage m)
    {
        var ms = new MemoryStream();
        m.Write(ms);
        ms.Position = 0;
        var back = InputMessage.Read(ms)!;
        Assert.Equal(m.Type, back.Type);
        return back;
    }

    [Fact]
    public void InputMessage_EachKindCrossesTheWire()
    {
        Assert.Equal("olá", Wire(InputMessage.MakeText("olá")).AsText());
        Assert.Equal(((ushort)10, (ushort)20), Wire(InputMessage.MakeMouseMove(10, 20)).AsMouseMove());
        Assert.Equal(((ushort)1, (ushort)2, MouseButton.Right, true), Wire(InputMessage.MakeMouseButton(MouseButton.Right, true, 1, 2)).AsMouseButton());
        Assert.Equal(((ushort)3, (ushort)4, (short)-120), Wire(InputMessage.MakeMouseWheel(3, 4, -120)).AsMouseWheel());
        Assert.Empty(Wire(InputMessage.MakeSessionTerminate()).Payload);
        Assert.Equal("docs", Wire(InputMessage.MakeOpenFiles("docs")).AsOpenFiles());
        Assert.Equal("", Wire(InputMessage.MakeOpenFiles()).AsOpenFiles());
        Assert.Empty(Wire(InputMessage.MakeHostFileOpenCancel()).Payload);
        Assert.Equal("sub", Wire(InputMessage.MakeHostFolderSelectFill("sub")).AsHostFolderSelectFill());
        Assert.Equal(((ushort)0x41, false), Wire(InputMessage.MakeKey(0x41, false)).AsKey());
        Assert.Equal((5u, 1234L, "relatório.pdf"), Wire(InputMessage.MakeFileTransferStart(5, 1234, "relatório.pdf")).AsFileTransferStart());
        var chunk = Wire(InputMessage.MakeFileTransferChunk(5, 100, new byte[] { 9, 8 })).AsFileTransferChunk();
        Assert.Equal((5u, 100L), (chunk.TransferId, chunk.ChunkOffset));
        Assert.Equal(new byte[] { 9, 8 }, chunk.Data.ToArray());
        var sha = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        Assert.Equal(sha, Wire(InputMessage.MakeFileTransferEnd(5, sha)).AsFileTransferEnd().Sha256);
    }

    [Fact]
    public void InputMessage_RejectsBadNamesWrongLayoutsAndVersions()
    {
        // 128 'é' characters are 256 bytes in UTF-8, which is too long for a file name. A negative
        // file size is out of range.
        Assert.Throws<ArgumentException>(() => InputMessage.MakeFileTransferStart(1, 1, new string('é', 128)));
        Assert.Throws<ArgumentOutOfRangeException>(() => InputMessage.MakeFileTransferStart(1, -1, "a"));
        // Reading a payload with the wrong accessor for its type fails. So does a payload with one
        // byte more than its layout allows.
        Assert.Throws<InvalidDataException>(() => InputMessage.MakeKey(1, true).AsMouseMove());
        var withTail = InputMessage.MakeFileTransferStart(1, 1, "a").Payload.Concat(new byte[] { 0 }).ToArray();
        Assert.Throws<InvalidDataException>(() => new InputMessage { Type = InputType.FileTransferStart, Payload = withTail }.AsFileTransferStart());

        var ms = new MemoryStream();
        InputMessage.MakeText("x").Write(ms);
        var bytes = ms.ToArray();
        // Byte 4 is overwritten with 2, which the test treats as a version byte that Read must
        // reject.
        bytes[4] = 2;
        Assert.Throws<InvalidDataException>(() => InputMessage.Read(new MemoryStream(bytes)));
    }
}
