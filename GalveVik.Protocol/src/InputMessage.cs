using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace GalveVik.Protocol;

/// <summary>
/// One input-channel message on the wire. Layout, all little-endian:
///
///     offset  size  field
///     ------  ----  -----
///     0       4     magic = 0x50523350 (bytes 0x50 0x33 0x52 0x50)
///     4       4     version = 1
///     8       2     type (<see cref="InputType"/>)
///     10      2     reserved = 0
///     12      4     payloadSize (bytes after this 16-byte header)
///
/// Followed by <c>payloadSize</c> bytes whose layout depends on <c>type</c>.
/// The version field gates compatibility so mismatched peers reject
/// messages cleanly instead of corrupting state.
/// </summary>
public sealed class InputMessage
{
    /// <summary>Magic + version header length, in bytes.</summary>
    public const int HeaderSize = 16;

    /// <summary>Maximum filename length we accept, in UTF-8 bytes.</summary>
    public const int MaxFileNameBytes = 255;

    /// <summary>
    /// The value written little-endian gives the bytes 0x50 0x33 0x52 0x50 on the wire, as the
    /// layout table says. Read compares the same uint, so changing either constant breaks every
    /// peer.
    /// </summary>
    private const uint InputMagic = 0x50523350u;
    private const uint InputVersion = 1u;

    public required InputType Type { get; init; }
    public required byte[] Payload { get; init; }

    /// <summary>
    /// Rent may hand back a larger array, so only the first HeaderSize plus Payload.Length bytes
    /// are written. The pooled buffer is returned even when the stream write throws.
    /// </summary>
    public void Write(Stream stream)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        // BitConverter uses machine byte order, so this matches the little-endian layout only on
        // little-endian hosts. Read decodes with BitConverter too, so both ends share that
        // assumption.
        BitConverter.TryWriteBytes(header.Slice(0, 4), InputMagic);
        BitConverter.TryWriteBytes(header.Slice(4, 4), InputVersion);
        BitConverter.TryWriteBytes(header.Slice(8, 2), (ushort)Type);
        BitConverter.TryWriteBytes(header.Slice(10, 2), (ushort)0); // reserved
        BitConverter.TryWriteBytes(header.Slice(12, 4), (uint)Payload.Length);

        // An empty payload needs no pooled copy, so the 16-byte header goes out on its own.
        if (Payload.Length == 0)
        {
            stream.Write(header);
            return;
        }
        // Header and payload go out as one contiguous write from a pooled
        // buffer, so a message is never split across two stream writes.
        int total = HeaderSize + Payload.Length;
        byte[] buffer = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            header.CopyTo(buffer);
            Payload.CopyTo(buffer, HeaderSize);
            stream.Write(buffer, 0, total);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns null only when the stream ends before any header byte arrives. A partial header,
    /// wrong magic, unknown version, an oversized payload or a short payload all throw
    /// InvalidDataException. The type value is not range-checked here, so unknown types come back
    /// as raw InputType values.
    /// </summary>
    public static InputMessage? Read(Stream stream)
    {
        var header = new byte[HeaderSize];
        var read = ReadExact(stream, header, 0, header.Length);
        if (read == 0) return null; // clean EOF
        if (read != header.Length)
        {
            throw new InvalidDataException($"Truncated input header: {read}/{header.Length}");
        }

        var magic = BitConverter.ToUInt32(header, 0);
        if (magic != InputMagic)
        {
            throw new InvalidDataException($"Bad magic on input message: 0x{magic:X8}");
        }
        var version = BitConverter.ToUInt32(header, 4);
        if (version != InputVersion)
        {
            throw new InvalidDataException($"Unsupported input version: {version}");
        }
        var type = BitConverter.ToUInt16(header, 8);
        var payloadSize = BitConverter.ToUInt32(header, 12);

        // The 50 MB cap is checked before allocating, so a corrupt size field can't force a
        // multi-gigabyte allocation. It also keeps the (int) cast below from overflowing.
        if (payloadSize > 50 * 1024 * 1024)
        {
            throw new InvalidDataException($"Input payload too large: {payloadSize}");
        }

        // A zero size still yields a non-null empty array, so Payload is never null for a read
        // message.
        var payload = new byte[payloadSize];
        if (payloadSize > 0)
        {
            var got = ReadExact(stream, payload, 0, (int)payloadSize);
            if (got != payloadSize)
            {
                throw new InvalidDataException($"Truncated input payload: {got}/{payloadSize}");
            }
        }

        return new InputMessage { Type = (InputType)type, Payload = payload };
    }

    /// <summary>
    /// A null text throws from Encoding.GetBytes. An empty string gives an empty payload.
    /// </summary>
    public static InputMessage MakeText(string text) => new()
    {
        Type = InputType.Text,
        Payload = Encoding.UTF8.GetBytes(text),
    };

    public string AsText() => Encoding.UTF8.GetString(Payload);

    // ---------- Mouse messages ----------

