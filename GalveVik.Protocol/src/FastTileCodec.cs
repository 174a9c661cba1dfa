using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace GalveVik.Protocol;

/// <summary>
/// QZ — GalveVik's lossless tile codec, fast mode. Every tile is losslessly coded, so the
/// remote screen mirrors the host pixel-for-pixel.
///
/// Frame:
///   [magic "P3Q1"][zlib(QOI stream of the tile's pixels, row by row)]
///
/// The QOI stream starts from a black previous pixel and an empty 64-entry cache, then:
///   OpIndex (0x00|hash) reloads a cache slot;
///   OpDiff (0x40|(dr+2)&lt;&lt;4|(dg+2)&lt;&lt;2|(db+2)) encodes small per-channel deltas;
///   OpLuma (0x80|(dg+32)), then ((dr-dg+8)&lt;&lt;4|(db-dg+8)) encodes green-relative deltas;
///   OpRun (0xc0|len-1) repeats the previous pixel up to 62 times;
///   OpRgb (0xfe) followed by R, G, B carries the full pixel.
/// </summary>
public static class FastTileCodec
{
    public const string ViewerCapsKey = "tileQz";

    private const byte OpIndex = 0x00;
    private const byte OpDiff = 0x40;
    private const byte OpLuma = 0x80;
    private const byte OpRun = 0xc0;
    private const byte OpRgb = 0xfe;

    private static ReadOnlySpan<byte> Magic => "P3Q1"u8;

