// ═══════════════════════════════════════════════════════════════
//  Range model:
//
//      TestConfig (the test)  ‒∞‒  TestRange × N  (gender + age +
//                                                  PhysioCondition)
//
//  Range-selection precedence is **most-specific-wins**, not
//  narrowest: a single TestRange row can carry gender, an age band,
//  AND a PhysioCondition simultaneously, and candidates are ranked
//  by Specificity — condition first, then age band and gender.
// ═══════════════════════════════════════════════════════════════
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelroNo.Shared.Models;

// ── TestRange ─────────────────────────────────────────────────
[Table("test_ranges")]
public class TestRange
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("test_id")]
    public int TestId { get; set; }

    /// <summary>
    /// Gender label this row targets. Empty = applies to any gender.
    /// </summary>
    [MaxLength(20)]
    [Column("gender")]
    public string Gender { get; set; } = string.Empty;

    /// <summary>
    /// Age band `[AgeFrom, AgeTo]`, INCLUSIVE on both ends.
    /// AgeFrom 0 = no lower bound; AgeTo 0 or 200 = no upper bound.
    /// </summary>
    [Column("age_from")] public int AgeFrom { get; set; } = 0;
    [Column("age_to")] public int AgeTo { get; set; } = 200;

    /// <summary>
    /// Physiological condition tag. Empty = applies to any condition.
    /// </summary>
    [MaxLength(60)]
    [Column("condition")]
    public string Condition { get; set; } = string.Empty;

    /// <summary>The normal-range bounds in the test's UnitText.</summary>
    [Column("r_min")] public double RMin { get; set; }
    /// <summary>
    /// RangeText prints at most two decimals, so 3.456 shows as 3.46.
    /// </summary>
    [Column("r_max")] public double RMax { get; set; }

    [MaxLength(120)]
    [Column("note")]
    public string Note { get; set; } = string.Empty;

    // ── Computed / nav ────────────────────────────────────────
    [ForeignKey("TestId")]
    public virtual TestConfig? TestConfig { get; set; }

    /// <summary>`"7.5 - 9.7"` — what we render to each patient.</summary>
    [NotMapped]
    public string RangeText => $"{RMin:0.##} - {RMax:0.##}";

    /// <summary>Admin-facing summary. Spells out the conditions this
    /// row applies to (gender + age band + condition).</summary>
    [NotMapped]
    public string ConditionText
    {
        get
        {
            var parts = new List<string>();
            if (Gender.Length > 0)                                           parts.Add(Gender);
            // Uses the same "age band present" rule as Specificity and Matches, so a 0 or 200+
            // AgeTo is not shown as a bound.
            if (AgeFrom > 0 || (AgeTo > 0 && AgeTo < 200))
            {
                // Both ends shown as a span, only the lower end as "N and over", or only the upper
                // end as "up to N".
                if (AgeFrom > 0 && AgeTo > 0 && AgeTo < 200) parts.Add($"{AgeFrom}-{AgeTo} سنة");
                else if (AgeFrom > 0)                        parts.Add($"{AgeFrom} سنة فأكثر");
                else                                          parts.Add($"حتى {AgeTo} سنة");
            }
            if (Condition.Length > 0)                                        parts.Add(PhysioConditions.ArabicName(Condition));
            // A row with no filters gets the catch-all label.
            return parts.Count == 0 ? "الافتراضي (للجميع)" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Specificity score used to break ties between candidates that
    /// all satisfy a [gender, age, condition] triple. Weights are
    /// ordered Condition &gt; Age = Gender so a condition-tagged row
    /// never loses to a gender-only row.
    /// </summary>
    [NotMapped]
    public int Specificity
    {
        get
        {
            // Worked scores: gender only is 2, age band only is 2, condition only is 4, gender
            // plus age band is 4, and all three filters give 8. A condition-only row therefore
            // ties with a gender-plus-age row.
            int s = 0;
            if (Gender.Length > 0)                              s += 2;   // gender filter present
            if (AgeFrom > 0 || (AgeTo > 0 && AgeTo < 200))      s += 2;   // age band present
            if (Condition.Length > 0)                             s += 4;   // physiological tag present (highest weight)
            return s;                                                       // max 8
        }
    }

    /// <summary>Whether THIS range's filters accept the supplied
    /// patient. Empty filters are wildcards (match anything).</summary>
    public bool Matches(string gender, int age, string condition)
    {
        // Empty filters are wildcards, and the bounds are inclusive: AgeFrom 5 with AgeTo 12
        // accepts ages 5 through 12. The gender and condition comparisons ignore case.
        if (Gender.Length > 0 && !Gender.Equals(gender, StringComparison.OrdinalIgnoreCase)) return false;
        if (AgeFrom > 0 && age < AgeFrom)                                                    return false;
        // An AgeTo of 0, or of 200 or more, leaves the upper end open. This test must stay the
        // same as the age checks in ConditionText and Specificity.
        if (AgeTo > 0 && AgeTo < 200    && age > AgeTo)                                       return false;
        if (Condition.Length > 0 &&
            !Condition.Equals(condition, StringComparison.OrdinalIgnoreCase))                 return false;
        return true;
    }
}

// ── Urine Microscopy ──────────────────────────────────────────

[Table("urine_results")]
public class UrineResult
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("visit_id")]
    public int VisitId { get; set; }

    // Physical
    [MaxLength(50)] [Column("color")]      public string Color      { get; set; } = "Yellow";
    /// <summary>
    /// Defaults are normal findings, so an untouched row reads as a normal report. Values are free
    /// text so they can hold entries such as "Nil" or "0 - 2".
    /// </summary>
    [MaxLength(50)] [Column("appearance")] public string Appearance  { get; set; } = "Clear";
    [MaxLength(20)] [Column("ph")]         public string PH          { get; set; } = "6.0";
    [MaxLength(20)] [Column("sp_gravity")] public string SpGravity   { get; set; } = "1.015";

    // Chemical
    [MaxLength(20)] [Column("protein")]     public string Protein     { get; set; } = "Nil";
    [MaxLength(20)] [Column("glucose")]     public string Glucose     { get; set; } = "Nil";
    [MaxLength(20)] [Column("ketones")]     public string Ketones     { get; set; } = "Nil";
    [MaxLength(20)] [Column("bilirubin")]   public string Bilirubin   { get; set; } = "Nil";
    [MaxLength(20)] [Column("urobilinogen")]public string Urobilinogen{ get; set; } = "Normal";
    [MaxLength(20)] [Column("nitrite")]     public string Nitrite     { get; set; } = "Negative";

    // Microscopy
    [MaxLength(50)]  [Column("pus_cells")]    public string PusCells   { get; set; } = "0 - 2";
    [MaxLength(50)]  [Column("rbcs")]          public string RBCs      { get; set; } = "0 - 1";
    [MaxLength(50)]  [Column("ep_cells")]      public string EpCells   { get; set; } = "Nil";
    [MaxLength(100)] [Column("casts")]         public string Casts     { get; set; } = "Nil";
    [MaxLength(100)] [Column("crystals")]      public string Crystals  { get; set; } = "Nil";
    [MaxLength(50)]  [Column("bacteria")]      public string Bacteria  { get; set; } = "Nil";
    [MaxLength(50)]  [Column("yeast")]         public string Yeast     { get; set; } = "Nil";
    [MaxLength(50)]  [Column("mucus")]         public string Mucus     { get; set; } = "Nil";

    // Navigation
    [ForeignKey("VisitId")]
    public virtual Visit Visit { get; set; } = null!;
}

