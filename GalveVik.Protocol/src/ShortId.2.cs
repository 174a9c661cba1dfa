using System;
using System.Security.Cryptography;
using System.Text;

namespace GalveVik.Protocol
{
    /// <summary>
    /// 9-digit session short ID generation.
    ///
    /// Two modes:
    ///   1. Stable derivation from a host fingerprint
    ///      SHA-256(fingerprint) → first 8 bytes as uint64 → mod 900_000_000 → +100_000_000.
    ///      The same fingerprint always produces the same 9-digit ID, so a host keeps
    ///      the same ID across service restarts.
    ///   2. Random transient
    ///      For test/temporary hosts where you don't want an identifiable ID.
    ///      Cryptographically random within the 9-digit range.
    ///
    /// Format:
    ///   "987654321" → "987 654 321" (3 groups of 3 with single spaces; easier to read aloud)
    ///   Parsing accepts both forms.
    /// </summary>
    public static class ShortId
    {
        /// <summary>Smallest valid ID. All valid IDs have 9 digits and don't lead with 0.</summary>
        public const long Min = 100_000_000L;

        /// <summary>Largest valid ID.</summary>
        public const long Max = 999_999_999L;

        /// <summary>Number of distinct IDs ≈ 9 × 10^8 ≈ 900 million.</summary>
        public const long Span = Max - Min + 1;

        /// <summary>
        /// Derive a stable ShortId from a host fingerprint (e.g. SHA-256-derived stable key).
        /// The same fingerprint always yields the same ID.
        /// </summary>
        public static long DeriveFromFingerprint(string fingerprint)
        {
            // Null or empty fingerprints all map to one fixed ID, so every such host shares the
            // same ShortId.
            if (string.IsNullOrEmpty(fingerprint))
                fingerprint = "galvevik-default";

            byte[] bytes  = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
            // BitConverter uses machine byte order; on little-endian hosts this reads the first 8
            // hash bytes little-endian, so IDs match only across machines of the same endianness.
            ulong  n      = BitConverter.ToUInt64(bytes, 0);
            // The modulo keeps the result in Min..Max; for example n = 1_000_000_000 gives
            // 100_000_000 + 100_000_000 = 200_000_000. The small modulo bias is ignored.
            long   id     = Min + (long)(n % (ulong)Span);
            return id;
        }

        /// <summary>Cryptographically random ID, for transient sessions.</summary>
        public static long Random()
        {
            Span<byte> buf = stackalloc byte[8];
            RandomNumberGenerator.Fill(buf);
            ulong  n   = BitConverter.ToUInt64(buf);
            return Min + (long)(n % (ulong)Span);
        }

        /// <summary>Advance the ID by one, wrapping from <see cref="Max"/> back to <see cref="Min"/>.</summary>
        public static long Next(long id)
        {
            id++;
            // Wraps back to Min, so Next(999_999_999) returns 100_000_000.
            if (id > Max) id = Min;
            return id;
        }

        /// <summary>Validates that an ID is in range and 9 digits.</summary>
        public static bool IsValid(long id) => id >= Min && id <= Max;

        /// <summary>"987654321" → "987 654 321"; for display only.</summary>
        public static string Format(long id)
        {
            // Out-of-range values are returned unformatted so they never look like a valid grouped
            // ID.
            if (!IsValid(id)) return id.ToString();
            string s = id.ToString("D9");
            return $"{s[0..3]} {s[3..6]} {s[6..9]}";
        }

        /// <summary>
        /// Parse a 9-digit ID from a string. Spaces, dashes, and any non-digit characters are removed first.
        /// Returns 0 on a malformed input (caller should branch on that).
        /// </summary>
        public static long Parse(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return 0;
            var sb = new System.Text.StringBuilder(input.Length);
            // Every non-digit is dropped, so "987-654 321" and "id:987654321" both parse to
            // 987654321.
            foreach (char c in input)
                if (char.IsDigit(c)) sb.Append(c);
            if (sb.Length == 0) return 0;
            // TryParse fails on digit strings too long for a long, and those return 0 rather than
            // throwing.
            if (!long.TryParse(sb.ToString(), out long id)) return 0;
            // Zero is never a valid ID, so it can double as the failure value.
            if (!IsValid(id)) return 0;
            return id;
        }
    }
}
