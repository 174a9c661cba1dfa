/*
 * Sends clipboard files, folders and images through ClipboardTransfer parts into a
 * ClipboardTransferReceiver that writes them into a staging folder. It also checks the
 * host-to-client file payload. A transfer starts with a manifest, continues with chunks and
 * finishes with an end part. The receiver returns a result only once the transfer is complete.
 * Unsafe paths, chunks that arrive out of order or too large, and cancelled transfers must leave
 * nothing on disk.
 */
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

public class ClipboardAndFileTests
{
    /// <summary>
    /// Accept returns null until the end part completes a transfer, so only the last non-null
    /// result is kept.
    /// </summary>
    private static ClipReceived? Feed(ClipboardTransferReceiver rx, IEnumerable<byte[]> parts)
    {
        ClipReceived? last = null;
        foreach (var p in parts) last = rx.Accept(p) ?? last;
        return last;
    }

    [Fact]
    public void CopiedFilesAndFoldersLandInTheStagingFolder()
    {
        var src = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(src, "nota.txt"), "olá");
        Directory.CreateDirectory(Path.Combine(src, "pasta", "sub"));
        // The file is 10 bytes larger than one chunk, so it has to cross a chunk boundary.
        var big = new byte[ClipboardTransfer.ChunkSize + 10];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(src, "pasta", "sub", "dados.bin"), big);
        File.WriteAllBytes(Path.Combine(src, "pasta", "vazio.bin"), Array.Empty<byte>());

        // The trailing "/" on the folder path still produces the top-level name "pasta". The
        // manifest must not refuse the list.
        var m = ClipboardTransfer.ManifestForFiles(new[] { Path.Combine(src, "nota.txt"), Path.Combine(src, "pasta") + "/" }, out var refusal)!;
        Assert.Null(refusal);
        Assert.Equal(new[] { "nota.txt", "pasta" }, m.TopLevel);
        // "olá" is 4 bytes in UTF-8 and the empty file adds 0. That gives big.Length plus 4 bytes
        // in total.
        Assert.Equal(big.Length + 4, m.TotalBytes);

        using var rx = new ClipboardTransferReceiver(TestSupport.TempDir());
        // Each top-level name is mapped to the source directory that contains it.
        var got = Feed(rx, ClipboardTransfer.PartsForFiles(m, new Dictionary<string, string> { ["nota.txt"] = src, ["pasta"] = src }))!;
        Assert.Equal(ClipKind.Files, got.Kind);
        Assert.Equal(new[] { "nota.txt", "pasta" }, got.TopLevelPaths.Select(Path.GetFileName));
        Assert.Equal("olá", File.ReadAllText(Path.Combine(got.Folder, "nota.txt")));
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(got.Folder, "pasta", "sub", "dados.bin")));
        Assert.True(File.Exists(Path.Combine(got.Folder, "pasta", "vazio.bin")));
        Assert.False(rx.InProgress);
    }

    [Fact]
    public void AnImageArrivesAsOnePngFile()
    {
        // Two full chunks plus one byte makes the image arrive as three chunks.
        var png = new byte[ClipboardTransfer.ChunkSize * 2 + 1];
        new Random(2).NextBytes(png);
        using var rx = new ClipboardTransferReceiver(TestSupport.TempDir());
        var got = Feed(rx, ClipboardTransfer.PartsForImage(png, out var manifest))!;
        Assert.Equal(ClipKind.Image, got.Kind);
        Assert.Equal(png, File.ReadAllBytes(Assert.Single(got.TopLevelPaths)));
        Assert.Equal(png.Length, manifest.TotalBytes);
    }

    [Fact]
    public void UnsafePathsOutOfOrderChunksAndCancelAreRefused()
    {
        var root = TestSupport.TempDir();
        using var rx = new ClipboardTransferReceiver(root);
        var evil = new ClipManifest { Id = Guid.NewGuid(), Kind = ClipKind.Files, TopLevel = { "x" } };
        evil.Items.Add(new ClipEntry { Path = "x/../../fora.txt", Size = 1 });
        // "x/../../fora.txt" climbs above the staging root. The receiver rejects the whole
        // manifest and creates no folder.
        Assert.Null(rx.Accept(ClipboardTransfer.Begin(evil)));
        Assert.False(rx.InProgress);
        Assert.Empty(Directory.GetDirectories(root));

        var ok = new ClipManifest { Id = Guid.NewGuid(), Kind = ClipKind.Files, TopLevel = { "a.txt" } };
        ok.Items.Add(new ClipEntry { Path = "a.txt", Size = 4 });
        rx.Accept(ClipboardTransfer.Begin(ok));
        // Nothing has been written yet, so a chunk that starts at 2 leaves a gap. Five bytes at 0
        // would run past the declared Size of 4. Both chunks are ignored and the file stays empty.
        rx.Accept(ClipboardTransfer.Chunk(ok.Id, 0, 2, new byte[] { 1, 2 }));      // gap: dropped
        rx.Accept(ClipboardTransfer.Chunk(ok.Id, 0, 0, new byte[] { 1, 2, 3, 4, 5 })); // past Size: dropped
        // The staging folder for a transfer is named after its Id, written as 32 hex digits with
        // no hyphens.
        var folder = Path.Combine(root, ok.Id.ToString("N"));
        Assert.Equal(0, new FileInfo(Path.Combine(folder, "a.txt")).Length);
        // Cancel deletes the partial folder. An End part that arrives afterwards finds no transfer
        // and returns null.
        rx.Accept(ClipboardTransfer.Cancel(ok.Id));
        Assert.False(Directory.Exists(folder));
        Assert.Null(rx.Accept(ClipboardTransfer.End(ok.Id)));

        // Parent references, drive-relative paths, reserved device names, a trailing dot and the
        // empty string are all refused.
        foreach (var bad in new[] { "..", "a/../b", "C:x", "nul.txt", "com1", "x/ends.", "" })
            Assert.Null(ClipboardTransfer.SafeRelative(bad));
        // Leading separators are removed and both slash styles become the platform separator.
        Assert.Equal(Path.Combine("a", "b.txt"), ClipboardTransfer.SafeRelative("/a\\b.txt"));
        Assert.False(ClipboardTransfer.TryParse(new byte[] { 2, 1, 2 }, out _));
    }

    [Fact]
    public void FileFromServerPayload_CarriesNameHashAndData()
    {
        var hash = new byte[32];
        hash[0] = 0xAB;
        // The first chunk carries the name and a 32-byte hash. A middle chunk carries neither, so
        // both decode as null.
        var one = FileFromServerPayload.Decode(FileFromServerPayload.Encode(3, 5, 0, true, true, "a.txt", hash, new byte[] { 1, 2, 3, 4, 5 }));
        Assert.Equal((3u, 5L, 0L, true, true, "a.txt"), (one.TransferId, one.TotalSize, one.ChunkOffset, one.IsFirst, one.IsLast, one.Name));
        Assert.Equal(hash, one.Hash);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, one.Data.ToArray());

        var middle = FileFromServerPayload.Decode(FileFromServerPayload.Encode(3, 9, 4, false, false, null, default, new byte[] { 7 }));
        Assert.Null(middle.Name);
        Assert.Null(middle.Hash);
        Assert.Equal(new byte[] { 7 }, middle.Data.ToArray());

        // A first chunk with an empty name is refused, and so is a last chunk with a hash that is
        // not 32 bytes. A payload cut to 25 bytes fails to decode.
        Assert.Throws<ArgumentException>(() => FileFromServerPayload.Encode(1, 1, 0, true, false, "", default, default));
        Assert.Throws<ArgumentException>(() => FileFromServerPayload.Encode(1, 1, 0, false, true, null, new byte[3], default));
        var truncated = FileFromServerPayload.Encode(1, 1, 0, true, false, "nome-longo", default, default)[..25];
        Assert.Throws<InvalidDataException>(() => FileFromServerPayload.Decode(truncated));
    }
}
