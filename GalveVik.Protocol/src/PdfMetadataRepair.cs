/*
 * Repairs PDF document-information text in which UTF-8 bytes were read as Latin-1, so "é" shows as
 * "Ã©". The file is decoded as Latin-1, which makes string indices equal to byte offsets, and
 * regexes find the last /Info reference and the last definition of that object. ReadRepairedTitle
 * only reads the title. RepairInPlace rewrites changed Title, Author, Subject and Keywords
 * literals as UTF-16BE hex strings, then appends a new object copy, a one-entry xref section and a
 * trailer, leaving earlier bytes as they were. FixMojibake is the decoder both of them share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Repairs UTF-8 text that was stored as Latin-1 in the /Info strings of a PDF.
    /// </summary>
    public static class PdfMetadataRepair
    {
        /// <summary>
        /// ISO-8859-1. Bytes 0–255 map one to one to U+0000–U+00FF, so text indices equal file
        /// byte offsets and re-encoding gives back the same bytes.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.Latin1;
        /// <summary>
        /// Strict UTF-8 with no byte order mark: invalid sequences throw instead of becoming
        /// U+FFFD, which is how FixMojibake tells mojibake from real Latin-1 text.
        /// </summary>
        private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
        private static readonly string[] TextKeys = { "Title", "Author", "Subject", "Keywords" };

        /// <summary>
        /// Reverses UTF-8 read as Latin-1 when the bytes decode as valid UTF-8;
        /// otherwise returns the input unchanged.
        /// </summary>
        public static string FixMojibake(string? s)
        {
            if (string.IsNullOrEmpty(s)) return s!;
            if (!s.Any(c => c >= 0x80 && c <= 0xFF)) return s;
            // A character above U+00FF has no Latin-1 byte, so the text could not have come from a
            // Latin-1 read.
            if (s.Any(c => c > 0xFF)) return s;
            try
            {
                // Example: "Ã©" is U+00C3 U+00A9, which gives bytes C3 A9 and decodes as UTF-8 to
                // "é". A lone "é" gives the single byte E9, an incomplete UTF-8 sequence, so the
                // decoder throws and the catch keeps the input.
                byte[] bytes = Latin1.GetBytes(s);
                return Utf8Strict.GetString(bytes);
            }
            catch
            {
                return s;
            }
        }

        /// <summary>Last /Info /Title, repaired when it is a literal string.</summary>
        public static string? ReadRepairedTitle(string pdfPath)
        {
            try
            {
                // The flag is true for hex strings and for literals with the FE FF mark, because
                // both are already decoded Unicode.
                var (title, hex) = FindInfoString(Latin1.GetString(File.ReadAllBytes(pdfPath)), "Title");
                if (title == null) return null;
                // Hex strings and UTF-16BE literals are not reinterpreted.
                return hex ? title : FixMojibake(title);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends a new /Info revision when mojibake is detected. No-op on clean
        /// PDFs or unknown structure.
        /// </summary>
        public static string? RepairInPlace(string pdfPath, Action<string>? log = null)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(pdfPath);
                // A file shorter than 32 bytes, or one whose first byte is not '%' (a PDF starts
                // with its %PDF header), is treated as not a PDF and skipped.
                if (raw.Length < 32 || raw[0] != (byte)'%') return null;

                // Latin-1 keeps one character per byte, so text lengths and match positions are
                // byte offsets, which the xref arithmetic below relies on.
                string text = Latin1.GetString(raw);

                // Last revision wins.
                Match? infoM = LastMatch(text, @"/Info\s+(\d+)\s+(\d+)\s+R");
                Match? rootM = LastMatch(text, @"/Root\s+(\d+)\s+(\d+)\s+R");
                Match? sizeM = LastMatch(text, @"/Size\s+(\d+)");
                // startxref gives the byte offset of the newest cross-reference section; it
                // becomes /Prev in the new trailer so readers can still reach every older object.
                Match? trailerM = LastMatch(text, @"startxref\s+(\d+)");
                if (infoM == null || rootM == null || sizeM == null || trailerM == null) return null;

                int infoNum = int.Parse(infoM.Groups[1].Value);
                int infoGen = int.Parse(infoM.Groups[2].Value);
                int rootNum = int.Parse(rootM.Groups[1].Value);
                int rootGen = int.Parse(rootM.Groups[2].Value);
                int size = int.Parse(sizeM.Groups[1].Value);
                long prevXref = long.Parse(trailerM.Groups[1].Value);

                // Body of the live /Info object.
                Match? objM = LastMatch(
                    text,
                    @"(?s)(?<![0-9])" + infoNum + @"\s+" + infoGen + @"\s+obj\b(.*?)endobj");
                // The lookbehind stops object 2 from matching inside "12 0 obj". Taking the last
                // match picks the newest copy of the object, including one appended by an earlier
                // run.
                if (objM == null) return null;

                string body = objM.Groups[1].Value;
                int dictStart = body.IndexOf("<<", StringComparison.Ordinal);
                int dictEnd = body.LastIndexOf(">>", StringComparison.Ordinal);
                if (dictStart < 0 || dictEnd < 0 || dictEnd <= dictStart) return null;

                string dict = body.Substring(dictStart, (dictEnd - dictStart) + 2);
                string? repairedTitle = null;
                string newDict = dict;
                bool changed = false;

                foreach (string key in TextKeys)
                {
                    // Matches a literal string whose characters are plain or backslash-escaped. A
                    // value with unescaped parentheses inside does not match, and hex-string
                    // values are never matched, so both are left as they are.
                    Match m = Regex.Match(newDict, @"/" + key + @"\s*\(((?:[^()\\]|\\.)*)\)");
                    if (!m.Success) continue;

                    string literal = UnescapeLiteral(m.Groups[1].Value);
                    string fixedVal = FixMojibake(literal);
                    // The title is recorded even when it needs no repair, so the caller still gets
                    // it back on the no-change path.
                    if (key == "Title") repairedTitle = fixedVal;
                    // FixMojibake returns the same instance when it keeps its input; the equality
                    // check also covers a decode that produces identical text.
                    if (ReferenceEquals(fixedVal, literal) || fixedVal == literal) continue;

                    // The repaired value is written as a UTF-16BE hex string behind the FEFF mark,
                    // which needs no escaping; for example, "é" becomes <FEFF00E9>.
                    string token = "/" + key + " <FEFF" + ToUtf16BeHex(fixedVal) + ">";
                    newDict = newDict.Substring(0, m.Index) + token + newDict.Substring(m.Index + m.Length);
                    changed = true;
                }

                if (!changed) return repairedTitle;

                // The copy reuses the same object number and generation, so the new xref entry
                // supersedes the old definition without changing /Size.
                string replacementObj =
                    "\n" + infoNum + " " + infoGen + " obj\n" +
                    newDict + "\n" +
                    "endobj\n";
                byte[] append = Latin1.GetBytes(replacementObj);

                // Example: with a 1000-byte file, the object text starts at offset 1001 after the
                // newline, and the xref keyword starts at 1000 + append.Length.
                long newObjOffset = raw.Length + 1;          // after the leading \n
                long xrefOffset = raw.Length + append.Length; // new startxref

                // Each entry line is a 10-digit offset, a space, a 5-digit generation, a space,
                // 'n' and CR LF, the fixed 20 bytes of an xref entry; /Prev links this section to
                // the older xref.
                string xref =
                    "xref\n" +
                    infoNum + " 1\n" +
                    newObjOffset.ToString("D10") + " " + infoGen.ToString("D5") + " n\r\n" +
                    "trailer\n" +
                    "<< /Size " + size + " /Root " + rootNum + " " + rootGen + " R" +
                    " /Info " + infoNum + " " + infoGen + " R" +
                    " /Prev " + prevXref + " >>\n" +
                    "startxref\n" +
                    xrefOffset + "\n%%EOF\n";

                byte[] tail = Latin1.GetBytes(xref);

                using (var fs = new FileStream(pdfPath, FileMode.Append, FileAccess.Write))
                {
                    fs.Write(append, 0, append.Length);
                    fs.Write(tail, 0, tail.Length);
                }

                log?.Invoke($"pdf-title-repair: fixed metadata → title='{repairedTitle}'");
                return repairedTitle;
            }
            catch (Exception ex)
            {
                log?.Invoke($"pdf-title-repair: skipped ({ex.Message})");
                return null;
            }
        }

        // ---- helpers ---------------------------------------------------------

        private static (string? Title, bool HexValue) FindInfoString(string text, string key)
        {
            Match? infoM = LastMatch(text, @"/Info\s+(\d+)\s+(\d+)\s+R");
            if (infoM == null) return (null, false);
            int infoNum = int.Parse(infoM.Groups[1].Value);
            int infoGen = int.Parse(infoM.Groups[2].Value);
            Match? objM = LastMatch(
                text,
                @"(?s)(?<![0-9])" + infoNum + @"\s+" + infoGen + @"\s+obj\b(.*?)endobj");
            if (objM == null) return (null, false);
            string body = objM.Groups[1].Value;
            Match m = Regex.Match(body, @"/" + key + @"\s*\(((?:[^()\\]|\\.)*)\)");
            if (m.Success)
            {
                string lit = UnescapeLiteral(m.Groups[1].Value);
                // A literal can hold UTF-16BE text behind the FE FF mark, read like a hex string.
                return lit.StartsWith("\u00FE\u00FF", StringComparison.Ordinal)
                    ? (Encoding.BigEndianUnicode.GetString(Latin1.GetBytes(lit), 2, lit.Length - 2), true)
                    : (lit, false);
            }
            Match h = Regex.Match(body, @"/" + key + @"\s*<([0-9A-Fa-f\s]+)>");
            if (h.Success) return (DecodeHexString(h.Groups[1].Value), true);
            return (null, false);
        }

        /// <summary>
        /// Keeps the last match, since later revisions in the file override earlier ones; returns
        /// null when nothing matches.
        /// </summary>
        private static Match? LastMatch(string text, string pattern)
        {
            Match? last = null;
            for (Match m = Regex.Match(text, pattern); m.Success; m = m.NextMatch())
                last = m;
            return last;
        }

        private static string ToUtf16BeHex(string s)
        {
            var sb = new StringBuilder(s.Length * 4);
            foreach (char c in s) sb.Append(((int)c).ToString("X4"));
            return sb.ToString();
        }

        private static string DecodeHexString(string hex)
        {
            string clean = new string(hex.Where(Uri.IsHexDigit).ToArray());
            // An odd digit count gets a trailing 0, as PDF reads a missing final digit; for
            // example, "414" decodes as bytes 41 40.
            if (clean.Length % 2 != 0) clean += "0";
            var bytes = new byte[clean.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            return Latin1.GetString(bytes);
        }

        private static string UnescapeLiteral(string lit)
        {
            var sb = new StringBuilder(lit.Length);
            for (int i = 0; i < lit.Length; i++)
            {
                char c = lit[i];
                if (c != '\\' || i + 1 >= lit.Length) { sb.Append(c); continue; }
                char n = lit[++i];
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
                        // Octal escapes take one to three digits and keep the low eight bits:
                        // "\101" gives 'A', and "\777" gives U+00FF.
                        if (n >= '0' && n <= '7')
                        {
                            int val = n - '0';
                            for (int j = 0; j < 2 && i + 1 < lit.Length && lit[i + 1] >= '0' && lit[i + 1] <= '7'; j++)
                                val = val * 8 + (lit[++i] - '0');
                            sb.Append((char)(val & 0xFF));
                        }
                        else sb.Append(n);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
