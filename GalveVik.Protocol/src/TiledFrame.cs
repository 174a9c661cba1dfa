using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace GalveVik.Protocol
{
    /// <summary>
    /// One dirty region inside a tiled frame. Coordinates + dims are in
    /// OUTPUT pixel space (i.e. host pixels; whatever the client's viewport
    /// will eventually display). JpegData is a self-contained, baseline-encoded
    /// JPEG of exactly <see cref="Width"/> × <see cref="Height"/>.
    ///
    /// On the wire each tile carries a 12-byte tile header
    /// (X, Y, W, H, JpegSize) followed by the JPEG bytes.
    /// </summary>
    public sealed class Tile
    {
        /// <summary>Left edge in output pixels.</summary>
        public required ushort X { get; init; }
        /// <summary>Top edge in output pixels.</summary>
        public required ushort Y { get; init; }
        /// <summary>Width in output pixels (== JpegData's encoded width).</summary>
        public required ushort Width { get; init; }
        /// <summary>Height in output pixels (== JpegData's encoded height).</summary>
        public required ushort Height { get; init; }
        /// <summary>Self-contained baseline JPEG bytes for this region.</summary>
        public required byte[] JpegData { get; init; }

        /// <summary>Total payload size in bytes — 12-byte tile header + JpegData.</summary>
        public int WireSize => TiledFrameMessage.TileHeaderSize + JpegData.Length;
    }

    /// <summary>
    /// One tiled frame message on the wire — a 24-byte frame header (version field is
    /// <see cref="VersionTiled"/>), followed by an outer payload that holds the
    /// frame type, tile count, and N tiles.
    ///
    /// <code>
    /// FrameHeader (24 bytes):
    ///   Magic        UInt32LE   "P3RP" = 0x50523350
    ///   Version      UInt32LE   0x00000002
    ///   FrameId      UInt32LE
    ///   Width        UInt32LE   full output width  (host pixels)
    ///   Height       UInt32LE   full output height (host pixels)
    ///   PayloadSize  UInt32LE   bytes after the 24-byte header
    ///
    /// TiledPayload (PayloadSize bytes):
    ///   FrameType    Byte       0 = Keyframe, 1 = Delta
    ///   TileCount    Byte       0..255 (count of tiles in this frame)
    ///   Reserved     Byte       0
    ///   Reserved     Byte       0
    ///   foreach tile:
    ///     X          UInt16LE   left edge, output px
    ///     Y          UInt16LE   top edge,  output px
    ///     Width      UInt16LE
    ///     Height     UInt16LE
    ///     JpegSize   UInt32LE
    ///     JpegData   JpegSize bytes
    /// </code>
    ///
    /// 24-byte header + 4-byte payload preface + N × (12-byte tile header + JPEG bytes).
    /// </summary>
    public sealed class TiledFrameMessage
    {
        /// <summary>Tiled-codec frame layout version. Distinguishes it from the version-1 flat layout.</summary>
        public const uint VersionTiled = 2;

        /// <summary>Number of bytes in the per-frame payload preface (type + count + 2 reserved).</summary>
        public const int PayloadHeaderSize = 4;
        /// <summary>Number of bytes in each per-tile sub-header (X + Y + W + H + JpegSize).</summary>
        public const int TileHeaderSize = 12;
        /// <summary>Hard cap from the byte-sized count in the payload preface.</summary>
        public const int MaxTilesPerFrame = 255;

        public required uint FrameId { get; init; }
        public required uint Width { get; init; }
        public required uint Height { get; init; }
        public required FrameType Type { get; init; }
        /// <summary>
        /// The reader produces at most 255 tiles, because the count is a single byte on the wire.
        /// </summary>
        public required IReadOnlyList<Tile> Tiles { get; init; }

        /// <summary>Payload byte count — 4-byte preface + sum over tiles of (12 + JPEG bytes).</summary>
        public int PayloadSize
        {
            get
            {
                // The sum is an int, so payloads past int.MaxValue would overflow. Read rejects
                // anything above MaxPayloadBytes.
                int sum = PayloadHeaderSize;
                foreach (var t in Tiles) sum += t.WireSize;
                return sum;
            }
        }

        public void Write(Stream stream)
        {
            // The count goes out as one byte, so 256 tiles would be written as 0 and the reader
            // would desync.
            if (Tiles.Count > MaxTilesPerFrame)
                throw new InvalidOperationException(
                    $"Too many tiles ({Tiles.Count}); max is {MaxTilesPerFrame}");

            int payloadSize = PayloadSize;
            int total = P3RPProtocol.HeaderSize + payloadSize;
            // A rented array can be longer than requested, so only the first total bytes are
            // filled and written.
            byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(total);
            try
            {
                var span = buffer.AsSpan(0, total);
                BinaryPrimitives.WriteUInt32LittleEndian(span[0..4],     P3RPProtocol.Magic);
                // This layout always carries VersionTiled, never P3RPProtocol.Version, so Read can
                // tell it apart from the flat layout.
                BinaryPrimitives.WriteUInt32LittleEndian(span[4..8],     VersionTiled);
                BinaryPrimitives.WriteUInt32LittleEndian(span[8..12],    FrameId);
                BinaryPrimitives.WriteUInt32LittleEndian(span[12..16],   Width);
                BinaryPrimitives.WriteUInt32LittleEndian(span[16..20],   Height);
                BinaryPrimitives.WriteUInt32LittleEndian(span[20..24],   (uint)payloadSize);

                span[24] = (byte)Type;
                // The cast is lossless because the check above caps the count at 255.
                span[25] = (byte)Tiles.Count;
                span[26] = 0;
                span[27] = 0;

                // Tile data starts at byte 28, after the 24-byte header and the 4-byte preface.
                int off = P3RPProtocol.HeaderSize + PayloadHeaderSize;
                foreach (var tile in Tiles)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(span[off..(off + 2)],       tile.X);
                    BinaryPrimitives.WriteUInt16LittleEndian(span[(off + 2)..(off + 4)], tile.Y);
                    BinaryPrimitives.WriteUInt16LittleEndian(span[(off + 4)..(off + 6)], tile.Width);
                    BinaryPrimitives.WriteUInt16LittleEndian(span[(off + 6)..(off + 8)], tile.Height);
                    BinaryPrimitives.WriteUInt32LittleEndian(span[(off + 8)..(off + 12)], (uint)tile.JpegData.Length);

                    // JPEG bytes follow the 12-byte tile header directly, with no padding.
                    off += TileHeaderSize;
                    tile.JpegData.AsSpan().CopyTo(span[off..]);
                    off += tile.JpegData.Length;
                }

                // The whole frame goes out in one Write, so over WebSocketStream it becomes a
                // single binary message.
                stream.Write(buffer, 0, total);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Read one tiled frame. Returns null on clean EOF before any byte.
        /// Throws InvalidDataException on a malformed header / payload / version mismatch.
        /// </summary>
        public static TiledFrameMessage? Read(Stream stream)
        {
            var header = new byte[P3RPProtocol.HeaderSize];
            int got = ReadExact(stream, header, 0, header.Length);
            // Zero bytes means the peer closed between frames, which is a normal end. A partial
            // header is an error.
            if (got == 0) return null;
            if (got != header.Length)
                throw new InvalidDataException(
                    $"Truncated TiledFrame header: {got}/{header.Length}");

            // The header is parsed with BitConverter, which uses host byte order, while Write uses
            // explicit little-endian; the two agree only on little-endian machines.
            uint magic = BitConverter.ToUInt32(header, 0);
            if (magic != P3RPProtocol.Magic)
                throw new InvalidDataException($"Bad magic: 0x{magic:X8}");

            uint version = BitConverter.ToUInt32(header, 4);
            if (version != VersionTiled)
                throw new InvalidDataException($"Unsupported tiled version: {version} (expected {VersionTiled})");

            uint frameId = BitConverter.ToUInt32(header, 8);
            uint width   = BitConverter.ToUInt32(header, 12);
            uint height  = BitConverter.ToUInt32(header, 16);
            uint size    = BitConverter.ToUInt32(header, 20);

            // The 50 MB cap is checked before any payload is read, so a corrupt size cannot drive
            // large allocations.
            if (size > P3RPProtocol.MaxPayloadBytes)
                throw new InvalidDataException($"Payload too large: {size}");
            if (size < PayloadHeaderSize)
                throw new InvalidDataException($"Payload too small: {size}");

            var ph = new byte[PayloadHeaderSize];
            if (ReadExact(stream, ph, 0, PayloadHeaderSize) != PayloadHeaderSize)
                throw new InvalidDataException("Truncated payload header");

            var frameType = (FrameType)ph[0];
            // A frame with tileCount 0 is valid and yields an empty tile list.
            int tileCount  = ph[1];
            // ph[2] + ph[3] reserved

            uint remaining = size - PayloadHeaderSize;
            var tiles = new Tile[tileCount];
            for (int i = 0; i < tileCount; i++)
            {
                // remaining tracks the declared payload size, so a tile that overruns it is
                // rejected before its bytes are read.
                if (remaining < TileHeaderSize)
                    throw new InvalidDataException($"Tile #{i} header exceeds payload");
                remaining -= TileHeaderSize;

                var th = new byte[TileHeaderSize];
                if (ReadExact(stream, th, 0, TileHeaderSize) != TileHeaderSize)
                    throw new InvalidDataException($"Truncated tile #{i} header");

                ushort x  = BitConverter.ToUInt16(th, 0);
                ushort y  = BitConverter.ToUInt16(th, 2);
                ushort w  = BitConverter.ToUInt16(th, 4);
                ushort h  = BitConverter.ToUInt16(th, 6);
                uint jpegSize = BitConverter.ToUInt32(th, 8);

                if (jpegSize > remaining)
                    throw new InvalidDataException($"Tile #{i} jpeg_size {jpegSize} > payload");
                remaining -= jpegSize;

                // jpegSize is already bounded by remaining, which is at most 50 MB, so the int
                // cast below cannot overflow.
                var jpeg = new byte[jpegSize];
                if (jpegSize > 0)
                {
                    int read = ReadExact(stream, jpeg, 0, (int)jpegSize);
                    if (read != jpegSize)
                        throw new InvalidDataException($"Truncated tile #{i} data: {read}/{jpegSize}");
                }

                tiles[i] = new Tile
                {
                    X = x, Y = y, Width = w, Height = h,
                    JpegData = jpeg,
                };
            }

            return new TiledFrameMessage
            {
                FrameId = frameId,
                Width   = width,
                Height  = height,
                Type    = frameType,
                Tiles   = tiles,
            };
        }

        private static int ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, offset + total, count - total);
                // Returns a short count on EOF, and callers compare it against the requested
                // count. Over WebSocketStream, a close or an error also shows up here as EOF.
                if (n == 0) return total;
                total += n;
            }
            return total;
        }
    }
}
