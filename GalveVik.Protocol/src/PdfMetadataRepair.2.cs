using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalveVik.Protocol;

/// <summary>
/// String-literal PDF metadata repair for uploaded files whose Info dict
/// text (Title, Author, Subject, Keywords) holds UTF-8 bytes stored as an
/// untagged literal string — no BOM, bytes &gt;= 0x80 — which viewers then
/// display as mojibake.
///
/// <para><b>Scope:</b> Info-dict literal strings only. Hex strings are not
/// rewritten.</para>
///
/// <para>When a literal contains mojibake, it is rewritten as a UTF-16BE hex
/// string. The fix is appended as a minimal incremental update whose
/// trailer's <c>/Prev</c> points at the file's last <c>startxref</c> value.
/// The file must start with '%' and be at least 32 bytes long.</para>
///
/// <para>Literal strings are decoded with <see cref="UnescapeLiteral"/>
/// before <see cref="FixMojibake"/> is applied.</para>
///
/// Implementation uses <see cref="Encoding.GetEncoding(int)"/> 28591 (ISO-8859-1,
/// byte↔char 1:1) so the document round-trips losslessly through string ops.
/// </summary>
public static class PdfMetadataRepair
{
    /// <summary>1:1 byte→char for PDF scanning.</summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>Strict UTF-8 decode: malformed sequences throw.</summary>
    private static readonly UTF8Encoding Utf8Strict =
        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Literal keys we repair. Other Info entries are left
    /// untouched.</summary>
    private static readonly string[] TextKeys = { "Title", "Author", "Subject", "Keywords" };

    /// <summary>
    /// Heuristic: when s has at least one char in 128..255 and none above 255,
    /// treat its chars as bytes and decode them as strict UTF-8. Returns the
    /// decoded text, or s unchanged when the heuristic doesn't apply or the
    /// bytes are not valid UTF-8.
    /// </summary>
    public static string FixMojibake(string? s)
    {
        // For null this returns null despite the non-null return type. An empty string comes back
        // unchanged.
        if (string.IsNullOrEmpty(s)) return s!;

        var hasMetadataLikeChar = s.Any(c => c >= 128 && c <= 255);
        var hasOutOfRange = s.Any(c => c > 255);
        // Any char above 255 can't have come from a byte-per-char decode, so the string is left
        // alone.
        if (!hasMetadataLikeChar || hasOutOfRange)
            return s;

        try
        {
            var raw = Latin1.GetBytes(s);
            // The strict decoder throws on invalid UTF-8, so real Latin-1 text such as a lone é
            // (0xE9) survives unchanged. 0xC3 0xA9 decodes to é.
            return Utf8Strict.GetString(raw);
        }
        catch
        {
            return s;
        }
    }

