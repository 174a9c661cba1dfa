using System.Security.Cryptography;
using System.Text;

namespace GalveVik.Protocol;

/// <summary>
/// Serial-number-arithmetic short identifier shared by user UID and socket ConnId. The id space
/// holds 900_000_000 nine-digit values.
/// </summary>
public static class ShortId
{
    /// <summary>
    /// Ids are exactly nine digits, so every valid id lies in the range of 100_000_000 to
    /// 999_999_999.
    /// </summary>
    public const long Min = 100_000_000L;
    public const long Max = 999_999_999L;
    public const long Span = Max - Min + 1L; // 900_000_000

    /// <summary>
    /// Deterministically derive a 9-digit short ID from a stable seed (e.g. the Ed25519 public
    /// key fingerprint), so the same key always produces the same uid unless the caller advances
    /// the result explicitly. Callers that hit a relay <see cref="WireMessageType.UserIdTaken"/>
    /// should advance the uid with <see cref="ShortId.Next"/> until they land on a free slot,
    /// preserving identity stability across reconnects. Seedless callers fall back to a constant
    /// "galvevik-default" seed.
    /// </summary>
    public static long DeriveFromFingerprint(string fingerprint)
    {
        if (string.IsNullOrEmpty(fingerprint))
        {
            // Null and empty fingerprints share this seed, so they all derive the same id.
            fingerprint = "galvevik-default";
        }

        // First 8 bytes of SHA-256 — full 2^64 to keep the modulo distribution flat.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
        var raw = BitConverter.ToUInt64(hash, 0);
        // The remainder is 0 to 899_999_999, and adding Min shifts it into range. A remainder of 0
        // gives 100_000_000.
        return Min + (long)(raw % (ulong)Span);
    }

    /// <summary>
    /// Pick a random id from the [Min, Max] range using a CSPRNG.
    /// </summary>
    public static long Random()
    {
        Span<byte> raw = stackalloc byte[8];
        RandomNumberGenerator.Fill(raw);
        ulong u = BitConverter.ToUInt64(raw);
        return Min + (long)(u % (ulong)Span);
    }

    /// <summary>
    /// Serial-number cycle: increments by 1 and wraps Max+1 back to Min.
    /// </summary>
    public static long Next(long id)
    {
        id++;
        if (id > Max)
        {
            // For example, Next(999_999_999) returns 100_000_000.
            id = Min;
        }
        return id;
    }

    public static bool IsValid(long id) => id >= Min && id <= Max;

    /// <summary>
    /// Pretty-print id as three groups of three digits; ids outside [Min, Max] are printed as-is.
    /// </summary>
    public static string Format(long id)
    {
        if (!IsValid(id))
        {
            // Out-of-range values print unformatted, so the 0 that Parse returns on failure shows
            // as "0".
            return id.ToString();
        }
        var raw = id.ToString("D9");
        // For example, 123456789 becomes "123 456 789".
        return $"{raw[..3]} {raw[3..6]} {raw[6..]}";
    }

    /// <summary>
    /// Parse user input tolerant of whitespace, dashes, parens — anything but digits. Returns 0
    /// when the input has fewer than 9 digits or decodes to a value outside [Min, Max].
    /// </summary>
    public static long Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return 0;
        }
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsDigit(c))
            {
                sb.Append(c);
            }
        }
        if (sb.Length == 0)
        {
            return 0;
        }
        // This fails when the digit run overflows a long, or when char.IsDigit accepted non-ASCII
        // digits that long.TryParse rejects.
        if (!long.TryParse(sb.ToString(), out var parsed))
        {
            return 0;
        }
        // Leading zeros are dropped, so "0123-456-789" gives 123456789. Ten significant digits
        // fall above Max and give 0. Because 0 is below Min, it works as the failure value.
        return IsValid(parsed) ? parsed : 0;
    }
}
