using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelroNo.Shared.Models;

// ── Patient ───────────────────────────────────────────────────
[Table("patients")]
public class Patient
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Required]
    [MaxLength(150)]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("age")]
    public int Age { get; set; }

    /// <summary>Stored as Arabic text, one of AgeUnits.</summary>
    [MaxLength(10)]
    [Column("age_unit")]
    public string AgeUnit { get; set; } = AgeUnits.Year;

    [MaxLength(10)]
    [Column("gender")]
    public string Gender { get; set; } = string.Empty;

    [MaxLength(30)]
    [Column("phone")]
    public string Phone { get; set; } = string.Empty;

    [MaxLength(100)]
    [Column("doctor")]
    public string Doctor { get; set; } = string.Empty;

    public virtual ICollection<Visit> Visits { get; set; } = new List<Visit>();

    /// <summary>`"5 سنة"` — the age with its unit, as shown to the user.</summary>
    public static string FormatAge(int age, string ageUnit) => $"{age} {ageUnit}";

    /// <summary>
    /// Whole years for range selection: months and days round down, so a 6-month infant is 0.
    /// </summary>
    public static int AgeToYears(int age, string ageUnit) => ageUnit switch
    {
        AgeUnits.Month => age / 12,
        AgeUnits.Day   => age / 365,
        _              => age
    };
}

// ── TestConfig (the tests catalogue) ─────────────────────────
[Table("tests_config")]
public class TestConfig
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [MaxLength(60)]
    [Column("category")]
    public string Category { get; set; } = string.Empty;

    [MaxLength(60)]
    [Column("sub_group")]
    public string SubGroup { get; set; } = string.Empty;

    /// <summary>One of TestTypes.</summary>
    [MaxLength(20)]
    [Column("test_type")]
    public string TestType { get; set; } = TestTypes.Numeric;

    [Column("r_min")] public double RMin { get; set; }
    [Column("r_max")] public double RMax { get; set; }

    [MaxLength(100)]
    [Column("normal_text")]
    public string NormalText { get; set; } = string.Empty;

    [MaxLength(30)]
    [Column("unit")]
    public string Unit { get; set; } = string.Empty;

    [Column("price")]
    public double Price { get; set; }

    /// <summary>`"4 - 11"` for a numeric test, the expected text otherwise.</summary>
    [NotMapped]
    public string NormalRangeDisplay => TestType == TestTypes.Numeric
        ? $"{RMin:0.##} - {RMax:0.##}"
        : NormalText;
}

// ── Result (one test of a visit) ─────────────────────────────
[Table("results")]
public class Result
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("visit_id")]
    public int VisitId { get; set; }

    [Column("test_id")]
    public int TestId { get; set; }

    [MaxLength(100)]
    [Column("result_value")]
    public string ResultValue { get; set; } = string.Empty;

    /// <summary>One of AbnormalFlags.</summary>
    [Column("is_abnormal")]
    public int IsAbnormal { get; set; }

    [ForeignKey("VisitId")]
    public virtual Visit Visit { get; set; } = null!;

    [ForeignKey("TestId")]
    public virtual TestConfig TestConfig { get; set; } = null!;
}

