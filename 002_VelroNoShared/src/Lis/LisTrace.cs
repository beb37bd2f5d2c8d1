/*
 * Keeps an in-memory, newest-first log of device connection events, capped at 200 entries with
 * text trimmed to 4000 characters. Record, GetAll, Count and Clear share one lock over the list.
 * Record and Clear raise Changed after releasing that lock. BuildReport renders a snapshot of the
 * log as plain text with a header and separator lines.
 */
using System.Text;

namespace VelroNo.Shared.Lis;

/// <summary>
/// سجل اتصال الأجهزة (ثابت — in-memory بحد أقصى). يُستخدم لتشخيص أي مشكلة:
/// حالة الاتصال، الرسائل الخام المستلمة، التحليل السليم/الفاشل.
/// </summary>
public static class LisTrace
{
    public class Entry
    {
        public DateTime Time { get; set; } = DateTime.Now;
        public string Device { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;  // حالة | بيانات واردة | تم التحليل | فشل التحليل
        public string Text { get; set; } = string.Empty;

        public string TimeText => Time.ToString("HH:mm:ss");
        public string Line => $"[{TimeText}] {Device} · {Kind}\n{Text}";
    }

    public static class Kinds
    {
        public const string Status = "حالة";
        public const string Raw = "بيانات واردة";
        public const string Parsed = "تم التحليل";
        public const string Failed = "فشل التحليل";
    }

    private static readonly LinkedList<Entry> _entries = new();
    private static readonly object _lock = new();
    private const int MaxEntries = 200;
    private const int MaxTextLen = 4000;

    public static event Action? Changed;

    public static void Record(string device, string kind, string text)
    {
        // Text over 4000 characters keeps its first 4000 and gets a truncation marker appended.
        // Null text is stored as empty.
        if (text is not null && text.Length > MaxTextLen)
            text = text[..MaxTextLen] + "\n... (مقتطع)";
        lock (_lock)
        {
            _entries.AddFirst(new Entry { Device = device, Kind = kind, Text = text ?? string.Empty });
            // New entries go to the front, so removing from the end drops the oldest once the
            // count passes 200.
            while (_entries.Count > MaxEntries)
                _entries.RemoveLast();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns a copy, so callers can iterate it while other threads keep recording.
    /// </summary>
    public static List<Entry> GetAll() { lock (_lock) return _entries.ToList(); }

    public static int Count { get { lock (_lock) return _entries.Count; } }

    public static void Clear()
    {
        lock (_lock) _entries.Clear();
        Changed?.Invoke();
    }

    public static string BuildReport()
    {
        var b = new StringBuilder();
        b.AppendLine("VelroNo — سجل اتصال الأجهزة");
        b.AppendLine("التاريخ: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        b.AppendLine(new string('=', 50));
        b.AppendLine();
        // The snapshot is newest first, so the report lists the latest events at the top.
        foreach (var e in GetAll())
        {
            b.AppendLine(e.Line);
            b.AppendLine(new string('-', 50));
        }
        return b.ToString();
    }
}
