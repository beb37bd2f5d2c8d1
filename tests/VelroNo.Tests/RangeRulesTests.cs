using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using Xunit;

namespace VelroNo.Tests;

/// <summary>The range choice and flags that every saved result rests on.</summary>
public class RangeRulesTests
{
    private static readonly TestConfig Tsh = new() { Id = 7, Name = "TSH", TestType = TestTypes.Numeric, RMin = 0.4, RMax = 4 };

    private static readonly List<TestRange> Ranges =
    [
        new() { TestId = 7, AgeFrom = 0, AgeTo = 200, RMin = 0.3, RMax = 5.1 },
        new() { TestId = 7, AgeFrom = 0, AgeTo = 1, RMin = 0.7, RMax = 11, Note = "الرضّع" },
        new() { TestId = 7, Gender = "أنثى", Condition = "Pregnancy 1st trimester", RMin = 0.1, RMax = 2.5 },
        new() { TestId = 7, Gender = "أنثى", RMin = 0.35, RMax = 4.5 },
        new() { TestId = 8, RMin = 100, RMax = 200 },
    ];

    [Fact]
    public void MostSpecificMatchingRangeWins()
    {
        // Condition and gender beat gender alone; gender alone beats the catch-all.
        var pregnant = RangeResolver.Resolve(Tsh, Ranges, "أنثى", 30, "Pregnancy 1st trimester");
        Assert.Equal((0.1, 2.5), (pregnant.Min, pregnant.Max));
        Assert.Contains("حمل", pregnant.ConditionText);
        var woman = RangeResolver.Resolve(Tsh, Ranges, "أنثى", 30);
        Assert.Equal(4.5, woman.Max);
        // The age band is inclusive: a one-year-old is still an infant, a man of 30 gets the catch-all.
        Assert.Equal(11, RangeResolver.Resolve(Tsh, Ranges, "ذكر", 1).Max);
        Assert.Equal(5.1, RangeResolver.Resolve(Tsh, Ranges, "ذكر", 30).Max);
        // With no range of its own the test's bounds apply, not another test's.
        var own = RangeResolver.Resolve(Tsh, Ranges.Where(r => r.TestId == 8), "ذكر", 30);
        Assert.False(own.IsConditional);
        Assert.Equal((0.4, 4.0), (own.Min, own.Max));
    }

    [Fact]
    public void FlagsFollowInclusiveBoundsAndExpectedText()
    {
        var range = new EffectiveRange { Min = 3.5, Max = 5.1 };
        Assert.Equal(AbnormalFlags.Normal, RangeResolver.Evaluate(range, "5.1"));
        Assert.Equal(AbnormalFlags.High, RangeResolver.Evaluate(range, "5.11"));
        Assert.Equal(AbnormalFlags.Low, RangeResolver.Evaluate(range, "3.4"));
        // A comma is the decimal mark, as it is typed here: "5,1" is 5.1, not 51.
        Assert.Equal(AbnormalFlags.Normal, RangeResolver.Evaluate(range, "5,1"));
        Assert.Equal(AbnormalFlags.Normal, RangeResolver.Evaluate(range, "hemolysed"));

        var text = new TestConfig { TestType = TestTypes.Text, NormalText = "Negative" };
        Assert.Equal(AbnormalFlags.Normal, ResultEvaluator.Evaluate(text, " negative "));
        Assert.Equal(AbnormalFlags.Abnormal, ResultEvaluator.Evaluate(text, "Positive"));
        Assert.Equal(AbnormalFlags.Normal, ResultEvaluator.Evaluate(new TestConfig { TestType = TestTypes.Text }, "A+"));
    }
}
