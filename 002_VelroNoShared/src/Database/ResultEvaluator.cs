using VelroNo.Shared.Models;

namespace VelroNo.Shared.Database;

/// <summary>Flags a result of a non-numeric test against the test's expected text.</summary>
public static class ResultEvaluator
{
    /// <summary>
    /// Normal when the test has no NormalText or the value matches it (case and surrounding
    /// spaces ignored); Abnormal otherwise.
    /// </summary>
    public static int Evaluate(TestConfig test, string value)
    {
        if (string.IsNullOrWhiteSpace(test.NormalText)) return AbnormalFlags.Normal;
        return string.Equals(test.NormalText.Trim(), (value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            ? AbnormalFlags.Normal : AbnormalFlags.Abnormal;
    }

    /// <summary>A numeric test against its range for the patient, any other against its expected text.</summary>
    public static int Evaluate(TestConfig test, EffectiveRange range, string value)
        => test.TestType == TestTypes.Numeric ? RangeResolver.Evaluate(range, value) : Evaluate(test, value);
}
