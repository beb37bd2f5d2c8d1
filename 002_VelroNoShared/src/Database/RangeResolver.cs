/*
 * Picks reference ranges for a test. Resolve returns the single best stored range for a patient
 * and condition, or falls back to the test's own bounds. ResolveAll lists every range that fits
 * gender and age, across all conditions. Evaluate flags a result string against a chosen range.
 * GetConditionsFor and HasConditionalRanges supply condition choices, where the empty string
 * stands for no condition.
 */
using System.Globalization;
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Database;

public static class RangeResolver
{
    public static EffectiveRange Resolve(TestConfig test, IEnumerable<TestRange> ranges,
        string gender, int age, string condition = "")
    {
        var effective = new EffectiveRange
        {
            Min = test.RMin,
            Max = test.RMax,
            IsConditional = false
        };

        if (ranges == null) return effective;

        // The match with the highest Specificity wins. OrderByDescending is stable, so on ties the
        // range earlier in the input is taken.
        var matching = ranges
            .Where(r => r.TestId == test.Id)
            .Where(r => r.Matches(gender, age, condition))
            .OrderByDescending(r => r.Specificity)
            .ToList();

        if (matching.Count == 0) return effective;

        var best = matching[0];
        // IsConditional is true whenever a stored range was used, even one whose Condition is
        // empty.
        return new EffectiveRange
        {
            Min = best.RMin,
            Max = best.RMax,
            IsConditional = true,
            ConditionText = best.ConditionText,
            Note = best.Note
        };
    }

    public static List<EffectiveRange> ResolveAll(TestConfig test, IEnumerable<TestRange> ranges,
        string gender, int age)
    {
        var result = new List<EffectiveRange>();

        // A null collection gives an empty list, without the test's default bounds.
        if (ranges == null) return result;

        // Condition is not filtered here, so every condition variant appears, and empty conditions
        // sort first.
        var matching = ranges
            .Where(r => r.TestId == test.Id)
            .Where(r => MatchesDemographics(r, gender, age))
            .OrderBy(r => r.Condition)
            .ToList();

        foreach (var range in matching)
        {
            var eff = new EffectiveRange
            {
                Min = range.RMin,
                Max = range.RMax,
                IsConditional = range.Condition.Length > 0,
                ConditionText = range.ConditionText,
                Note = range.Note
            };
            result.Add(eff);
        }

        // If no specific ranges matched, include the default from TestConfig
        if (result.Count == 0)
        {
            // Default bounds of 0 and 0 count as no default range, so the list stays empty.
            if (test.RMin != 0 || test.RMax != 0)
                result.Add(new EffectiveRange
                {
                    Min = test.RMin,
                    Max = test.RMax,
                    IsConditional = false,
                    ConditionText = string.Empty
                });
        }

        return result;
    }

    /// <summary>
    /// An empty Gender fits anyone, and Gender is compared ignoring case. AgeFrom 0 means no lower
    /// limit, and an AgeTo of 0 or of 200 and above means no upper limit. Example: AgeTo 12 rejects
    /// age 13, while AgeTo 200 rejects no age.
    /// </summary>
    private static bool MatchesDemographics(TestRange range, string gender, int age)
    {
        if (range.Gender.Length > 0 && !range.Gender.Equals(gender, StringComparison.OrdinalIgnoreCase))
            return false;
        if (range.AgeFrom > 0 && age < range.AgeFrom) return false;
        if (range.AgeTo > 0 && range.AgeTo < 200 && age > range.AgeTo) return false;
        return true;
    }

    public static int Evaluate(EffectiveRange range, string value)
    {
        // Invariant culture makes "5.1" parse the same on any machine, and a comma is taken as the
        // decimal mark, so "5,1" is 5.1 too.
        if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double numValue))
            return AbnormalFlags.Normal;

        // Both bounds are inclusive: with 0.30–5.10, "5.10" is Normal and "5.11" is High. Text
        // that does not parse is reported as Normal, never Abnormal.
        if (numValue > range.Max) return AbnormalFlags.High;
        if (numValue < range.Min) return AbnormalFlags.Low;
        return AbnormalFlags.Normal;
    }

    public static bool HasConditionalRanges(int testId, IEnumerable<TestRange> ranges)
    {
        if (ranges == null) return false;
        return ranges.Any(r => r.TestId == testId && r.Condition.Length > 0);
    }

    public static List<string> GetConditionsFor(int testId, IEnumerable<TestRange> ranges)
    {
        // The empty string comes first as the no-condition choice, and the distinct stored
        // conditions follow in input order.
        var result = new List<string> { string.Empty };

        if (ranges == null) return result;

        var conditions = ranges
            .Where(r => r.TestId == testId && r.Condition.Length > 0)
            .Select(r => r.Condition)
            .Distinct()
            .ToList();

        result.AddRange(conditions);
        return result;
    }
}