// ── Visit — extended ──────────────────────────────────────────

[Table("visits")]
public class Visit
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("patient_id")]
    public int PatientId { get; set; }

    /// <summary>
    /// Defaults to local time, not UTC.
    /// </summary>
    [Column("visit_date")]
    public DateTime VisitDate { get; set; } = DateTime.Now;

    [Required]
    [MaxLength(10)]
    [Column("visit_type")]
    public string VisitType { get; set; } = "BLOOD";

    /// <summary>
    /// Sample-draw time-of-day captured at registration.
    /// Null on legacy rows. Use <see cref="SampleTimeText"/>
    /// in UI bindings to avoid runtime errors on null.
    /// </summary>
    [Column("sample_time")]
    public DateTime? SampleTime { get; set; }

    // ── UI helpers ───────────────────────────────────────────
    [NotMapped] public bool   HasSampleTime    => SampleTime.HasValue;
    /// <summary>
    /// This is a 12-hour clock with an AM/PM designator taken from the current culture. It gives an
    /// empty string when no sample time was recorded.
    /// </summary>
    [NotMapped] public string SampleTimeText   =>
        SampleTime.HasValue ? SampleTime.Value.ToString("hh:mm tt") : string.Empty;
    /// <summary>
    /// Shows a dash instead of empty text when no sample time was recorded.
    /// </summary>
    [NotMapped] public string SampleTimeFullText =>
        SampleTime.HasValue ? SampleTime.Value.ToString("yyyy-MM-dd  hh:mm tt") : "—";

    [ForeignKey("PatientId")]
    public virtual Patient Patient { get; set; } = null!;

    public virtual ICollection<Result> Results { get; set; } = new List<Result>();

    // Satellite results
    public virtual UrineResult?        UrineResult        { get; set; }
    public virtual StoolResult?        StoolResult        { get; set; }
}
// ═══════════════════════════════════════════════════════════════
// ── Waiting Patient Queue (In-Memory) ────────────────────────

