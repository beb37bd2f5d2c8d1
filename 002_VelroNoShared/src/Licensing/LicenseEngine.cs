using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelroNo.Shared.Database;

[assembly: InternalsVisibleTo("VelroNo.Tests")]

namespace VelroNo.Shared.Licensing;

/// <summary>
/// فحص الترخيص: فترة تجريبية 7 أيام، أو تفعيل بكود من المطوّر (شهري / دائمي).
/// الترخيص ملف JSON في مجلد بيانات البرنامج، محمي بتجزئة SHA-256 لحقوله.
/// </summary>
public static class LicenseEngine
{
    public const int TrialDays = 7;

    // رقم واتساب المطوّر غير معروف — الرابط يفتح واتساب بدون جهة اتصال محددة
    public static string WhatsAppNumber => string.Empty;

    // Activation code format: "TYPE-SIGNATURE", TYPE being MONTHLY or LIFETIME and SIGNATURE the
    // base64 of the maker's ECDSA P-256 / SHA-256 signature (IEEE P1363, 64 bytes) over the UTF-8
    // text "HWID|TYPE" (LIFETIME) or "HWID|TYPE|yyyy-MM" (MONTHLY, the month of activation).
    // Only the maker's public key (SubjectPublicKeyInfo) is held here.
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF0JzmW+pZhfzeuNhSh3slMj7rrX3up/5cA+LI4B80qE6o3wLRm0VUfFXkNvaM79wm5s6JAIUQHToBmnRbUC3Rw==";

    // For tests only: nothing in the program sets these.
    internal static Func<DateTime> Clock = () => DateTime.Now;
    internal static Func<string> DeviceName = () => Environment.MachineName;

    private static string FilePath => Path.Combine(VelroNoDbContext.AppDataDir, "license.json");

    private sealed class LicenseFile
    {
        public string Type { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public DateTime TrialStartUtc { get; set; }
        public string Month { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public DateTime LastSeenUtc { get; set; }
        public string Hash { get; set; } = string.Empty;
    }

    /// <summary>معرّف الجهاز: تجزئة اسم الجهاز، بصيغة XXXX-XXXX-XXXX-XXXX.</summary>
    public static string GetHardwareId()
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceName().ToUpperInvariant())));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    public static ActivationStatus CheckActivation()
    {
        if (!File.Exists(FilePath)) return ActivationStatus.FirstRun;
        var lic = Load();
        if (lic is null) return ActivationStatus.Corrupt;
        if (lic.HardwareId != GetHardwareId()) return ActivationStatus.WrongDevice;
        var now = Clock();
        if (now.ToUniversalTime() < lic.LastSeenUtc) return ActivationStatus.ClockTamper;
        // A stored activation must still carry a valid signature, so a hand-written file fails.
        if (lic.Type != LicenseTypes.Trial && !VerifyCode(lic.Code, lic.HardwareId, lic.Type, lic.Month))
            return ActivationStatus.Corrupt;

        lic.LastSeenUtc = now.ToUniversalTime();
        Save(lic);

        return lic.Type switch
        {
            LicenseTypes.Trial => DaysLeft(lic, now) > 0 ? ActivationStatus.TrialActive : ActivationStatus.TrialExpired,
            LicenseTypes.Monthly => lic.Month == now.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                ? ActivationStatus.OK : ActivationStatus.NewMonth,
            _ => ActivationStatus.OK
        };
    }

    /// <summary>يبدأ الفترة التجريبية مرة واحدة فقط (عند عدم وجود ترخيص).</summary>
    public static void StartTrial()
    {
        if (File.Exists(FilePath)) return;
        var now = Clock().ToUniversalTime();
        Save(new LicenseFile { Type = LicenseTypes.Trial, HardwareId = GetHardwareId(), TrialStartUtc = now, LastSeenUtc = now });
    }

    /// <summary>يتحقق من الكود ويحفظ الترخيص. يعيد النوع عند النجاح.</summary>
    public static (bool ok, string type) Activate(string code)
    {
        code = (code ?? string.Empty).Trim();
        var dash = code.IndexOf('-');
        if (dash <= 0) return (false, string.Empty);
        var type = code[..dash].ToUpperInvariant();
        if (type != LicenseTypes.Monthly && type != LicenseTypes.Lifetime) return (false, string.Empty);

        var now = Clock();
        var hwid = GetHardwareId();
        var month = type == LicenseTypes.Monthly ? now.ToString("yyyy-MM", CultureInfo.InvariantCulture) : string.Empty;
        var stored = type + code[dash..];
        if (!VerifyCode(stored, hwid, type, month)) return (false, string.Empty);

        Save(new LicenseFile { Type = type, HardwareId = hwid, Month = month, Code = stored, LastSeenUtc = now.ToUniversalTime() });
        return (true, type);
    }

    /// <summary>الأيام المتبقية من التجربة (0 عند عدم وجود تجربة).</summary>
    public static int TrialDaysLeft
    {
        get
        {
            var lic = Load();
            return lic?.Type == LicenseTypes.Trial ? Math.Max(0, DaysLeft(lic, Clock())) : 0;
        }
    }

    /// <summary>نوع الترخيص المحفوظ (TRIAL / MONTHLY / LIFETIME) أو فارغ.</summary>
    public static string CurrentLicenseType => Load()?.Type ?? string.Empty;

    // Days count by calendar date: 7 on the day the trial starts, 0 from the seventh day after.
    private static int DaysLeft(LicenseFile lic, DateTime now) =>
        TrialDays - (now.Date - lic.TrialStartUtc.ToLocalTime().Date).Days;

    private static bool VerifyCode(string code, string hwid, string type, string month)
    {
        try
        {
            var prefix = type + "-";
            if (!code.StartsWith(prefix, StringComparison.Ordinal)) return false;
            var sig = Convert.FromBase64String(code[prefix.Length..]);
            var data = type == LicenseTypes.Monthly ? $"{hwid}|{type}|{month}" : $"{hwid}|{type}";
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ec.VerifyData(Encoding.UTF8.GetBytes(data), sig, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    /// <summary>Null when the file is missing, unreadable, of an unknown type or its hash differs.</summary>
    private static LicenseFile? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var lic = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(FilePath));
            if (lic is null || lic.Hash != ComputeHash(lic)) return null;
            if (lic.Type != LicenseTypes.Trial && lic.Type != LicenseTypes.Monthly && lic.Type != LicenseTypes.Lifetime)
                return null;
            return lic;
        }
        catch { return null; }
    }

    private static void Save(LicenseFile lic)
    {
        lic.Hash = ComputeHash(lic);
        Directory.CreateDirectory(VelroNoDbContext.AppDataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(lic));
    }

    private static string ComputeHash(LicenseFile lic)
    {
        var text = string.Join("|", lic.Type, lic.HardwareId,
            lic.TrialStartUtc.ToString("O", CultureInfo.InvariantCulture), lic.Month, lic.Code,
            lic.LastSeenUtc.ToString("O", CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
