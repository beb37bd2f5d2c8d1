/*
 * Seeds built-in reference ranges into the database. SeedDefaults loads every test and every
 * stored range once, then finds each default's test by name, ignoring case. It skips names with no
 * matching test and ranges already present, saves the new rows in one batch and returns how many
 * were added. Running it again adds nothing for ranges already stored, and it never changes bounds
 * that are already in the database.
 */
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Database;

public static class RangeSeedService
{
    /// <summary>
    /// These are the gender values stored on seeded rows. The resolver compares them with the
    /// caller's gender ignoring case, so only the same text matches.
    /// </summary>
    private const string Male = "ذكر";
    private const string Female = "أنثى";

    public static int SeedDefaults()
    {
        // The context is disposed when the method ends. Tests and ranges are read into memory
        // once, so the duplicate checks below run against that snapshot, not against rows queued
        // in toAdd.
        using var db = new VelroNoDbContext();
        var tests = db.TestsConfig.ToList();
        var existingRanges = db.TestRanges.ToList();
        var toAdd = new List<TestRange>();

        foreach (var (testName, ranges) in BuildDefaults())
        {
            // If two tests share a name when case is ignored, the first one returned gets the
            // ranges.
            var test = tests.FirstOrDefault(t => t.Name.Equals(testName, StringComparison.OrdinalIgnoreCase));
            if (test == null) continue;

            foreach (var r in ranges)
            {
                // The key is test, gender, age span and condition. Bounds and note are left out,
                // so a stored row with edited limits still blocks its default. Gender and
                // condition are compared exactly, case included.
                if (existingRanges.Any(e =>
                    e.TestId == test.Id &&
                    e.Gender == r.Gender &&
                    e.AgeFrom == r.AgeFrom &&
                    e.AgeTo == r.AgeTo &&
                    e.Condition == r.Condition))
                    continue;

                // TestId is set here because R leaves it at its default value.
                toAdd.Add(new TestRange
                {
                    TestId = test.Id,
                    Gender = r.Gender,
                    AgeFrom = r.AgeFrom,
                    AgeTo = r.AgeTo,
                    Condition = r.Condition,
                    RMin = r.RMin,
                    RMax = r.RMax,
                    Note = r.Note
                });
            }
        }

        // With nothing new, SaveChanges is not called and the method returns 0.
        if (toAdd.Count == 0) return 0;

        db.TestRanges.AddRange(toAdd);
        db.SaveChanges();
        return toAdd.Count;
    }

    /// <summary>
    /// Builds a template row with TestId unset. SeedDefaults copies its fields onto a new row for
    /// each matched test.
    /// </summary>
    private static TestRange R(string gender, int ageFrom, int ageTo, string condition,
        double min, double max, string note = "") => new()
        {
            Gender = gender, AgeFrom = ageFrom, AgeTo = ageTo,
            Condition = condition, RMin = min, RMax = max, Note = note
        };