public class WaitingPatient
{
    public int          Id           { get; set; }
    public string       Name         { get; set; } = string.Empty;
    public int          Age          { get; set; }
    public string       Gender       { get; set; } = string.Empty;
    public string       Phone        { get; set; } = string.Empty;
    public string       Doctor       { get; set; } = string.Empty;
    public string       VisitType    { get; set; } = string.Empty;
    public List<string> TestNames    { get; set; } = new();
    public DateTime     AddedAt      { get; set; } = DateTime.Now;

    public string AddedAtText   => AddedAt.ToString("hh:mm tt");
    /// <summary>
    /// Joined with the Arabic comma. An empty list shows a dash.
    /// </summary>
    public string TestsSummary  => TestNames.Count > 0
        ? string.Join("، ", TestNames)
        : "—";
    /// <summary>
    /// Matching is case-sensitive. Any other value, including Visit's default "BLOOD", is shown
    /// unchanged.
    /// </summary>
    public string VisitTypeAr => VisitType switch
    {
        "Blood" => "دم",
        "Urine" => "بول",
        "Stool" => "براز",
        "Sfa"   => "SFA",
        _       => VisitType
    };
}

public static class WaitingQueue
{
    /// <summary>
    /// Held in process memory only, so nothing survives a restart and ids start again at 1.
    /// </summary>
    private static readonly List<WaitingPatient> _queue = new();
    /// <summary>
    /// Ids are only ever incremented, so an id is never reused within a run, even after Remove.
    /// </summary>
    private static int _nextId = 1;

    /// <summary>
    /// This is a read-only wrapper over the live list, so it reflects later Add and Remove calls.
    /// </summary>
    public static IReadOnlyList<WaitingPatient> All => _queue.AsReadOnly();
    public static int Count => _queue.Count;

    public static WaitingPatient Add(string name, int age, string gender,
        string phone, string doctor, string visitType, List<string> tests)
    {
        var p = new WaitingPatient
        {
            Id       = _nextId++,
            Name     = name,
            Age      = age,
            Gender   = gender,
            Phone    = phone,
            Doctor   = doctor,
            VisitType= visitType,
            TestNames= tests,
            AddedAt  = DateTime.Now
        };
        _queue.Add(p);
        return p;
    }

    /// <summary>
    /// Removing an id that is not queued does nothing.
    /// </summary>
    public static void Remove(int id)
        => _queue.RemoveAll(p => p.Id == id);

    /// <summary>
    /// Returns null when the id is not queued.
    /// </summary>
    public static WaitingPatient? GetById(int id)
        => _queue.Find(p => p.Id == id);
}
