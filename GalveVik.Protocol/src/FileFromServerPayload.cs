/*
 * Packs one chunk of a server-to-client file transfer into a flat little-endian byte array, and
 * unpacks it again. Encode writes a fixed 21-byte prefix, then the UTF-8 name only on the first
 * chunk, then the 32-byte hash only on the last chunk, then the chunk data. Decode reads the same
 * order and uses the flag bits to decide which optional sections are present. A single chunk can
 * be both first and last, and then it carries both the name and the hash.
 */
using System;
using System.Buffers.Binary;

namespace GalveVik.Protocol;

/// <summary>
/// File body layout:
///   [u32 transferId][i64 totalSize][i64 chunkOffset][u8 flags][opt u16 nameLen + name][opt hash][data]
///
/// The name section is present only on the first chunk (FlagHasHeader) and the hash only on the
/// last chunk (FlagIsLast); middle chunks omit both sections for compactness.
/// </summary>
public static class FileFromServerPayload
{
    public const byte FlagHasHeader = 0b0000_0001;
    public const byte FlagIsLast = 0b0000_0010;
    public const int HashSizeBytes = 32;

    public static byte[] Encode(
        uint transferId,
        long totalSize,
        long chunkOffset,
        bool isFirst,
        bool isLast,
        string? name,
        ReadOnlySpan<byte> hash,
        ReadOnlySpan<byte> data)
    {
        if (totalSize < 0) throw new ArgumentOutOfRangeException(nameof(totalSize));
        if (chunkOffset < 0) throw new ArgumentOutOfRangeException(nameof(chunkOffset));
        // Decode expects a name section whenever FlagHasHeader is set, so a first chunk must
        // supply a nonempty name.
        if (isFirst && string.IsNullOrEmpty(name))
            throw new ArgumentException("name is required when isFirst=true", nameof(name));
        if (isLast && hash.Length != HashSizeBytes)
            throw new ArgumentException($"hash must be {HashSizeBytes} bytes when isLast=true", nameof(hash));

        var nameBytes = isFirst ? System.Text.Encoding.UTF8.GetBytes(name!) : [];

        // Example: a chunk that is first and last, named "a.txt" (5 bytes), with 100 data bytes,
        // gives 21 + 2 + 5 + 32 + 100 = 160 bytes.
        var size = 4 + 8 + 8 + 1 + (isFirst ? 2 + nameBytes.Length : 0) + (isLast ? HashSizeBytes : 0) + data.Length;
        var buffer = new byte[size];

        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0, 4), transferId);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(4, 8), totalSize);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(12, 8), chunkOffset);

        byte flags = 0;
        if (isFirst) flags |= FlagHasHeader;
        if (isLast) flags |= FlagIsLast;
        // Bytes 0–3, 4–11 and 12–19 hold the three fixed fields, so the flags byte is at offset 20
        // and the optional sections begin at 21.
        buffer[20] = flags;

        int off = 21;
        if (isFirst)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(off, 2), (ushort)nameBytes.Length);
            off += 2;
            Buffer.BlockCopy(nameBytes, 0, buffer, off, nameBytes.Length);
            off += nameBytes.Length;
        }

        // The hash follows the name, and Decode must read the two sections in this same order.
        if (isLast)
        {
            hash.CopyTo(buffer.AsSpan(off, HashSizeBytes));
            off += HashSizeBytes;
        }

        // The space left here is exactly data.Length bytes, because size used the same isFirst and
        // isLast conditions as the writes above.
        data.CopyTo(buffer.AsSpan(off));
        return buffer;
    }

    public readonly record struct DecodedChunk(
        uint TransferId,
        long TotalSize,
        long ChunkOffset,
        bool IsFirst,
        bool IsLast,
        string? Name,
        byte[]? Hash,
        ReadOnlyMemory<byte> Data);

    /// <summary>
    /// Decode a FileFromServer payload. Data is returned as a slice over the input buffer, so
    /// callers must consume it before returning the input buffer to their pool.
    /// </summary>
    public static DecodedChunk Decode(byte[] payload)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        // 21 bytes is the fixed prefix, so anything shorter cannot contain the flags byte.
        if (payload.Length < 4 + 8 + 8 + 1)
            throw new System.IO.InvalidDataException($"FileFromServer payload too short: {payload.Length}");

        var transferId = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(0, 4));
        var totalSize = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(4, 8));
        var chunkOffset = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(12, 8));
        var flags = payload[20];
        var isFirst = (flags & FlagHasHeader) != 0;
        var isLast = (flags & FlagIsLast) != 0;

        int off = 21;
        string? name = null;
        if (isFirst)
        {
            // Each optional section is bounds-checked before it is read, so a truncated payload
            // raises InvalidDataException rather than an index exception.
            if (off + 2 > payload.Length)
                throw new System.IO.InvalidDataException("truncated: missing nameLen");
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(off, 2));
            off += 2;
            if (off + nameLen > payload.Length)
                throw new System.IO.InvalidDataException($"truncated: name bytes (need {nameLen})");
            name = System.Text.Encoding.UTF8.GetString(payload, off, nameLen);
            off += nameLen;
        }

        byte[]? hash = null;
        if (isLast)
        {
            if (off + HashSizeBytes > payload.Length)
                throw new System.IO.InvalidDataException("truncated: missing hash");
            // The hash is copied into its own array, so unlike Data it stays valid after the
            // payload buffer is reused.
            hash = new byte[HashSizeBytes];
            Buffer.BlockCopy(payload, off, hash, 0, HashSizeBytes);
            off += HashSizeBytes;
        }

        // Data takes every byte that remains; if none remain, the result is an empty chunk, not an
        // error.
        var data = new ReadOnlyMemory<byte>(payload, off, payload.Length - off);

        return new DecodedChunk(transferId, totalSize, chunkOffset, isFirst, isLast, name, hash, data);
    }
}