    /// <summary>
    /// Read-back helper: extract Title from the PDF (literal or hex) and apply
    /// <see cref="FixMojibake"/> to literal values. Hex-string Title values
    /// are already decoded — they are not mojibake-repaired.
    /// Returns null when no Title is found or the file can't be read.
    /// </summary>
    public static string? ReadRepairedTitle(string pdfPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(pdfPath);
            var text = Latin1.GetString(bytes);
            var (title, isHex) = FindInfoString(text, "Title");
            if (title == null) return null;
            return isHex ? title : FixMojibake(title);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If the PDF has mojibake-class metadata literals, append a repaired
    /// update (affected keys rewritten as UTF-16BE hex strings).
    /// Returns the (repaired) Title literal when one was found, otherwise null;
    /// null also when the file was skipped.
    /// </summary>
    public static string? RepairInPlace(string pdfPath, Action<string>? log = null)
    {
        try
        {
            var originalBytes = File.ReadAllBytes(pdfPath);
            // The checks that the file starts with '%' and is at least 32 bytes turn non-PDF files
            // away before any regex scanning.
            if (originalBytes.Length < 32 || originalBytes[0] != (byte)'%') return null;

            var text = Latin1.GetString(originalBytes);
            // Taking the last match follows the newest incremental update, since later updates are
            // appended at the end of the file.
            var infoM = LastMatch(text, @"/Info\s+(\d+)\s+(\d+)\s+R");
            var rootM = LastMatch(text, @"/Root\s+(\d+)\s+(\d+)\s+R");
            var sizeM = LastMatch(text, @"/Size\s+(\d+)");
            var startM = LastMatch(text, @"startxref\s+(\d+)");
            if (infoM == null || rootM == null || sizeM == null || startM == null) return null;

            int infoObj = int.Parse(infoM.Groups[1].Value);
            int infoGen = int.Parse(infoM.Groups[2].Value);
            int rootObj = int.Parse(rootM.Groups[1].Value);
            int rootGen = int.Parse(rootM.Groups[2].Value);
            int size = int.Parse(sizeM.Groups[1].Value);
            long prevStart = long.Parse(startM.Groups[1].Value);

            // The lookbehind stops "12 0 obj" from matching inside "112 0 obj". The last body is
            // the live one.
            var infoBody = LastMatch(
                text,
                @"(?s)(?<![0-9])" + infoObj + @"\s+" + infoGen + @"\s+obj\b(.*?)endobj");
            if (infoBody == null) return null;

            var bodyTxt = infoBody.Groups[1].Value;
            var dictStart = bodyTxt.IndexOf("<<", StringComparison.Ordinal);
            var dictEnd = bodyTxt.LastIndexOf(">>", StringComparison.Ordinal);
            if (dictStart < 0 || dictEnd < 0 || dictEnd <= dictStart) return null;
            var origDict = bodyTxt.Substring(dictStart, dictEnd - dictStart + 2);

            string? repairedTitle = null;
            string updatedDict = origDict;
            bool changed = false;

            foreach (var key in TextKeys)
            {
                var strMatch = Regex.Match(updatedDict, @"/" + key + @"\s*\(((?:[^()\\]|\\.)*)\)");
                if (!strMatch.Success) continue;

                var rawLiteral = UnescapeLiteral(strMatch.Groups[1].Value);
                var repaired = FixMojibake(rawLiteral);
                if (key == "Title") repairedTitle = repaired;

                // Literals that need no repair are left alone.
                if (!ReferenceEquals(repaired, rawLiteral) && repaired != rawLiteral)
                {
                    // A FEFF BOM plus UTF-16BE is how PDF marks Unicode text strings. Each char
                    // becomes 4 hex digits, so é becomes 00E9.
                    string repl = "/" + key + " <FEFF" + ToUtf16BeHex(repaired) + ">";
                    updatedDict =
                        updatedDict.Substring(0, strMatch.Index) +
                        repl +
                        updatedDict.Substring(strMatch.Index + strMatch.Length);
                    changed = true;
                }
            }

            if (!changed) return repairedTitle;

            var updatedBody = "\n" + infoObj + " " + infoGen + " obj\n" + updatedDict + "\nendobj\n";
            var updatedBytes = Latin1.GetBytes(updatedBody);
            // The +1 skips the leading newline of updatedBody, so the xref entry points at the
            // object number itself.
            long infoOffset = originalBytes.Length + 1;
            // startxref must point at the "xref" keyword, which begins right after the object
            // body.
            long newStart = originalBytes.Length + updatedBytes.Length;
            var trailer =
                "xref\n" + infoObj + " 1\n" +
                infoOffset.ToString("D10") + " " + infoGen.ToString("D5") + " n\r\n" +
                "trailer\n<< /Size " + size + " /Root " + rootObj + " " + rootGen +
                " R /Info " + infoObj + " " + infoGen + " R /Prev " + prevStart +
                " >>\nstartxref\n" + newStart + "\n%%EOF\n";
            var trailerBytes = Latin1.GetBytes(trailer);

            using (var fs = new FileStream(pdfPath, FileMode.Append, FileAccess.Write))
            {
                fs.Write(updatedBytes, 0, updatedBytes.Length);
                fs.Write(trailerBytes, 0, trailerBytes.Length);
            }

            log?.Invoke("pdf-title-repair: fixed metadata → title='" + repairedTitle + "'");
            return repairedTitle;
        }
        catch (Exception ex)
        {
            log?.Invoke("pdf-title-repair: skipped (" + ex.Message + ")");
            return null;
        }
    }

    /// <summary>
    /// Resolve an Info dictionary text value. Returns the value plus a flag
    /// for hex-encoded or UTF-16BE values (already decoded; do not pass through
    /// FixMojibake).
    /// </summary>
    private static (string? Value, bool IsHex) FindInfoString(string text, string key)
    {
        var infoM = LastMatch(text, @"/Info\s+(\d+)\s+(\d+)\s+R");
        if (infoM == null) return (null, false);

        int infoObj = int.Parse(infoM.Groups[1].Value);
        int infoGen = int.Parse(infoM.Groups[2].Value);
        var infoBody = LastMatch(
            text,
            @"(?s)(?<![0-9])" + infoObj + @"\s+" + infoGen + @"\s+obj\b(.*?)endobj");
        if (infoBody == null) return (null, false);
        var dict = infoBody.Groups[1].Value;

        var strMatch = Regex.Match(dict, @"/" + key + @"\s*\(((?:[^()\\]|\\.)*)\)");
        if (strMatch.Success)
        {
            var lit = UnescapeLiteral(strMatch.Groups[1].Value);
            // A literal can hold UTF-16BE text behind the FE FF mark, read like a hex string.
            return lit.StartsWith("\u00FE\u00FF", StringComparison.Ordinal)
                ? (Encoding.BigEndianUnicode.GetString(Latin1.GetBytes(lit), 2, lit.Length - 2), true)
                : (lit, false);
        }

        var hexMatch = Regex.Match(dict, @"/" + key + @"\s*<([0-9A-Fa-f\s]+)>");
        if (hexMatch.Success)
            return (DecodeHexString(hexMatch.Groups[1].Value), true);

        return (null, false);
    }

    /// <summary>Last match in the file (last /Info, /Root, /Size,
    /// startxref wins).</summary>
    private static Match? LastMatch(string text, string pattern)
    {
        Match? last = null;
        for (var m = Regex.Match(text, pattern); m.Success; m = m.NextMatch())
            last = m;
        return last;
    }

    private static string ToUtf16BeHex(string s)
    {
        var sb = new StringBuilder(s.Length * 4);
        foreach (var c in s) sb.Append(((int)c).ToString("X4"));
        return sb.ToString();
    }

    private static string DecodeHexString(string hex)
    {
        var clean = new string(hex.Where(Uri.IsHexDigit).ToArray());
        // An odd digit count is padded with a trailing 0, which PDF defines for hex strings. "ABC"
        // is read as AB C0.
        if (clean.Length % 2 != 0) clean += "0";
        var len = clean.Length / 2;
        var bytes = new byte[len];
        for (var i = 0; i < len; i++)
            bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);

        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        // Hex strings without a BOM are mapped byte-for-char here instead of being decoded as
        // PDFDocEncoding.
        return Latin1.GetString(bytes);
    }

