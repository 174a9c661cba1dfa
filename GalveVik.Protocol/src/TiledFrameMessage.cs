/*
 * Serializes one frame of JPEG tiles to and from a stream. A message is a 24-byte little-endian
 * header (magic, version, frame id, width, height, payload size) followed by a payload: a 4-byte
 * payload header (frame type, tile count, two zero bytes), then each tile's 12-byte header and its
 * JPEG bytes. Write lays the whole message out in one pooled buffer and issues a single
 * Stream.Write. Read parses the same layout, throws InvalidDataException on bad or truncated
 * input, and returns null only when the stream ends before any header byte arrives.
 */
using System.Buffers.Binary;

namespace GalveVik.Protocol;

public sealed class Tile
{
    public required ushort X { get; init; }
    public required ushort Y { get; init; }
    public required ushort Width { get; init; }
    public required ushort Height { get; init; }
    public required byte[] JpegData { get; init; }
    /// <summary>
    /// Bytes this tile takes on the wire: its 12-byte header plus the JPEG bytes, so a 1000-byte
    /// JPEG gives 1012.
    /// </summary>
    public int WireSize => TiledFrameMessage.TileHeaderSize + JpegData.Length;
}

public sealed class TiledFrameMessage
{
    public const uint VersionTiled = 0x02;
    public const int PayloadHeaderSize = 4;
    public const int TileHeaderSize = 12;
    /// <summary>
    /// The tile count is stored in a single payload byte, so Write throws above this value rather
    /// than let the count wrap.
    /// </summary>
    public const int MaxTilesPerFrame = 255;

    public required uint FrameId { get; init; }
    public required uint Width { get; init; }
    public required uint Height { get; init; }
    public required FrameType Type { get; init; }
    public required IReadOnlyList<Tile> Tiles { get; init; }

    /// <summary>
    /// Worked example: two tiles with 1000- and 500-byte JPEGs give 4 + 1012 + 512 = 1528, and
    /// Write adds the 24-byte header for 1552 bytes in all.
    /// </summary>
    public int PayloadSize
    {
        get
        {
            var size = PayloadHeaderSize;
            foreach (var t in Tiles)
            {
                size += t.WireSize;
            }
            return size;
        }
    }

