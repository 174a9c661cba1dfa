using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalveVik.Protocol;
using Xunit;

namespace GalveVik.Tests.Protocol;

[Collection("OperationsCatalog.FilePath")]
public class RecordsAndFilesTests
{
    [Fact]
    public void ShortId_DerivesFormatsParsesAndWraps()
    {
        var id = ShortId.DeriveFromFingerprint("host-key-1");
        Assert.Equal(id, ShortId.DeriveFromFingerprint("host-key-1"));
        Assert.True(ShortId.IsValid(id) && ShortId.IsValid(ShortId.Random()));
        Assert.Equal(ShortId.DeriveFromFingerprint(""), ShortId.DeriveFromFingerprint(null!));
        Assert.Equal(ShortId.Min, ShortId.Next(ShortId.Max));
        Assert.Equal("123 456 789", ShortId.Format(123456789));
        Assert.Equal("42", ShortId.Format(42));
        Assert.Equal(123456789, ShortId.Parse(" (123)-456 789 "));
        Assert.Equal(0, ShortId.Parse("12345678"));
        Assert.Equal(0, ShortId.Parse("1234567890"));
        Assert.Equal(0, ShortId.Parse("abc"));
    }

    private static readonly Encoding Latin1 = Encoding.Latin1;

    private static string SmallPdf(string titleLiteral)
    {
        var path = Path.Combine(TestSupport.TempDir(), "doc.pdf");
        var body = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\n" +
                   "3 0 obj\n<< /Title (" + titleLiteral + ") /Author (Ana) >>\nendobj\n";
        var xref = body.Length;
        body += "xref\n0 4\n0000000000 65535 f\r\n0000000009 00000 n\r\n0000000058 00000 n\r\n0000000111 00000 n\r\n" +
                "trailer\n<< /Size 4 /Root 1 0 R /Info 3 0 R >>\nstartxref\n" + xref + "\n%%EOF\n";
        File.WriteAllBytes(path, Latin1.GetBytes(body));
        return path;
    }

    [Fact]
    public void PdfRepair_AppendsAFixedInfoRevision()
    {
        var path = SmallPdf(Latin1.GetString(Encoding.UTF8.GetBytes("Relatório")));
        var before = new FileInfo(path).Length;
        var logs = new List<string>();
        Assert.Equal("Relatório", PdfMetadataRepair.RepairInPlace(path, logs.Add));
        var text = Latin1.GetString(File.ReadAllBytes(path));
        Assert.True(text.Length > before);
        Assert.Contains("/Title <FEFF00520065006C0061007400F300720069006F>", text);
        Assert.Contains("/Prev ", text);
        Assert.Single(logs);
        Assert.Equal("Relatório", PdfMetadataRepair.ReadRepairedTitle(path));

        var repaired = File.ReadAllBytes(path);
        PdfMetadataRepair.RepairInPlace(path);
        Assert.Equal(repaired, File.ReadAllBytes(path));
        File.AppendAllText(path, "3 0 obj\n<< /Title (Final) >>\nendobj\n", Latin1);
        Assert.Equal("Final", PdfMetadataRepair.ReadRepairedTitle(path));
    }

    [Fact]
    public void PdfRepair_LeavesCleanAndForeignFilesAlone()
    {
        var clean = SmallPdf(@"Plano \(2024\)");
        var len = new FileInfo(clean).Length;
        Assert.Equal("Plano (2024)", PdfMetadataRepair.RepairInPlace(clean));
        Assert.Equal(len, new FileInfo(clean).Length);

        var latin = SmallPdf(@"Caf\351");
        Assert.Equal("Café", PdfMetadataRepair.RepairInPlace(latin));
        Assert.Equal("Café", PdfMetadataRepair.ReadRepairedTitle(SmallPdf(@"\376\377\000C\000a\000f\000\351")));

        var notPdf = Path.Combine(TestSupport.TempDir(), "x.txt");
        File.WriteAllText(notPdf, new string('x', 100));
        Assert.Null(PdfMetadataRepair.RepairInPlace(notPdf));
        Assert.Null(PdfMetadataRepair.ReadRepairedTitle(notPdf + ".missing"));
        Assert.Equal("é", PdfMetadataRepair.FixMojibake("Ã©"));
        Assert.Equal("é", PdfMetadataRepair.FixMojibake("é"));
    }