    /// <summary>
    /// Decode PDF literal-string backslash escapes: \n \r \t \b \f, escaped
    /// parentheses and backslash, and up to three octal digits. Unknown
    /// escapes pass the escaped char through.
    /// </summary>
    private static string UnescapeLiteral(string lit)
    {
        var sb = new StringBuilder(lit.Length);
        for (var i = 0; i < lit.Length; i++)
        {
            var c = lit[i];
            if (c == '\\' && i + 1 < lit.Length)
            {
                var n = lit[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '(': case ')': case '\\': sb.Append(n); break;
                    // A backslash before a line break continues the line: both are dropped.
                    case '\r': if (i + 1 < lit.Length && lit[i + 1] == '\n') i++; break;
                    case '\n': break;
                    default:
                        if (n >= '0' && n <= '7')
                        {
                            int oct = n - '0';
                            // At most three octal digits in total are taken. Values above 255 keep
                            // only the low byte, so \777 becomes 0xFF.
                            for (var k = 0; k < 2 && i + 1 < lit.Length && lit[i + 1] >= '0' && lit[i + 1] <= '7'; k++)
                                oct = oct * 8 + (lit[++i] - '0');
                            sb.Append((char)(oct & 0xFF));
                        }
                        else
                        {
                            sb.Append(n);
                        }
                        break;
                }
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