    public void Write(Stream stream)
    {
        if (Tiles.Count > MaxTilesPerFrame)
        {
            throw new InvalidOperationException($"Too many tiles ({Tiles.Count}); max is {MaxTilesPerFrame}");
        }

        var payloadSize = PayloadSize;
        var totalSize = 24 + payloadSize;
        // The pool may hand back a larger array, so only the first totalSize bytes are sliced and
        // written. The finally block returns the buffer even when the stream write throws.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(totalSize);
        try
        {
            var s = buffer.AsSpan(0, totalSize);
            BinaryPrimitives.WriteUInt32LittleEndian(s[0..4], 0x50523350u);
            BinaryPrimitives.WriteUInt32LittleEndian(s[4..8], VersionTiled);
            BinaryPrimitives.WriteUInt32LittleEndian(s[8..12], FrameId);
            BinaryPrimitives.WriteUInt32LittleEndian(s[12..16], Width);
            BinaryPrimitives.WriteUInt32LittleEndian(s[16..20], Height);
            BinaryPrimitives.WriteUInt32LittleEndian(s[20..24], (uint)payloadSize);

            s[24] = (byte)Type;
            // This cast cannot truncate because the count was checked at the top of Write. The two
            // padding bytes that follow are ignored by Read.
            s[25] = (byte)Tiles.Count;
            s[26] = 0;
            s[27] = 0;

            int off = 28;
            foreach (var t in Tiles)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(s[off..(off + 2)], t.X);
                BinaryPrimitives.WriteUInt16LittleEndian(s[(off + 2)..(off + 4)], t.Y);
                BinaryPrimitives.WriteUInt16LittleEndian(s[(off + 4)..(off + 6)], t.Width);
                BinaryPrimitives.WriteUInt16LittleEndian(s[(off + 6)..(off + 8)], t.Height);
                BinaryPrimitives.WriteUInt32LittleEndian(s[(off + 8)..(off + 12)], (uint)t.JpegData.Length);
                off += TileHeaderSize;

                t.JpegData.CopyTo(s[off..]);
                off += t.JpegData.Length;
            }

            // Only totalSize bytes are written, never the whole rented array, whose tail may hold
            // stale data.
            stream.Write(buffer, 0, totalSize);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static TiledFrameMessage? Read(Stream stream)
    {
        var header = new byte[24];
        var read = ReadExact(stream, header, 0, header.Length);
        // Zero bytes means the stream ended cleanly between messages. A partial header is treated
        // as corruption instead.
        if (read == 0) return null;
        if (read != header.Length) throw new System.IO.InvalidDataException($"Truncated TiledFrame header: {read}/{header.Length}");

        var magic = BitConverter.ToUInt32(header, 0);
        if (magic != 0x50523350u) throw new System.IO.InvalidDataException($"Bad magic: 0x{magic:X8}");
        var version = BitConverter.ToUInt32(header, 4);
        if (version != VersionTiled) throw new System.IO.InvalidDataException($"Unsupported tiled version: {version} (expected {VersionTiled})");
        
        var frameId = BitConverter.ToUInt32(header, 8);
        var width = BitConverter.ToUInt32(header, 12);
        var height = BitConverter.ToUInt32(header, 16);
        var payloadSize = BitConverter.ToUInt32(header, 20);

        // The declared payload is capped at 52,428,800 bytes and must hold at least the 4-byte
        // payload header. This is checked before any tile array is allocated.
        if (payloadSize > 52_428_800u) throw new System.IO.InvalidDataException($"Payload too large: {payloadSize}");
        if (payloadSize < 4) throw new System.IO.InvalidDataException($"Payload too small: {payloadSize}");

        var payloadHeader = new byte[4];
        if (ReadExact(stream, payloadHeader, 0, payloadHeader.Length) != payloadHeader.Length) throw new System.IO.InvalidDataException("Truncated payload header");
        var type = (FrameType)payloadHeader[0];
        // Being one byte, the count is at most 255, matching MaxTilesPerFrame.
        var tileCount = payloadHeader[1];
        
        var tiles = new Tile[tileCount];
        // Worked example with payload 1528: 1524 remain after the payload header, 1512 after tile
        // one's header, and 512 after its 1000 JPEG bytes. Tile two's header leaves 500, and its
        // 500 bytes leave 0. A larger size at any step throws.
        var remaining = payloadSize - (uint)PayloadHeaderSize;
        for (int i = 0; i < tileCount; i++)
        {
            if (remaining < (uint)TileHeaderSize) throw new System.IO.InvalidDataException($"Tile #{i} header exceeds payload");
            remaining -= (uint)TileHeaderSize;

            var tHeader = new byte[TileHeaderSize];
            if (ReadExact(stream, tHeader, 0, TileHeaderSize) != TileHeaderSize) throw new System.IO.InvalidDataException($"Truncated tile #{i} header");

            var tx = BitConverter.ToUInt16(tHeader, 0);
            var ty = BitConverter.ToUInt16(tHeader, 2);
            var tw = BitConverter.ToUInt16(tHeader, 4);
            var th = BitConverter.ToUInt16(tHeader, 6);
            var tSize = BitConverter.ToUInt32(tHeader, 8);

            if (tSize > remaining) throw new System.IO.InvalidDataException($"Tile #{i} jpeg_size {tSize} > payload");
            remaining -= tSize;

            var jpeg = new byte[tSize];
            // A tile with zero JPEG bytes keeps an empty array and skips the read.
            if (tSize > 0)
            {
                var jRead = ReadExact(stream, jpeg, 0, (int)tSize);
                if (jRead != tSize) throw new System.IO.InvalidDataException($"Truncated tile #{i} data: {jRead}/{tSize}");
            }
            
            tiles[i] = new Tile { X = tx, Y = ty, Width = tw, Height = th, JpegData = jpeg };
        }

        return new TiledFrameMessage
        {
            FrameId = frameId,
            Width = width,
            Height = height,
            Type = type,
            Tiles = tiles
        };
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until count is reached or Read
    /// returns 0. At end of stream it returns the short total instead of throwing, and each caller
    /// compares that total with what it asked for.
    /// </summary>
    private static int ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            var read = stream.Read(buffer, offset + total, count - total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}
