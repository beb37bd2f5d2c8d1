using System.Text.Json.Serialization;

namespace VelroNo.Shared.Lis;

/// <summary>A message from an analyzer that waits for review; kept in pending_results.json.</summary>
public class PendingResult
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime ArrivedAt { get; set; } = DateTime.Now;
    public string DeviceName { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string SampleId { get; set; } = string.Empty;
    public List<Hl7Result> Results { get; set; } = new();

    // ── Display (PendingRow) ─────────────────────────────────
    /// <summary>The patient's name, else the sample id, else a placeholder.</summary>
    [JsonIgnore] public string DisplayName =>
        PatientName.Length > 0 ? PatientName : SampleId.Length > 0 ? "عينة " + SampleId : "بدون اسم";
    [JsonIgnore] public string CountText => Results.Count + " نتيجة";
    [JsonIgnore] public string TimeText => ArrivedAt.ToString("hh:mm tt");
    [JsonIgnore] public string AgoText
    {
        get
        {
            var ago = DateTime.Now - ArrivedAt;
            if (ago.TotalMinutes < 1) return "الآن";
            if (ago.TotalHours < 1) return $"منذ {(int)ago.TotalMinutes} دقيقة";
            if (ago.TotalDays < 1) return $"منذ {(int)ago.TotalHours} ساعة";
            return $"منذ {(int)ago.TotalDays} يوم";
        }
    }
    /// <summary>Results that the device flagged H, HH, L or LL, as AutoResultWindow counts them.</summary>
    [JsonIgnore] public int AbnormalCount => Results.Count(r => r.Flag is "H" or "HH" or "L" or "LL");
}
