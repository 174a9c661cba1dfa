using System.Security.Cryptography;

namespace GalveVik.Protocol;

/// The host acceptance gate. Three modes:
/// - Enabled: clients must present the password (nothing of the desktop streams otherwise).
/// - ask-on-connect (default, unconfigured): no password, but the LOCAL USER must accept
///   each connection on the screen.
/// - open: anyone who can reach the port connects with no prompt. Opt-in,
///   for trusted networks only.
/// Stored as PBKDF2-SHA256 under ProgramData. Only the verifier is stored; the password
/// under test is supplied per-connect by the client.
public sealed class AccessPassword
{
    /// <summary>
    /// Checked before AskOnConnect by HostAuthenticate, so a set password always overrides the
    /// on-screen prompt.
    /// </summary>
    public bool Enabled { get; set; }

    /// No password configured: ask the local user per connection instead of refusing.
    public bool AskOnConnect { get; set; } = true;
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "access.json");

    public static AccessPassword Load()
    {
        try
        {
            // A missing or unreadable file loads the defaults: no password, ask-on-connect on. It
            // never falls back to open access.
            if (File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<AccessPassword>(File.ReadAllText(FilePath)) ?? new AccessPassword();
        }
        catch { /* fall through to defaults */ }
        return new AccessPassword();
    }

    /// Empty/null password disables the password gate (back to ask-on-connect). Returns false on write failure.
    public static bool Set(string? password)
    {
        // Either config flips back to the ask-on-connect mode, never to open.
        var ap = new AccessPassword { AskOnConnect = true };
        if (!string.IsNullOrEmpty(password))
        {
            // A fresh 16-byte salt on every Set, so setting the same password twice stores
            // different hashes.
            var salt = RandomNumberGenerator.GetBytes(16);
            ap.Enabled = true;
            ap.Salt = Convert.ToBase64String(salt);
            ap.Hash = Convert.ToBase64String(Derive(password, salt));
        }
        return Persist(ap);
    }

    /// Explicit "open access": no password AND no per-connection prompt.
    public static bool SetOpen() => Persist(new AccessPassword { Enabled = false, AskOnConnect = false });

    /// Build a password gate in memory without touching ProgramData.
    public static AccessPassword? FromPassword(string? password)
    {
        // Unlike Set, an empty password gives no gate object at all.
        if (string.IsNullOrEmpty(password)) return null;
        var salt = RandomNumberGenerator.GetBytes(16);
        return new AccessPassword { Enabled = true, AskOnConnect = true,
            Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(Derive(password, salt)) };
    }

    private static bool Persist(AccessPassword ap)
    {
        try
        {
            // Any directory or write failure comes back as false and is never thrown.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(ap));
            return true;
        }
        catch { return false; }
    }

    public bool Verify(string? password)
    {
        // With the gate off, every input passes, including null. Ask and open are decided by the
        // caller.
        if (!Enabled) return true;
        if (string.IsNullOrEmpty(password)) return false;
        try
        {
            var salt = Convert.FromBase64String(Salt);
            var expected = Convert.FromBase64String(Hash);
            // A fixed-time compare, so timing does not reveal how many bytes matched. Malformed
            // Base64 in Salt or Hash makes this return false.
            return CryptographicOperations.FixedTimeEquals(Derive(password, salt), expected);
        }
        catch { return false; }
    }

    /// <summary>
    /// 100,000 iterations with a 32-byte output. Changing either value makes every stored Hash stop
    /// verifying.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
