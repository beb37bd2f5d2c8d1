using VelroNo.Shared.Database;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using Xunit;

namespace VelroNo.Tests;

/// <summary>
/// The paths of the urine, stool and semen analysis pages and of the waiting page's analyzer
/// review, followed through the shared library as the pages take them.
/// </summary>
public class AnalysisPagesTests
{
    private readonly DatabaseService _db = new();
    private readonly PdfService _pdf;

    public AnalysisPagesTests()
    {
        TestEnv.Init();
        _pdf = new PdfService();
    }

    private static void AssertPdf(string path)
    {
        Assert.True(File.Exists(path));
        using var f = File.OpenRead(path);
        var head = new byte[4];
        f.ReadExactly(head);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(head));
    }

    [Fact]
    public void UrineVisit_IsSavedAndPrinted()
    {
        var patient = _db.GetOrCreatePatient("مريض بول", 30, "ذكر", "", "", AgeUnits.Year);
        var visit = _db.AddVisit(patient.Id, VisitTypes.Urine);
        var urine = new UrineResult { VisitId = visit.Id, Protein = "+", PusCells = "10 - 12" };
        _db.AddUrineResult(urine);
        _db.LogAction(ActionTypes.Add, $"اضافة زيارة بول رقم {visit.Id}");

        AssertPdf(_pdf.PrintUrineReport(visit.Id, patient.Name, visit.VisitDate, 30, "ذكر", urine, AgeUnits.Year));
        var saved = _db.GetUrineResult(visit.Id)!;
        Assert.Equal(("+", "10 - 12", "Yellow"), (saved.Protein, saved.PusCells, saved.Color));
        Assert.Equal(VisitTypes.Urine, _db.GetVisitById(visit.Id)!.VisitType);
    }

    [Fact]
    public void StoolVisit_IsSavedAndPrinted()
    {
        var patient = _db.GetOrCreatePatient("مريض براز", 5, "أنثى", "", "", AgeUnits.Month);
        var visit = _db.AddVisit(patient.Id, VisitTypes.Stool);
        var stool = new StoolResult { VisitId = visit.Id, Cysts = "E. histolytica", Remarks = "عينة ثانية" };
        _db.AddStoolResult(stool);

        AssertPdf(_pdf.PrintStoolReport(visit.Id, patient.Name, visit.VisitDate, 5, "أنثى", stool, AgeUnits.Month));
        var saved = _db.GetStoolResult(visit.Id)!;
        Assert.Equal(("E. histolytica", "عينة ثانية", "Brown"), (saved.Cysts, saved.Remarks, saved.Color));
        Assert.Equal(VisitTypes.Stool, _db.GetVisitById(visit.Id)!.VisitType);
    }

    [Fact]
    public void SfaVisit_IsFlaggedLikeTheBloodPage_SavedAndPrinted()
    {
        var sfa = _db.GetAllTests().Where(t => t.Category == "SFA").ToList();
        var ph = sfa.Single(t => t.Name == "SFA pH");                 // numeric, 7.2 - 8
        var viscosity = sfa.Single(t => t.Name == "SFA Viscosity");   // text, "Normal"
        var pus = sfa.Single(t => t.Name == "SFA Pus Cells");         // text, "Nil"
        var ranges = _db.GetAllRanges();

        int Flag(TestConfig t, string v) => ResultEvaluator.Evaluate(t, RangeResolver.Resolve(t, ranges, "ذكر", 35), v);

        Assert.Equal(AbnormalFlags.High, Flag(ph, "8.5"));
        Assert.Equal(AbnormalFlags.Normal, Flag(viscosity, "normal"));
        Assert.Equal(AbnormalFlags.Abnormal, Flag(pus, "5 - 7"));

        var patient = _db.GetOrCreatePatient("مريض SFA", 35, "ذكر", "", "", AgeUnits.Year);
        var visit = _db.AddVisit(patient.Id, VisitTypes.Sfa);
        _db.AddResults(new[] { (ph, "8.5"), (viscosity, "normal"), (pus, "5 - 7") }.Select(x => new Result
        {
            VisitId = visit.Id, TestId = x.Item1.Id, ResultValue = x.Item2, IsAbnormal = Flag(x.Item1, x.Item2)
        }));

        var saved = _db.GetResultsByVisit(visit.Id);
        Assert.Equal(new[] { 1, 0, 2 }, new[] { ph, viscosity, pus }.Select(t => saved.Single(r => r.TestId == t.Id).IsAbnormal));
        AssertPdf(_pdf.PrintBloodReport(visit.Id, patient.Name, visit.VisitDate, 35, "ذكر", saved, true, AgeUnits.Year));
    }

    [Fact]
    public void PendingAnalyzerResult_BecomesAVisit_UnmappedCodeLogged()
    {
        var driver = new DeviceDriver { Device = "Test CBC", Mapping = { ["WBC"] = "WBC" } };
        var pending = PendingQueue.Add(new Hl7Message
        {
            PatientName = "مريض جهاز",
            SampleId = "77",
            Results =
            {
                new Hl7Result { TestCode = "WBC", Value = "14.2", Flag = "H" },
                new Hl7Result { TestCode = "XQ9", Value = "3", Unit = "u" }
            }
        }, driver.Device);

        // The waiting page rebuilds the message from the queued result.
        var msg = new Hl7Message
        {
            PatientName = pending.PatientName, SampleId = pending.SampleId,
            SampleDate = pending.ArrivedAt, Results = pending.Results
        };

        // AutoResultWindow's save: unmapped codes are logged and skipped, the rest saved and printed.
        var patient = _db.GetOrCreatePatient(msg.PatientName, 40, "ذكر", "", "", AgeUnits.Year);
        var visit = _db.AddVisit(patient.Id, "BLOOD");
        var tests = _db.GetAllTests();
        var results = new List<Result>();
        foreach (var r in msg.Results)
        {
            var name = driver.MapTestNameOrNull(r.TestCode);
            var test = name == null ? null : tests.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (test == null) { UnknownCodeLog.Record(driver.Device, r.TestCode, r.Value, r.Unit); continue; }
            results.Add(new Result
            {
                VisitId = visit.Id, TestId = test.Id, ResultValue = r.Value,
                IsAbnormal = r.Flag is "H" or "HH" ? 1 : r.Flag is "L" or "LL" ? -1 : 0
            });
        }
        _db.AddResults(results);
        AssertPdf(_pdf.PrintBloodReport(visit.Id, patient.Name, visit.VisitDate, 40, "ذكر", _db.GetResultsByVisit(visit.Id), true, AgeUnits.Year));
        // Once saved (WasSaved), the page takes the result out of the queue.
        PendingQueue.Remove(pending.Id);

        var saved = Assert.Single(_db.GetResultsByVisit(visit.Id));
        Assert.Equal(("WBC", "14.2", 1), (saved.TestConfig.Name, saved.ResultValue, saved.IsAbnormal));
        Assert.Contains(UnknownCodeLog.GetAll(), c => c.Device == "Test CBC" && c.Code == "XQ9");
        Assert.DoesNotContain(PendingQueue.GetAll(), p => p.Id == pending.Id);
        Assert.Contains(_db.GetTodayVisits(), v => v.Id == visit.Id && v.Patient.Name == "مريض جهاز");
    }
}