    public static InputMessage MakeMouseMove(ushort xNorm, ushort yNorm)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), xNorm);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), yNorm);
        return new InputMessage { Type = InputType.MouseMove, Payload = payload };
    }

    public (ushort XNorm, ushort YNorm) AsMouseMove()
    {
        // The As* readers check the exact payload length, so a message of one type read as another
        // fails instead of returning garbage.
        if (Payload.Length != 4)
        {
            throw new InvalidDataException($"MouseMove payload must be 4 bytes (got {Payload.Length})");
        }
        return (
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(0, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(2, 2)));
    }

    public static InputMessage MakeMouseButton(MouseButton button, bool isDown, ushort xNorm, ushort yNorm)
    {
        var payload = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), xNorm);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), yNorm);
        // The button is stored in one byte, so enum values above 255 would be truncated.
        payload[4] = (byte)button;
        payload[5] = (byte)(isDown ? 1 : 0);
        return new InputMessage { Type = InputType.MouseButton, Payload = payload };
    }

    public (ushort XNorm, ushort YNorm, MouseButton Button, bool IsDown) AsMouseButton()
    {
        if (Payload.Length != 6)
        {
            throw new InvalidDataException($"MouseButton payload must be 6 bytes (got {Payload.Length})");
        }
        return (
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(0, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(2, 2)),
            (MouseButton)Payload[4],
            Payload[5] != 0);
    }

    public static InputMessage MakeMouseWheel(ushort xNorm, ushort yNorm, short delta)
    {
        var payload = new byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), xNorm);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), yNorm);
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(4, 2), delta);
        // The two padding bytes make the wheel payload 8 bytes, and AsMouseWheel requires exactly
        // 8.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6, 2), 0); // padding
        return new InputMessage { Type = InputType.MouseWheel, Payload = payload };
    }

    public (ushort XNorm, ushort YNorm, short Delta) AsMouseWheel()
    {
        if (Payload.Length != 8)
        {
            throw new InvalidDataException($"MouseWheel payload must be 8 bytes (got {Payload.Length})");
        }
        return (
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(0, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(2, 2)),
            BinaryPrimitives.ReadInt16LittleEndian(Payload.AsSpan(4, 2)));
    }

    /// <summary>Session over — empty payload.</summary>
    public static InputMessage MakeSessionTerminate() => new()
    {
        Type = InputType.SessionTerminate,
        Payload = Array.Empty<byte>(),
    };

    /// <summary>"Open files" request. Optional UTF-8 payload
    /// <paramref name="folder"/>; an empty payload means the default
    /// folder.</summary>
    public static InputMessage MakeOpenFiles(string? folder = null) => new()
    {
        Type = InputType.OpenFiles,
        Payload = string.IsNullOrEmpty(folder)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(folder),
    };

    /// <summary>Optional open-files subfolder name; empty = default folder.</summary>
    public string AsOpenFiles() => Payload.Length == 0
        ? string.Empty
        : Encoding.UTF8.GetString(Payload);

    /// <summary>Cancels a host-side file-open dialog. Empty payload.</summary>
    public static InputMessage MakeHostFileOpenCancel() => new()
    {
        Type = InputType.HostFileOpenCancel,
        Payload = Array.Empty<byte>(),
    };

    /// <summary>Asks the host to fill its folder-select dialog with the
    /// given subfolder (UTF-8; null is sent as an empty payload).</summary>
    public static InputMessage MakeHostFolderSelectFill(string subfolder) => new()
    {
        Type = InputType.HostFolderSelectFill,
        Payload = Encoding.UTF8.GetBytes(subfolder ?? string.Empty),
    };

    /// <summary>Optional folder-select subfolder; empty string when the
    /// payload is empty.</summary>
    public string AsHostFolderSelectFill() => Payload.Length == 0
        ? string.Empty
        : Encoding.UTF8.GetString(Payload);

    /// <summary>Keyboard KeyDown/KeyUp carrying a virtual-key code.
    /// Payload: 2 bytes LE vkCode + 1 byte isDown = 3 bytes.</summary>
    public static InputMessage MakeKey(ushort vk, bool isDown)
    {
        var payload = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), vk);
        payload[2] = (byte)(isDown ? 1 : 0);
        return new InputMessage { Type = InputType.Key, Payload = payload };
    }

    public (ushort Vk, bool IsDown) AsKey()
    {
        if (Payload.Length != 3)
        {
            throw new InvalidDataException($"Key payload must be 3 bytes (got {Payload.Length})");
        }
        return (
            BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(0, 2)),
            Payload[2] != 0);
    }

    // ---------- File transfer messages ----------

    /// <summary>
    /// Open a transfer. The sender announces the destination filename and full
    /// byte length up front so the receiver can display progress and so
    /// corrupted streams fail fast.
    /// Payload layout (little-endian):
    ///
    ///     offset  size  field
    ///     0       4     transferId
    ///     4       8     totalSize  (must not be negative)
    ///     12      2     nameLen    (UTF-8 bytes)
    ///     14      N     fileName   (UTF-8)
    /// </summary>
    public static InputMessage MakeFileTransferStart(uint transferId, long totalSize, string filename)
    {
        // Both the empty-string check and the byte-length check are needed: the name is limited to
        // MaxFileNameBytes of UTF-8, not characters. For example, 100 three-byte characters make
        // 300 bytes and are rejected.
        if (string.IsNullOrEmpty(filename)) throw new ArgumentException("filename empty", nameof(filename));
        if (totalSize < 0) throw new ArgumentOutOfRangeException(nameof(totalSize));

        var nameBytes = Encoding.UTF8.GetBytes(filename);
        if (nameBytes.Length == 0 || nameBytes.Length > MaxFileNameBytes)
            throw new ArgumentException($"filename UTF-8 bytes out of range: {nameBytes.Length}", nameof(filename));

        // Fixed part 4 + 8 + 2 = 14 bytes, then the name. A 10-byte name gives a 24-byte payload.
        var payload = new byte[4 + 8 + 2 + nameBytes.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), transferId);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(4, 8), totalSize);
        // The cast can't truncate because the length was capped at 255 above.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(12, 2), (ushort)nameBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, payload, 14, nameBytes.Length);

        return new InputMessage { Type = InputType.FileTransferStart, Payload = payload };
    }

    public (uint TransferId, long TotalSize, string FileName) AsFileTransferStart()
    {
        if (Payload.Length < 14)
            throw new InvalidDataException($"FileTransferStart too short: {Payload.Length}");
        var transferId = BinaryPrimitives.ReadUInt32LittleEndian(Payload.AsSpan(0, 4));
        // Unlike the writer, this does not reject a negative totalSize. The receiver sees the
        // value as sent.
        var totalSize = BinaryPrimitives.ReadInt64LittleEndian(Payload.AsSpan(4, 8));
        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(Payload.AsSpan(12, 2));
        if (nameLen == 0 || nameLen > MaxFileNameBytes)
            throw new InvalidDataException($"FileTransferStart bad nameLen: {nameLen}");
        // Trailing bytes after the name are rejected as well as short payloads, so the layout must
        // match exactly.
        if (14 + nameLen != Payload.Length)
            throw new InvalidDataException($"FileTransferStart size mismatch: expected {14 + nameLen}, got {Payload.Length}");
        var name = Encoding.UTF8.GetString(Payload, 14, nameLen);
        return (transferId, totalSize, name);
    }

    /// <summary>
    /// Carries one chunk of file bytes.
    /// Payload layout: 4 (transferId) + 8 (chunkOffset) + N bytes of data.
    /// </summary>
    public static InputMessage MakeFileTransferChunk(uint transferId, long chunkOffset, ReadOnlySpan<byte> data)
    {
        if (chunkOffset < 0) throw new ArgumentOutOfRangeException(nameof(chunkOffset));
        var payload = new byte[4 + 8 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), transferId);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(4, 8), chunkOffset);
        data.CopyTo(payload.AsSpan(12));
        return new InputMessage { Type = InputType.FileTransferChunk, Payload = payload };
    }

    public (uint TransferId, long ChunkOffset, ReadOnlyMemory<byte> Data) AsFileTransferChunk()
    {
        if (Payload.Length < 12)
            throw new InvalidDataException($"FileTransferChunk too short: {Payload.Length}");
        var transferId = BinaryPrimitives.ReadUInt32LittleEndian(Payload.AsSpan(0, 4));
        var offset = BinaryPrimitives.ReadInt64LittleEndian(Payload.AsSpan(4, 8));
        // The data view shares the Payload array rather than copying it, so it stays valid only
        // while the payload isn't modified.
        var data = new ReadOnlyMemory<byte>(Payload, 12, Payload.Length - 12);
        return (transferId, offset, data);
    }

    /// <summary>
    /// Closes a transfer with the SHA-256 of the entire file.
    /// Payload: 4 (transferId) + 32 (sha256 bytes).
    /// </summary>
    public static InputMessage MakeFileTransferEnd(uint transferId, ReadOnlySpan<byte> sha256)
    {
        if (sha256.Length != 32)
            throw new ArgumentException($"SHA-256 must be 32 bytes (got {sha256.Length})", nameof(sha256));
        var payload = new byte[36];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), transferId);
        sha256.CopyTo(payload.AsSpan(4));
        return new InputMessage { Type = InputType.FileTransferEnd, Payload = payload };
    }

    public (uint TransferId, byte[] Sha256) AsFileTransferEnd()
    {
        if (Payload.Length != 36)
            throw new InvalidDataException($"FileTransferEnd payload must be 36 bytes (got {Payload.Length})");
        var transferId = BinaryPrimitives.ReadUInt32LittleEndian(Payload.AsSpan(0, 4));
        // The hash is copied out, so the caller may keep or change it without touching Payload.
        var sha = new byte[32];
        Buffer.BlockCopy(Payload, 4, sha, 0, 32);
        return (transferId, sha);
    }

    // ---------- shared helpers ----------

    private static int ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        var total = 0;
        while (total < count)
        {
            var got = stream.Read(buffer, offset + total, count - total);
            // A short count tells the caller the stream ended early. Read uses 0 to mean a clean
            // end and any other shortfall to mean truncation.
            if (got == 0) return total; // clean EOF
            total += got;
        }
        return total;
    }
}
