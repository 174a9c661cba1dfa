/*
 * Moves clipboard content as byte parts tagged by a leading opcode: one Begin carrying a JSON
 * manifest, Chunk parts holding file bytes by item index and offset, then End, all under the
 * manifest's guid. ManifestForFiles walks copied paths into a bounded, directories-first manifest.
 * PartsForFiles and PartsForImage lazily turn a manifest into that sequence. TryParse decodes a
 * part, and SafeRelative vets relative paths from a received manifest.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Protocol;

/// What kind of clipboard payload is being transferred.
public enum ClipKind { Files, Image, Text }

/// <summary>
/// Path is slash-separated and starts with a top-level name; Size counts only when Dir is false.
/// </summary>
public sealed class ClipEntry
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("dir")] public bool Dir { get; set; }
}

/// <summary>
/// Chunk parts name an entry by its position in Items, so both ends rely on the same list order.
/// </summary>
public sealed class ClipManifest
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("kind")] public ClipKind Kind { get; set; }
    [JsonPropertyName("top")] public List<string> TopLevel { get; set; } = new();
    [JsonPropertyName("items")] public List<ClipEntry> Items { get; set; } = new();
    [JsonPropertyName("note")] public string? Note { get; set; }

    [JsonIgnore] public long TotalBytes => Items.Where(i => !i.Dir).Sum(i => i.Size);
}

/// One complete copied-files set that has arrived: a staging folder whose FIRST level is
/// exactly TopLevelPaths (folders included), ready to drop into a paste.
public sealed class ClipReceived
{
    public string Folder { get; init; } = "";
    public List<string> TopLevelPaths { get; init; } = new();
    public ClipKind Kind { get; init; }
}

/// Wire side of the clipboard pipe. A payload is [op][op data]: Begin (op 1) carries a
/// JSON ClipManifest; Chunk is [op 2][guid][i32 item][i64 offset][data]; End (3) /
/// Cancel (4) are [op][guid]. One guid per transfer.
public static class ClipboardTransfer
{
    public const int ChunkSize = 64 * 1024;
    /// <summary>
    /// 256 &lt;&lt; 20 is 268,435,456 bytes; both limits bound a files manifest while it is built.
    /// </summary>
    public const long MaxTotalBytes = 256L << 20;
    public const int MaxItems = 2000;

    private const byte OpBegin = 1, OpChunk = 2, OpEnd = 3, OpCancel = 4;
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static byte[] Begin(ClipManifest m)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(m, Json);
        var b = new byte[1 + json.Length];
        b[0] = OpBegin;
        json.CopyTo(b, 1);
        return b;
    }

    public static byte[] Chunk(Guid id, int item, long offset, ReadOnlySpan<byte> data)
    {
        // Layout: byte 0 opcode, 1–16 guid, 17–20 item, 21–28 offset, then data, hence the 29-byte
        // header that TryParse reads back at the same offsets.
        var b = new byte[29 + data.Length];
        b[0] = OpChunk;
        id.TryWriteBytes(b.AsSpan(1));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(17), item);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(21), offset);
        data.CopyTo(b.AsSpan(29));
        return b;
    }

    public static byte[] End(Guid id)
    {
        var b = new byte[17]; b[0] = OpEnd; id.TryWriteBytes(b.AsSpan(1)); return b;
    }

    public static byte[] Cancel(Guid id)
    {
        var b = new byte[17]; b[0] = OpCancel; id.TryWriteBytes(b.AsSpan(1)); return b;
    }

    public enum PartKind { Begin, Chunk, End, Cancel }
    /// <summary>
    /// Which members are set depends on Kind: Manifest only for Begin; Item, Offset and Data only
    /// for Chunk; Id for all four.
    /// </summary>
    public readonly struct Part
    {
        public PartKind Kind { get; init; }
        public Guid Id { get; init; }
        public ClipManifest? Manifest { get; init; }
        public int Item { get; init; }
        public long Offset { get; init; }
        public ReadOnlyMemory<byte> Data { get; init; }
    }

    /// Walk the clipboard's top-level paths into a manifest, hard-bounded by count and bytes.
    /// Symlinks / reparse points are not followed, and top-level NAMES are kept exactly as copied.
    public static ClipManifest? ManifestForFiles(IEnumerable<string> topLevelPaths, out string? refusal)
    {
        refusal = null;
        var m = new ClipManifest { Id = Guid.NewGuid(), Kind = ClipKind.Files };
        long total = 0;
        var enumOpts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System,
        };
        try
        {
            foreach (var raw in topLevelPaths)
            {
                string full, name;
                // Trailing separators are trimmed so a folder path ending in a separator still
                // yields its own name; a path that yields no name is skipped.
                try { full = Path.GetFullPath(raw).TrimEnd('\\', '/'); name = Path.GetFileName(full); }
                catch { continue; }
                if (string.IsNullOrEmpty(name)) continue;

                if (File.Exists(full))
                {
                    long len;
                    // A file whose length can't be read is left out entirely, not listed with size
                    // zero.
                    try { len = new FileInfo(full).Length; } catch { continue; }
                    m.TopLevel.Add(name);
                    m.Items.Add(new ClipEntry { Path = name, Size = len });
                    total += len;
                }
                else if (Directory.Exists(full))
                {
                    m.TopLevel.Add(name);
                    m.Items.Add(new ClipEntry { Path = name, Dir = true });
                    foreach (var fsi in new DirectoryInfo(full).EnumerateFileSystemInfos("*", enumOpts))
                    {
                        // Stops the walk once a limit is exceeded; the checks after it then refuse
                        // the whole manifest instead of sending part of it.
                        if (m.Items.Count > MaxItems || total > MaxTotalBytes) break;
                        try
                        {
                            // Nested entries get the top name plus the slash-separated relative
                            // path, e.g. sub/a.txt under folder Docs becomes Docs/sub/a.txt.
                            if (fsi is DirectoryInfo d) m.Items.Add(new ClipEntry { Path = name + "/" + Rel(full, d.FullName), Dir = true });
                            else if (fsi is FileInfo f) { m.Items.Add(new ClipEntry { Path = name + "/" + Rel(full, f.FullName), Size = f.Length }); total += f.Length; }
                        }
                        catch { /* vanished mid-walk */ }
                    }
                }
                // Also checked for plain files, so a single file over the byte limit is refused
                // too.
                if (m.Items.Count > MaxItems) { refusal = $"são mais de {MaxItems} arquivos"; return null; }
                if (total > MaxTotalBytes) { refusal = $"são mais de {MaxTotalBytes >> 20} MB"; return null; }
            }
        }
        catch (Exception e) { refusal = "não foi possível ler os arquivos (" + e.GetType().Name + ")"; return null; }
        if (m.TopLevel.Count == 0) { refusal = "nada que possa ser copiado"; return null; }
        // Dirs first so the receiver can create the tree before files land.
        m.Items = m.Items.Where(i => i.Dir).Concat(m.Items.Where(i => !i.Dir)).ToList();
        return m;

        static string Rel(string root, string path) =>
            Path.GetRelativePath(root, path).Replace('\\', '/');
    }

    /// Stream a files-manifest's full part sequence. sourceRoots maps top-level name -> folder path.
    public static IEnumerable<byte[]> PartsForFiles(ClipManifest m, IReadOnlyDictionary<string, string> sourceRoots)
    {
        // Runs lazily as the caller enumerates; buf can be reused because Chunk copies the data
        // into a new array.
        yield return Begin(m);
        var buf = new byte[ChunkSize];
        for (var i = 0; i < m.Items.Count; i++)
        {
            var e = m.Items[i];
            // Zero-length files and folders send no Chunk, so only their manifest entry describes
            // them.
            if (e.Dir || e.Size == 0) continue;
            var top = e.Path.Split('/')[0];
            if (!sourceRoots.TryGetValue(top, out var root)) continue;
            // The entry path still begins with its top-level name, so the mapped folder acts as
            // its parent: root R and Docs/a.txt give R/Docs/a.txt with the platform separator.
            var abs = Path.Combine(root, e.Path.Replace('/', Path.DirectorySeparatorChar));
            FileStream? fs = null;
            // A missing root or a file that won't open is skipped without notice; End is still
            // sent.
            try { fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch { continue; }
            using (fs)
            {
                long off = 0;
                while (off < e.Size)
                {
                    // Reads never pass the manifest size, so a file that grew is cut off and one
                    // that shrank ends early at end-of-file.
                    var n = fs.Read(buf, 0, (int)Math.Min(buf.Length, e.Size - off));
                    if (n <= 0) break;
                    yield return Chunk(m.Id, i, off, buf.AsSpan(0, n));
                    off += n;
                }
            }
        }
        yield return End(m.Id);
    }

    /// Image payload: PNG bytes as a single-item manifest under a fixed name.
    public static IEnumerable<byte[]> PartsForImage(byte[] png, out ClipManifest manifest)
    {
        // Built here because an iterator method can't take an out parameter; ImageParts yields the
        // parts only when enumerated.
        manifest = new ClipManifest { Id = Guid.NewGuid(), Kind = ClipKind.Image };
        manifest.TopLevel.Add("imagem.png");
        manifest.Items.Add(new ClipEntry { Path = "imagem.png", Size = png.Length });
        return ImageParts(manifest, png);
    }

    private static IEnumerable<byte[]> ImageParts(ClipManifest m, byte[] png)
    {
        yield return Begin(m);
        // E.g. 150,000 bytes give chunks at 0, 65,536 and 131,072 of 65,536, 65,536 and 18,928
        // bytes, all item 0.
        for (int off = 0; off < png.Length; off += ChunkSize)
            yield return Chunk(m.Id, 0, off, png.AsSpan(off, Math.Min(ChunkSize, png.Length - off)));
        yield return End(m.Id);
    }

    public static bool TryParse(ReadOnlyMemory<byte> payload, out Part part)
    {
        part = default;
        var span = payload.Span;
        if (span.Length < 1) return false;
        try
        {
            switch (span[0])
            {
                case OpBegin:
                    // Bad JSON throws and is caught below as false; the part's Id comes from the
                    // manifest itself.
                    var m = JsonSerializer.Deserialize<ClipManifest>(span[1..], Json);
                    if (m is null) return false;
                    part = new Part { Kind = PartKind.Begin, Id = m.Id, Manifest = m };
                    return true;
                case OpChunk:
                    // A payload of just the 29-byte header parses as a chunk with empty data; Data
                    // slices payload rather than copying it.
                    if (span.Length < 29) return false;
                    part = new Part { Kind = PartKind.Chunk, Id = new Guid(span.Slice(1, 16)),
                        Item = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(17, 4)),
                        Offset = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(21, 8)),
                        Data = payload.Slice(29) };
                    return true;
                case OpEnd:
                    if (span.Length < 17) return false;
                    part = new Part { Kind = PartKind.End, Id = new Guid(span.Slice(1, 16)) };
                    return true;
                case OpCancel:
                    if (span.Length < 17) return false;
                    part = new Part { Kind = PartKind.Cancel, Id = new Guid(span.Slice(1, 16)) };
                    return true;
                default:
                    return false;
            }
        }
        catch { return false; }
    }

    /// Untrusted relative path from a manifest/stream: returns a safe relative path or null
    /// (reject traversal, absolute roots, drive prefix, device names, empty or weird segments).
    public static string? SafeRelative(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return null;
        // Backslashes count as separators and empty segments drop out, so "/a//b" gives segments a
        // and b and the leading slash vanishes.
        var segs = rel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length == 0 || segs.Length > 32) return null;
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var s in segs)
        {
            if (s == "." || s == "..") return null;
            // The colon check also rejects a drive prefix such as C: in the first segment.
            if (s.IndexOfAny(invalid) >= 0 || s.Contains(':')) return null;
            if (s.Length > 200) return null;
            if (s[^1] is ' ' or '.') return null;
            if (IsDeviceName(s)) return null;
        }
        return string.Join(Path.DirectorySeparatorChar, segs);
    }

    private static bool IsDeviceName(string seg)
    {
        // Only the part before the first dot counts, trailing spaces trimmed and upper-cased:
        // nul.txt and "Con .log" both give reserved stems.
        var stem = seg.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        // Matches COM or LPT followed by one digit or a superscript 1–3, e.g. com1 or LPT²; COM10
        // has a five-letter stem and passes.
        return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
            && (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³');
    }
}
