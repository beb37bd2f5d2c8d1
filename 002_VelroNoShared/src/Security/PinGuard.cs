using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelroNo.Shared.Security;

/// <summary>
/// حماية PIN للصفحات الحساسة (الإدارية). صفحة التسجيل (الاستقبال) مستثناة
/// ويمكن فتحها بدون PIN. PIN الافتراضي: 1234.
/// </summary>
public static class PinGuard
{
    // تجزئة SHA-256 لـ "1234"
    private const string DefaultPinHash = "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4";

    private static readonly string PinFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelroNo", "admin.pin");

    // الصفحات المحمية — "Reception" غير مدرجة للسماح للاستقبال بالدخول بدون PIN
    public static readonly string[] ProtectedPages = { "Reports", "Settings", "Backup", "Activity", "Devices" };

    public static bool IsProtected(string pageKey)
    {
        foreach (var p in ProtectedPages)
            if (p == pageKey) return true;
        return false;
    }

    /// <summary>
    /// An empty or wrong PIN fails because its hash differs from the stored one; with no pin file
    /// the built-in default hash is compared.
    /// </summary>
    public static bool Verify(string pin)
    {
        var hash = Hash(pin);
        var stored = LoadHash();
        return hash == stored;
    }

    public static void ChangePin(string newPin)
    {
        // Creates the per-user VelroNo folder on first change; the file stores only the hex hash,
        // never the PIN.
        Directory.CreateDirectory(Path.GetDirectoryName(PinFile)!);
        File.WriteAllText(PinFile, Hash(newPin));
    }

    private static string LoadHash()
    {
        try
        {
            // Trimming strips a trailing newline from a hand-edited file that would otherwise make
            // every comparison fail.
            if (File.Exists(PinFile)) return File.ReadAllText(PinFile).Trim();
        }
        catch { }
        // Both a missing and an unreadable file fall back to the default PIN hash.
        return DefaultPinHash;
    }

    private static string Hash(string input)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder();
        // Lower-case hex matches the format of the stored hashes, and string equality in Verify
        // depends on that.
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