    public static bool IsFastTile(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data.Slice(0, 4).SequenceEqual(Magic);

    /// <summary>Server: QOI + zlib-fastest one tile of a packed W×H BGR frame.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> frame, int stride, int x, int y, int w, int h)
    {
        // A zero or negative size is rejected before the w * h * 4 buffer size is computed from
        // it.
        if (w <= 0 || h <= 0) throw new ArgumentOutOfRangeException(nameof(w));
        // Worst case is one 4-byte OpRgb per pixel.
        var raw = ArrayPool<byte>.Shared.Rent(w * h * 4 + 1);
        try
        {
            // The rented buffer can be longer than requested, so only the first rawLen bytes hold
            // QOI output.
            int rawLen = EncodeQoi(frame, stride, x, y, w, h, raw);
            // This is only an initial capacity; the stream grows if zlib output is larger.
            using var ms = new MemoryStream(rawLen / 2 + 16);
            ms.Write(Magic);
            // The zlib stream must be disposed before ToArray so its final block and checksum
            // reach ms; leaveOpen keeps ms readable after that.
            using (var z = new ZLibStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                z.Write(raw, 0, rawLen);
            return ms.ToArray();
        }
        finally
        {
            // Nothing here keeps a reference to raw, because ToArray copied the result out first.
            ArrayPool<byte>.Shared.Return(raw);
        }
    }

    /// <summary>
    /// Client: zlib-inflate the body, then one tight QOI pass → BGR (stride = w*3).
    /// The inflate scratch buffer is pooled.
    /// </summary>
    public static byte[] Decode(byte[] data, int w, int h)
    {
        if (!IsFastTile(data)) throw new InvalidDataException("not a QZ tile");
        if (w <= 0 || h <= 0) throw new InvalidDataException("bad tile size");
        // This must match the encoder's worst case of one 4-byte OpRgb per pixel. Inflated bytes
        // past want are never read.
        int want = w * h * 4 + 1; // worst-case QOI size
        var scratch = ArrayPool<byte>.Shared.Rent(want);
        try
        {
            int n = 0;
            // Skip the 4-byte magic; only the rest is the zlib body.
            using (var ms = new MemoryStream(data, 4, data.Length - 4, false))
            using (var z = new ZLibStream(ms, CompressionMode.Decompress))
            {
                // Read may return fewer bytes than asked for, so keep reading until want bytes or
                // end of stream.
                int r;
                while (n < want && (r = z.Read(scratch, n, want - n)) > 0) n += r;
            }

            // DecodeQoi builds a new array, so scratch can go back to the pool while the result
            // lives on.
            return DecodeQoi(new ReadOnlySpan<byte>(scratch, 0, n), w, h);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    // ---------------- QOI ----------------
    // OpIndex  (0x00|hash):   reload cache slot
    // OpDiff   (0x40|dr+2<<4|dg+2<<2|db+2):   -2..+1 per channel, wraparound
    // OpLuma   (0x80|dg+32, then dr-dg+8<<4|db-dg+8): dg in -32..31, dr/db relative to dg in -8..7
    // OpRun    (0xc0|len-1):   repeat previous pixel 1..62
    // OpRgb    (0xfe, r, g, b): full triple

    private static int EncodeQoi(ReadOnlySpan<byte> frame, int stride, int x0, int y0, int w, int h, byte[] o)
    {
        Span<byte> caR = stackalloc byte[64];
        Span<byte> caG = stackalloc byte[64];
        Span<byte> caB = stackalloc byte[64];
        // Marks slots written during this call. Without it, an OpIndex could point at a slot the
        // decoder never filled.
        Span<bool> used = stackalloc bool[64]; used.Clear();
        int bufLen = 0;
        int run = 0;
        // Starts black to match the decoder's initial previous pixel.
        byte pr = 0, pg = 0, pb = 0;
        int total = w * h;
        int produced = 0;

        for (int row = 0; row < h; row++)
        {
            // Source is packed BGR, 3 bytes per pixel, with stride in bytes. A tile reaching past
            // the frame throws here.
            var src = frame.Slice((y0 + row) * stride + x0 * 3, w * 3);
            for (int col = 0; col < w;)
            {
                byte b = src[col * 3 + 0], g = src[col * 3 + 1], r = src[col * 3 + 2];
                if (r == pr && g == pg && b == pb)
                {
                    run++;
                    // Runs stop at 62 because lengths 63 and 64 would encode as 0xfe and 0xff, and
                    // 0xfe is OpRgb. A run still open at the tile's last pixel is flushed too.
                    // Runs carry across rows.
                    if (run == 62 || produced == total - 1)
                    {
                        o[bufLen++] = unchecked((byte)(OpRun | (run - 1)));
                        run = 0;
                    }
                }
                else
                {
                    if (run > 0)
                    {
                        o[bufLen++] = unchecked((byte)(OpRun | (run - 1)));
                        run = 0;
                    }

                    // This must match the decoder's hash exactly, or OpIndex reloads a different
                    // colour.
                    int hash = (r * 3 + g * 5 + b * 7 + 0xaf5) & 0x3f;
                    if (used[hash] && caR[hash] == r && caG[hash] == g && caB[hash] == b)
                    {
                        o[bufLen++] = unchecked((byte)(OpIndex | hash));
                    }
                    else
                    {
                        used[hash] = true;
                        caR[hash] = r; caG[hash] = g; caB[hash] = b;
                        // The sbyte cast wraps each delta into -128..127. For example, pr=255 and
                        // r=0 give dr=1, and the decoder's byte addition wraps back the same way.
                        int dr = unchecked((sbyte)(r - pr));
                        int dg = unchecked((sbyte)(g - pg));
                        int db = unchecked((sbyte)(b - pb));
                        int drg = dr - dg, dbg = db - dg;
                        // OpDiff example: dr=-1, dg=0, db=1 gives 0x40|0x10|0x08|0x03 = 0x5b.
                        if (dr >= -2 && dr < 2 && dg >= -2 && dg < 2 && db >= -2 && db < 2)
                            o[bufLen++] = unchecked((byte)(OpDiff | ((dr + 2) << 4) | ((dg + 2) << 2) | (db + 2)));
                        else if (drg > -9 && drg < 8 && dg > -33 && dg < 32 && dbg > -9 && dbg < 8)
                        {
                            o[bufLen++] = unchecked((byte)(OpLuma | (dg + 32)));
                            o[bufLen++] = unchecked((byte)(((drg + 8) << 4) | (dbg + 8)));
                        }
                        else
                        {
                            o[bufLen++] = OpRgb;
                            o[bufLen++] = r;
                            o[bufLen++] = g;
                            o[bufLen++] = b;
                        }
                    }

                    // Run pixels leave the previous pixel unchanged, since they equal it.
                    pr = r; pg = g; pb = b;
                }

                col++;
                // Counts pixels across the whole tile, not per row, for the final run flush.
                produced++;
            }
        }

        return bufLen;
    }

    private static byte[] DecodeQoi(ReadOnlySpan<byte> d, int w, int h)
    {
        var o = new byte[w * h * 3];
        Span<byte> caR = stackalloc byte[64];
        Span<byte> caG = stackalloc byte[64];
        Span<byte> caB = stackalloc byte[64];
        // Cleared so that slots the stream never filled read back as black.
        caR.Clear(); caG.Clear(); caB.Clear();

        int i = 0;
        int run = 0;
        byte pr = 0, pg = 0, pb = 0;
        int total = w * h;
        for (int px = 0; px < total; px++)
        {
            // An OpRun of n covers n+1 pixels: the op's own pixel, then n more counted down here.
            if (run > 0) { run--; }
            else
            {
                if (i >= d.Length) throw new InvalidDataException("QZ tile truncated");
                byte op = d[i++];
                // OpRgb must be tested before the 2-bit tags, because 0xfe also carries OpRun's
                // 0xc0 tag.
                if (op == OpRgb)
                {
                    if (i + 3 > d.Length) throw new InvalidDataException("QZ tile truncated");
                    pr = d[i++];
                    pg = d[i++];
                    pb = d[i++];
                }
                else if ((op & 0xc0) == OpIndex)
                {
                    // The top two bits are zero here, so op itself is the slot 0..63.
                    pr = caR[op]; pg = caG[op]; pb = caB[op];
                }
                else if ((op & 0xc0) == OpDiff)
                {
                    pr = unchecked((byte)(pr + (((op >> 4) & 0x3) - 2)));
                    pg = unchecked((byte)(pg + (((op >> 2) & 0x3) - 2)));
                    pb = unchecked((byte)(pb + ((op & 0x3) - 2)));
                }
                else if ((op & 0xc0) == OpLuma)
                {
                    if (i >= d.Length) throw new InvalidDataException("QZ tile truncated");
                    byte sec = d[i++];
                    int dg = (op & 0x3f) - 32;
                    // dr and db are sent relative to dg, each with a bias of 8.
                    pr = unchecked((byte)(pr + dg - 8 + ((sec >> 4) & 0xf)));
                    pg = unchecked((byte)(pg + dg));
                    pb = unchecked((byte)(pb + dg - 8 + (sec & 0xf)));
                }
                else { run = op & 0x3f; }

                // The cache is refreshed after every op, including index and run starts, using the
                // encoder's hash.
                int hash = (pr * 3 + pg * 5 + pb * 7 + 0xaf5) & 0x3f;
                caR[hash] = pr; caG[hash] = pg; caB[hash] = pb;
            }

            int p = px * 3;
            o[p + 0] = pb;
            o[p + 1] = pg;
            o[p + 2] = pr;
        }

        return o;
    }
}