    /// <summary>
    /// Default rows keyed by test name. An empty gender fits either sex, an empty condition is
    /// unconditional, and ages 0 to 200 fit everyone because the resolver treats AgeTo 200 as no
    /// upper limit. Example: for TSH at age 5, ResolveAll drops the 0–1 row because 5 &gt; 1. For
    /// Testosterone Male at age 15 neither row fits, so ResolveAll falls back to the test's own
    /// bounds if they are nonzero. ESR splits at 50 and 51, so age 50 takes the first row. Notes
    /// carry a unit or a label.
    /// </summary>
    private static List<(string TestName, List<TestRange> Ranges)> BuildDefaults() =>
    [
        ("LH Male", [R(Male, 0, 200, "", 1.70, 8.60)]),

        ("LH Female", [
            R(Female, 0, 200, "Mid-follicular", 2.12, 12.69),
            R(Female, 0, 200, "Mid-cycle peak", 14.18, 95.03),
            R(Female, 0, 200, "Mid-luteal", 1.20, 11.86),
            R(Female, 0, 200, "Postmenopausal", 7.77, 58.64),
        ]),

        ("FSH Male", [R(Male, 0, 200, "", 1.50, 12.40)]),

        ("FSH Female", [
            R(Female, 0, 200, "Mid-follicular", 3.85, 12.78),
            R(Female, 0, 200, "Mid-cycle peak", 4.54, 22.51),
            R(Female, 0, 200, "Mid-luteal", 1.79, 7.70),
            R(Female, 0, 200, "Postmenopausal", 28.00, 134.00),
        ]),

        ("Prolactin Male", [R(Male, 0, 200, "", 3.45, 17.42)]),

        ("Prolactin Female", [R(Female, 0, 200, "", 4.60, 25.07)]),

        ("Testosterone Male", [
            R(Male, 20, 49, "", 1.61, 8.41, "nmol/L"),
            R(Male, 50, 200, "", 0.00, 0.61, "nmol/L"),
        ]),

        ("Testosterone Female", [R(Female, 20, 49, "", 0.00, 0.80, "nmol/L")]),

        ("TSH", [
            R("", 0, 200, "", 0.30, 5.10),
            R("", 0, 1, "", 0.70, 11.00, "الرضّع"),
            R(Female, 0, 200, "Pregnancy 1st trimester", 0.10, 2.50),
            R(Female, 0, 200, "Pregnancy 2nd trimester", 0.20, 3.00),
            R(Female, 0, 200, "Pregnancy 3rd trimester", 0.30, 3.00),
        ]),

        ("Free T4", [R("", 0, 200, "", 12.00, 22.00, "pmol/L")]),

        ("Total T3", [R("", 0, 200, "", 1.23, 3.07, "nmol/L")]),

        ("Total T4", [R("", 0, 200, "", 66.00, 181.00, "nmol/L")]),

        ("Vitamin D 25-OH", [R("", 0, 200, "", 30.00, 100.00)]),

        ("Ferritin Male", [R(Male, 0, 200, "", 30.00, 400.00)]),

        ("Ferritin Female", [R(Female, 0, 200, "", 13.00, 150.00)]),

        ("Serum Iron Male", [R(Male, 0, 200, "", 65.00, 176.00)]),

        ("Serum Iron Female", [R(Female, 0, 200, "", 50.00, 170.00)]),

        ("ESR Male", [
            R(Male, 0, 50, "", 0.00, 15.00),
            R(Male, 51, 200, "", 0.00, 20.00, "كبار السن"),
        ]),

        ("ESR Female", [
            R(Female, 0, 50, "", 0.00, 20.00),
            R(Female, 51, 200, "", 0.00, 30.00, "كبار السن"),
        ]),

        ("Creatinine Male", [R(Male, 0, 200, "", 0.70, 1.20)]),

        ("Creatinine Female", [R(Female, 0, 200, "", 0.50, 1.10)]),

        ("Uric Acid Male", [R(Male, 0, 200, "", 3.40, 7.00)]),

        ("Uric Acid Female", [R(Female, 0, 200, "", 2.40, 6.00)]),

        ("Fasting Blood Sugar", [
            R("", 0, 200, "Fasting", 70.00, 110.00),
            R("", 0, 200, "Post-prandial", 70.00, 140.00),
        ]),

        ("Cortisol AM", [
            R("", 0, 200, "Morning (AM)", 6.20, 19.40),
            R("", 0, 200, "Evening (PM)", 2.30, 11.90),
        ]),

        ("D-Dimer", [R("", 0, 200, "", 0.00, 0.50)]),

        ("RBC", [
            R(Male, 0, 200, "", 4.50, 5.90),
            R(Female, 0, 200, "", 3.80, 5.20),
        ]),

        ("WBC", [
            R("", 0, 200, "", 4.00, 11.00),
            R("", 0, 12, "", 5.00, 13.50, "الأطفال"),
        ]),

        ("HGB", [
            R(Male, 0, 200, "", 13.50, 17.50),
            R(Male, 0, 12, "", 11.50, 15.50, "الأطفال"),
            R(Female, 0, 200, "", 12.00, 16.00),
            R(Female, 0, 200, "Pregnancy 2nd trimester", 10.50, 14.00),
        ]),

        ("HCT", [
            R(Male, 0, 200, "", 41.00, 53.00),
            R(Female, 0, 200, "", 36.00, 46.00),
        ]),

        ("MCV", [R("", 0, 200, "", 80.00, 100.00)]),

        ("MCH", [R("", 0, 200, "", 27.00, 34.00)]),

        ("MCHC", [R("", 0, 200, "", 32.00, 36.00)]),

        ("PLT", [
            R("", 0, 200, "", 150.00, 400.00),
            R("", 0, 12, "", 150.00, 450.00, "الأطفال"),
        ]),

        ("NEUT%", [R("", 0, 200, "", 40.00, 70.00)]),

        ("LYM%", [R("", 0, 200, "", 20.00, 40.00)]),

        ("MON%", [R("", 0, 200, "", 2.00, 10.00)]),

        ("EOS%", [R("", 0, 200, "", 0.00, 5.00)]),

        ("BAS%", [R("", 0, 200, "", 0.00, 1.00)]),

        ("HCG", [
            R(Male, 0, 200, "", 0.00, 5.00, "Non-pregnant / Male"),
            R(Female, 0, 200, "", 0.00, 5.00, "Non-pregnant"),
            R(Female, 0, 200, "Pregnancy 1st trimester", 5.00, 50.00, "3 weeks LMP"),
            R(Female, 0, 200, "Pregnancy 2nd trimester", 1080.00, 56500.00, "6 weeks LMP"),
            R(Female, 0, 200, "Pregnancy 3rd trimester", 3640.00, 117000.00, "25-40 weeks LMP"),
        ]),

        ("MID%", [R("", 0, 200, "", 1.00, 15.00)]),

        ("LYM#", [R("", 0, 200, "", 0.60, 4.10)]),

        ("MID#", [R("", 0, 200, "", 0.10, 1.80)]),

        ("NEUT#", [R("", 0, 200, "", 2.00, 7.80)]),

        ("RDW-SD", [R("", 0, 200, "", 37.00, 54.00)]),

        ("RDW-CV", [R("", 0, 200, "", 11.50, 14.50)]),

        ("MPV", [R("", 0, 200, "", 7.40, 10.40)]),

        ("PDW", [R("", 0, 200, "", 10.00, 17.00)]),

        ("PCT", [R("", 0, 200, "", 0.10, 0.28)]),

        ("P-LCR", [R("", 0, 200, "", 13.00, 43.00)]),
    ];
}
