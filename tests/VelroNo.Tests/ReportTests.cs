using UglyToad.PdfPig;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using VelroNo.Shared.Reports;
using Xunit;

namespace VelroNo.Tests;

public class ReportTests
{
    private readonly DatabaseService _db = new();
    private readonly PdfService _pdf;

    public ReportTests()
    {
        TestEnv.Init();
        _pdf = new PdfService();
    }

    internal static void AssertPdf(string path)
    {
        Assert.True(File.Exists(path), path);
        Assert.StartsWith("%PDF", File.ReadAllText(path)[..4]);
    }

    /// <summary>Saves a blood visit the way BloodTestsPage does and returns it with its stored results.</summary>
    internal static (Visit visit, List<Result> results) SaveBloodVisit(DatabaseService db, string name, string gender, int age, params (string test, string value)[] entries)
    {
        var patient = db.GetOrCreatePatient(name, age, gender, "07701234567", "د. علي", AgeUnits.Year);
        var visit = db.AddVisit(patient.Id, VisitTypes.Blood, null, DateTime.Now);
        var allRanges = db.GetAllRanges();
        var tests = db.GetAllTests();
        db.AddResults(entries.Select(e =>
        {
            var test = tests.Single(t => t.Name == e.test);
            var range = RangeResolver.Resolve(test, allRanges, gender, Patient.AgeToYears(age, AgeUnits.Year));
            int flag = ResultEvaluator.Evaluate(test, range, e.value);
            return new Result { VisitId = visit.Id, TestId = test.Id, ResultValue = e.value, IsAbnormal = flag };
        }).ToList());
        db.LogAction(ActionTypes.Add, $"اضافة زيارة دم رقم {visit.Id} للمريض {name}");
        return (visit, db.GetResultsByVisit(visit.Id));
    }

    [Fact]
    public void BloodVisitIsFlaggedAndItsReportShowsThePreviousResult()
    {
        var (first, _) = SaveBloodVisit(_db, "سارة أحمد", "أنثى", 30, ("HGB", "10.2"), ("Blood Group ABO", "A+"));
        var (second, results) = SaveBloodVisit(_db, "سارة أحمد", "أنثى", 30, ("HGB", "13.0"), ("WBC", "15"));

        Assert.Equal(AbnormalFlags.Low, _db.GetResultsByVisit(first.Id).Single(r => r.TestConfig.Name == "HGB").IsAbnormal);
        Assert.Equal(AbnormalFlags.Normal, results.Single(r => r.TestConfig.Name == "HGB").IsAbnormal);
        Assert.Equal(AbnormalFlags.High, results.Single(r => r.TestConfig.Name == "WBC").IsAbnormal);

        var hgb = results.Single(r => r.TestConfig.Name == "HGB");
        var prev = _db.GetPreviousResult("سارة أحمد", hgb.TestId, second.Id);
        Assert.Equal("10.2", prev?.value);
        Assert.Null(_db.GetPreviousResult("سارة أحمد", hgb.TestId, first.Id));

        AssertPdf(_pdf.PrintBloodReport(second.Id, "سارة أحمد", second.VisitDate, 30, "أنثى", results, true, AgeUnits.Year));
    }

    [Fact]
    public void UrineStoolInvoiceAndLabelPdfsAreWritten()
    {
        var patient = _db.GetOrCreatePatient("خالد حسن", 8, "ذكر", ageUnit: AgeUnits.Month);
        var urineVisit = _db.AddVisit(patient.Id, VisitTypes.Urine);
        _db.AddUrineResult(new UrineResult { VisitId = urineVisit.Id, PusCells = "10 - 12" });
        var urine = _db.GetUrineResult(urineVisit.Id)!;
        Assert.Equal("10 - 12", urine.PusCells);
        Assert.Equal("Nil", urine.Protein);
        AssertPdf(_pdf.PrintUrineReport(urineVisit.Id, patient.Name, urineVisit.VisitDate, 8, "ذكر", urine, AgeUnits.Month));

        var stoolVisit = _db.AddVisit(patient.Id, VisitTypes.Stool);
        _db.AddStoolResult(new StoolResult { VisitId = stoolVisit.Id, Cysts = "E. histolytica", Remarks = "عينة ثانية" });
        var stool = _db.GetStoolResult(stoolVisit.Id)!;
        Assert.Equal("E. histolytica", stool.Cysts);
        AssertPdf(_pdf.PrintStoolReport(stoolVisit.Id, patient.Name, stoolVisit.VisitDate, 8, "ذكر", stool, AgeUnits.Month));

        var items = new List<PdfService.InvoiceItem> { new() { Name = "CBC", Price = 10000 }, new() { Name = "TSH", Price = 15000 } };
        AssertPdf(_pdf.PrintInvoice(urineVisit.Id, patient.Name, DateTime.Now, items, 5000, 20000, "IQD"));

        // Each size holds the label, a line of test names and the barcode (a PNG image) on one page.
        foreach (var size in Enum.GetValues<LabelSize>())
        {
            string label = _pdf.PrintTubeLabel(urineVisit.Id, patient.Name, DateTime.Now, 8, "ذكر", size, ["CBC", "TSH", "Vit D", "HbA1c", "Ferritin"], AgeUnits.Month);
            AssertPdf(label);
            Assert.Contains("/Image", File.ReadAllText(label));
            using var pdf = PdfDocument.Open(label);
            Assert.Equal(1, pdf.NumberOfPages);
        }
    }

    [Fact]
    public void PeriodReportCountsVisitsAndMoneyAndExportsPdfExcelCsv()
    {
        var before = ReportService.BuildToday();
        var (visit, _) = SaveBloodVisit(_db, "تقرير الفترة", "ذكر", 40, ("WBC", "20"), ("HGB", "14"));
        _db.AddInvoice(new Invoice { VisitId = visit.Id, PatientName = "تقرير الفترة", Subtotal = 25000, Discount = 5000, Total = 20000, Paid = 15000 });

        var d = ReportService.BuildToday();
        Assert.Equal(before.TotalVisits + 1, d.TotalVisits);
        Assert.Equal(before.AbnormalResults + 1, d.AbnormalResults);
        Assert.Equal(before.TotalPaid + 15000, d.TotalPaid);
        Assert.Equal(before.TotalRemaining + 5000, d.TotalRemaining);
        Assert.Equal(5000, d.Visits.Single(v => v.VisitId == visit.Id).Remaining);

        AssertPdf(new ReportPdfService().BuildReport(d));
        string xlsx = ExcelReportService.Export(d);
        using (var wb = new ClosedXML.Excel.XLWorkbook(xlsx))
            Assert.NotEmpty(wb.Worksheets);
        string csv = ReportService.ExportCsv(d);
        Assert.Contains("عدد الزيارات," + d.TotalVisits, File.ReadAllText(csv));
    }
}