// ── Stool Analysis ───────────────────────────────────────────
[Table("stool_results")]
public class StoolResult
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("visit_id")]
    public int VisitId { get; set; }

    // Macroscopic — defaults are normal findings, as in UrineResult.
    [MaxLength(50)] [Column("color")]        public string Color       { get; set; } = "Brown";
    [MaxLength(50)] [Column("consistency")]  public string Consistency { get; set; } = "Formed";
    [MaxLength(20)] [Column("mucus")]        public string Mucus       { get; set; } = "Nil";
    [MaxLength(20)] [Column("blood")]        public string Blood       { get; set; } = "Nil";

    // Microscopic
    [MaxLength(50)] [Column("wbc")]              public string WBC            { get; set; } = "0 - 2";
    [MaxLength(50)] [Column("rbc")]              public string RBC            { get; set; } = "Nil";
    [MaxLength(50)] [Column("fat_globules")]     public string FatGlobules    { get; set; } = "Nil";
    [MaxLength(50)] [Column("undigested_food")]  public string UndigestedFood { get; set; } = "Nil";

    // Parasitology
    [MaxLength(100)] [Column("ova_parasites")]       public string OvaParasites       { get; set; } = "Not seen";
    [MaxLength(100)] [Column("larvae")]              public string Larvae             { get; set; } = "Not seen";
    [MaxLength(100)] [Column("cysts")]               public string Cysts              { get; set; } = "Not seen";
    [MaxLength(100)] [Column("protozoa_vegetative")] public string ProtozoaVegetative { get; set; } = "Not seen";

    // Biochemical
    [MaxLength(20)]  [Column("ph")]                  public string PH                 { get; set; } = "7.0";
    [MaxLength(20)]  [Column("occult_blood")]        public string OccultBlood        { get; set; } = "Negative";
    [MaxLength(20)]  [Column("reducing_substances")] public string ReducingSubstances { get; set; } = "Negative";

    [MaxLength(300)] [Column("remarks")]             public string Remarks            { get; set; } = string.Empty;

    [ForeignKey("VisitId")]
    public virtual Visit Visit { get; set; } = null!;
}

// ── Invoice ──────────────────────────────────────────────────
[Table("invoices")]
public class Invoice
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("visit_id")]
    public int VisitId { get; set; }

    [MaxLength(150)]
    [Column("patient_name")]
    public string PatientName { get; set; } = string.Empty;

    /// <summary>Sum of the lines before the discount; Total = Subtotal - Discount.</summary>
    [Column("subtotal")] public double Subtotal { get; set; }
    [Column("discount")] public double Discount { get; set; }
    [Column("total")]    public double Total    { get; set; }
    [Column("paid")]     public double Paid     { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [ForeignKey("VisitId")]
    public virtual Visit Visit { get; set; } = null!;
}

// ── Activity log ─────────────────────────────────────────────
[Table("activity_log")]
public class ActivityLog
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>One of ActionTypes.</summary>
    [MaxLength(30)]
    [Column("action_type")]
    public string ActionType { get; set; } = string.Empty;

    [Column("description")]
    public string Description { get; set; } = string.Empty;

    [Column("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

// ── Settings (key/value) ─────────────────────────────────────
[Table("app_settings")]
public class AppSetting
{
    [Key]
    [MaxLength(60)]
    [Column("key")]
    public string Key { get; set; } = string.Empty;

    [Column("value")]
    public string Value { get; set; } = string.Empty;
}

// ── Users ────────────────────────────────────────────────────
[Table("app_users")]
public class AppUser
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [MaxLength(100)]
    [Column("full_name")]
    public string FullName { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    [Column("username")]
    public string Username { get; set; } = string.Empty;

    [Column("password_hash")]
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>One of UserRoles.</summary>
    [MaxLength(20)]
    [Column("role")]
    public string Role { get; set; } = UserRoles.Staff;

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

// ── Physiological conditions of a range ──────────────────────
public static class PhysioConditions
{
    /// <summary>The condition tags that ranges carry, in the order shown to the user.</summary>
    public static readonly string[] All =
    {
        "Fasting", "Post-prandial", "Morning (AM)", "Evening (PM)",
        "Mid-follicular", "Mid-cycle peak", "Mid-luteal", "Postmenopausal",
        "Pregnancy 1st trimester", "Pregnancy 2nd trimester", "Pregnancy 3rd trimester"
    };

    /// <summary>Arabic label of a tag; an unknown tag shows as it is.</summary>
    public static string ArabicName(string tag) => tag switch
    {
        "Fasting"                 => "صائم",
        "Post-prandial"           => "بعد الأكل",
        "Morning (AM)"            => "صباحاً",
        "Evening (PM)"            => "مساءً",
        "Mid-follicular"          => "منتصف الطور الجريبي",
        "Mid-cycle peak"          => "ذروة منتصف الدورة",
        "Mid-luteal"              => "منتصف الطور الأصفري",
        "Postmenopausal"          => "بعد سن اليأس",
        "Pregnancy 1st trimester" => "حمل - الثلث الأول",
        "Pregnancy 2nd trimester" => "حمل - الثلث الثاني",
        "Pregnancy 3rd trimester" => "حمل - الثلث الثالث",
        _                         => tag
    };
}
