using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using VelroNo.Shared.Database;

namespace VelroNo.Shared.Lis;

/// <summary>
/// طابور النتائج الواردة من الأجهزة.
/// يُحفظ على القرص (JSON) ليبقى حتى بعد إغلاق البرنامج.
/// </summary>
public static class PendingQueue
{
    private static readonly List<PendingResult> _items = new();
    private static readonly object _lock = new();
    private static bool _loaded;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private static string FilePath => Path.Combine(VelroNoDbContext.AppDataDir, "pending_results.json");

    /// <summary>يتغير عدد الطابور أو عنصر فيه (للوحة الزر والنافذة).</summary>
    public static event Action? Changed;

    public static void Load()
    {
        lock (_lock)
        {
            // The flag is set before reading and cleared again when the file cannot be read, so a
            // later call reads it again.
            if (_loaded) return;
            _loaded = true;
            try
            {
                // Returning here skips Changed. It fires only when the file exists, even if
                // parsing failed.
                if (!File.Exists(FilePath)) return;
                var list = JsonSerializer.Deserialize<List<PendingResult>>(File.ReadAllText(FilePath), JsonOpts);
                if (list is not null)
                {
                    // لا نُبقي على نتائج أقدم من 3 أيام بعد إعادة التشغيل
                    var cutoff = DateTime.Now.AddDays(-3);
                    // Only entries strictly newer than three days are kept, so one that arrived
                    // exactly 72 hours before loading is dropped. Age is checked only here.
                    _items.AddRange(list.Where(x => x.ArrivedAt > cutoff));
                }
            }
            catch { _loaded = false; }
        }
        Changed?.Invoke();
    }

    private static void Save()
    {
        // A file not read yet is read first, and one that cannot be read is not saved over.
        if (!_loaded) Load();
        if (!_loaded) return;
        try
        {
            var json = JsonSerializer.Serialize(_items, JsonOpts);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    public static PendingResult Add(Hl7Message msg, string deviceName)
    {
        var p = new PendingResult
        {
            DeviceName = deviceName,
            PatientName = CleanName(msg.PatientName, msg.SampleId),
            SampleId = msg.SampleId,
            Results = msg.Results
        };
        lock (_lock)
        {
            _items.Add(p);
            // Save writes the whole in-memory list over the file. Write errors are ignored and the
            // list is kept as is.
            Save();
        }
        Changed?.Invoke();
        return p;
    }

    /// <summary>الجهاز قد يرسل رقم العينة مكرراً كاسم — نفصله عن رقم العينة.</summary>
    private static string CleanName(string name, string sampleId)
    {
        name = (name ?? string.Empty).Trim();
        // "AB12" or "123456" become empty. "1234567" and names with lowercase or Arabic letters
        // are kept, since Arabic letters are not upper case.
        if (name.Equals(sampleId, StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        // اسم قصير جداً غالباً رقم (رمز) — لا نعرضه كاسم
        if (name.Length <= 6 && name.All(c => char.IsDigit(c) || (char.IsLetter(c) && char.IsUpper(c))))
            return string.Empty;
        return name;
    }

    public static void Remove(string id)
    {
        lock (_lock)
        {
            _items.RemoveAll(x => x.Id == id);
            Save();
        }
        Changed?.Invoke();
    }

    public static List<PendingResult> GetAll()
    {
        lock (_lock) return _items.OrderByDescending(x => x.ArrivedAt).ToList();
    }

    public static int Count { get { lock (_lock) return _items.Count; } }
    public static void Clear()
    {
        lock (_lock) { _items.Clear(); Save(); }
        Changed?.Invoke();
    }
}