    private static byte[] StunResponse(byte[] txid, ushort attr, IPAddress ip, ushort port, bool xor)
    {
        var msg = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0), 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), 12);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), Stun.MagicCookie);
        txid.CopyTo(msg, 8);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(20), attr);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(22), 8);
        msg[25] = 0x01;
        var addr = ip.GetAddressBytes();
        if (xor)
        {
            port ^= (ushort)(Stun.MagicCookie >> 16);
            for (int i = 0; i < 4; i++) addr[i] ^= (byte)(Stun.MagicCookie >> (24 - 8 * i));
        }
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(26), port);
        addr.CopyTo(msg, 28);
        return msg;
    }

    [Fact]
    public void Stun_BuildsRequestsAndReadsTheMappedAddress()
    {
        var req = Stun.BuildRequest(out var txid);
        Assert.Equal(20, req.Length);
        Assert.True(Stun.IsStun(req));
        Assert.Equal(txid, req[8..20]);

        var xored = StunResponse(txid, 0x0020, IPAddress.Loopback, 40000, xor: true);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 40000), Stun.ParseResponse(xored, txid));
        var plain = StunResponse(txid, 0x0001, IPAddress.Loopback, 40001, xor: false);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 40001), Stun.ParseResponse(plain, txid));
        Assert.Null(Stun.ParseResponse(xored, new byte[12]));
        Assert.Null(Stun.ParseResponse(req, txid));
        Assert.False(Stun.IsStun(new byte[] { 0xC0, 1, 2 }));

        Environment.SetEnvironmentVariable("P3R_STUN", " stun.local:3478 ; other:1 ");
        try { Assert.Equal(new[] { "stun.local:3478", "other:1" }, Stun.Servers()); }
        finally { Environment.SetEnvironmentVariable("P3R_STUN", null); }
        Assert.Equal(Stun.DefaultServers, Stun.Servers());
    }

    [Fact]
    public void HostIdentity_SavesAndLoadsTheSharedFile()
    {
        try
        {
            new HostIdentity { Id = 123456789, Name = "caixa", Tunnel = "t-1", Fingerprint = "ff" }.TrySave();
            var back = HostIdentity.Load()!;
            Assert.Equal((123456789L, "caixa", "t-1", "ff"), (back.Id, back.Name, back.Tunnel, back.Fingerprint));
            File.WriteAllText(HostIdentity.FilePath, "{corrupt");
            Assert.Null(HostIdentity.Load());
        }
        finally { File.Delete(HostIdentity.FilePath); }
    }

    [Fact]
    public void OperationsCatalog_WritesOneJsonLineAnEventAndRotates()
    {
        var path = Path.Combine(TestSupport.TempDir(), "logs", "operations.log");
        var old = OperationsCatalog.FilePath;
        OperationsCatalog.FilePath = path;
        try
        {
            OperationsCatalog.Ok(OperationsCatalog.Categories.Display, "cds_apply", new Dictionary<string, object?> { ["w"] = 1920 });
            OperationsCatalog.Fail(OperationsCatalog.Categories.Error, "boom", new InvalidOperationException("nope"));
            Assert.Throws<InvalidOperationException>(() => OperationsCatalog.Timed<int>("probe", "t", () => throw new InvalidOperationException("late")));
            Assert.Equal(7, OperationsCatalog.Timed("probe", "t2", () => 7));

            var lines = File.ReadAllLines(path).Select(l => JsonSerializer.Deserialize<OperationsCatalog.Event>(l)!).ToList();
            Assert.Equal(new[] { "ok", "fail", "fail", "ok" }, lines.Select(e => e.Status));
            Assert.Equal("nope", lines[1].Details!["exceptionMessage"]!.ToString());
            Assert.NotNull(lines[2].DurationMs);

            using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(OperationsCatalog.MaxBytes);
            OperationsCatalog.Ok("lifecycle", "after");
            Assert.True(File.Exists(path + ".1"));
            Assert.Single(File.ReadAllLines(path));
        }
        finally { OperationsCatalog.FilePath = old; }
    }

    [Fact]
    public void RotatingLog_AppendsRollsOverAndNeverThrows()
    {
        var path = Path.Combine(TestSupport.TempDir(), "new", "diag.log");
        Assert.True(RotatingLog.TryAppend(path, "a\n"));
        Assert.True(RotatingLog.TryAppend(path, "b\n"));
        Assert.Equal("a\nb\n", File.ReadAllText(path));
        using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(RotatingLog.MaxBytes);
        Assert.True(RotatingLog.TryAppend(path, "c\n"));
        Assert.Equal("c\n", File.ReadAllText(path));
        Assert.Equal(RotatingLog.MaxBytes, new FileInfo(path + ".1").Length);
        Assert.False(RotatingLog.TryAppend(Path.GetDirectoryName(path)!, "x"));
    }

    [Fact]
    public async Task UpdateChecker_ReadsAFileManifestAndRefusesABadHash()
    {
        var dir = TestSupport.TempDir();
        var blob = Path.Combine(dir, "setup.exe");
        File.WriteAllBytes(blob, new byte[] { 1, 2, 3 });
        var manifest = Path.Combine(dir, "manifest.json");
        File.WriteAllText(manifest, "{\"latestVersion\":\"1.2.0\",\"releaseNotes\":\"novidades\",\"client\":{\"url\":\"" + new Uri(blob) + "\",\"sha256\":\"00\"}}");
        var url = new Uri(manifest).ToString();

        var newer = await UpdateChecker.CheckAsync(url, new Version(1, 0));
        Assert.True(newer.IsNewer);
        Assert.Equal("novidades", newer.Manifest.ReleaseNotes);
        Assert.False((await UpdateChecker.CheckAsync(url, new Version(1, 2, 0))).IsNewer);

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadAndApplyAsync(newer.Manifest.Client!));
        Assert.Contains("sha256 mismatch", ex.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => UpdateChecker.DownloadAndApplyAsync(new UpdateBinary { Url = url }));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "galvevik-upgrade-*"));

        File.WriteAllText(manifest, "{\"latestVersion\":\"1\"}");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.CheckAsync(url, new Version(1, 0)));
        await Assert.ThrowsAsync<ArgumentException>(() => UpdateChecker.CheckAsync(" ", new Version(1, 0)));

        UpdateChecker.SetConfiguredUrl("https://updates.local/\"m\".json");
        Assert.Equal("https://updates.local/\"m\".json", UpdateChecker.GetConfiguredUrl());
    }
}
