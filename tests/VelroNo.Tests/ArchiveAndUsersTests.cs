using UglyToad.PdfPig;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using Xunit;

namespace VelroNo.Tests;

/// <summary>
/// The paths of the patient archive, the dashboard and the users page: edits and deletes with what
/// hangs on them, the dashboard's figures, and the users' rules.
/// </summary>
public class ArchiveAndUsersTests
{
    private readonly DatabaseService _db = new();

    public ArchiveAndUsersTests()
    {
        TestEnv.Init();
        // As at start: the default admin exists before any other user is added, so a later start
        // check still finds it.
        new UserService().EnsureDefaultAdmin();
    }

    private (Patient patient, Visit visit, Result result, TestConfig test) BloodVisit(string name)
    {
        var test    = _db.GetAllTests().First(t => t.TestType == TestTypes.Numeric && t.RMax > t.RMin);
        var patient = _db.GetOrCreatePatient(name, 30, "ذكر");
        var visit   = _db.AddVisit(patient.Id, VisitTypes.Blood);
        var range   = RangeResolver.Resolve(test, _db.GetAllRanges(), patient.Gender, 30);
        _db.AddResults(new[] { new Result { VisitId = visit.Id, TestId = test.Id,
            ResultValue = ((range.Min + range.Max) / 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            IsAbnormal = AbnormalFlags.Normal } });
        return (patient, visit, _db.GetResultsByVisit(visit.Id).Single(), test);
    }

    [Fact]
    public void EditedResultIsFlaggedAgainAndDeletedResultIsGone()
    {
        var (patient, visit, result, test) = BloodVisit("مريض تعديل " + Guid.NewGuid().ToString("N")[..6]);

        // As the archive does: the new value is weighed against the patient's range again.
        var range = RangeResolver.Resolve(test, _db.GetAllRanges(), patient.Gender, Patient.AgeToYears(patient.Age, patient.AgeUnit));
        string high = (range.Max + 100).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _db.UpdateResult(result.Id, high, RangeResolver.Evaluate(range, high));

        var edited = _db.GetResultsByVisit(visit.Id).Single();
        Assert.Equal(high, edited.ResultValue);
        Assert.Equal(AbnormalFlags.High, edited.IsAbnormal);
        Assert.Equal(high, _db.GetTestHistory(patient.Id, test.Id).Single().ResultValue);

        _db.DeleteResult(result.Id);
        Assert.Empty(_db.GetResultsByVisit(visit.Id));
        Assert.Empty(_db.GetPatientTests(patient.Id));
    }

    [Fact]
    public void UrineFindingEditedInTheArchiveIsReadBackAndPrinted()
    {
        var patient = _db.GetOrCreatePatient("مريضة بول " + Guid.NewGuid().ToString("N")[..6], 40, "أنثى");
        var visit = _db.AddVisit(patient.Id, VisitTypes.Urine);
        _db.AddUrineResult(new UrineResult { VisitId = visit.Id });

        // As the archive does: the row names the property, which is set on the stored finding.
        var urine = _db.GetUrineResult(visit.Id)!;
        urine.GetType().GetProperty(nameof(UrineResult.Bacteria))!.SetValue(urine, "Many rods");
        _db.UpdateUrineResult(urine);

        var back = _db.GetUrineResult(visit.Id)!;
        Assert.Equal(("Many rods", "Yellow"), (back.Bacteria, back.Color));
        using var pdf = PdfDocument.Open(new PdfService().PrintUrineReport(visit.Id, patient.Name, visit.VisitDate, 40, "أنثى", back));
        Assert.Contains("Many rods", string.Concat(pdf.GetPages().Select(p => p.Text)));
    }

    [Fact]
    public void DeletingAVisitTakesItsResultsRowsAndInvoice()
    {
        var (patient, blood, _, _) = BloodVisit("مريض زيارة " + Guid.NewGuid().ToString("N")[..6]);
        _db.AddInvoice(new Invoice { VisitId = blood.Id, PatientName = patient.Name, Subtotal = 10, Total = 10, Paid = 10 });
        var urine = _db.AddVisit(patient.Id, VisitTypes.Urine);
        _db.AddUrineResult(new UrineResult { VisitId = urine.Id });

        _db.DeleteVisit(blood.Id);
        _db.DeleteVisit(urine.Id);

        Assert.Null(_db.GetVisitById(blood.Id));
        Assert.Empty(_db.GetResultsByVisit(blood.Id));
        Assert.Null(_db.GetInvoiceByVisit(blood.Id));
        Assert.Null(_db.GetUrineResult(urine.Id));
        Assert.NotNull(_db.GetPatientById(patient.Id));
        Assert.Empty(_db.GetPatientVisits(patient.Id));
    }

    [Fact]
    public void DeletingAPatientTakesVisitsAndAllThatHangsOnThem()
    {
        var (patient, blood, _, _) = BloodVisit("مريض حذف " + Guid.NewGuid().ToString("N")[..6]);
        _db.AddInvoice(new Invoice { VisitId = blood.Id, PatientName = patient.Name, Subtotal = 5, Total = 5, Paid = 5 });
        var stool = _db.AddVisit(patient.Id, VisitTypes.Stool);
        _db.AddStoolResult(new StoolResult { VisitId = stool.Id });
        var urine = _db.AddVisit(patient.Id, VisitTypes.Urine);
        _db.AddUrineResult(new UrineResult { VisitId = urine.Id });

        _db.DeletePatient(patient.Id);

        Assert.Null(_db.GetPatientById(patient.Id));
        Assert.Empty(_db.GetPatientVisits(patient.Id));
        Assert.DoesNotContain(_db.GetPatientsSummary(patient.Name), s => s.Id == patient.Id);
        Assert.Empty(_db.GetResultsByVisit(blood.Id));
        Assert.Null(_db.GetInvoiceByVisit(blood.Id));
        Assert.Null(_db.GetStoolResult(stool.Id));
        Assert.Null(_db.GetUrineResult(urine.Id));
    }

    [Fact]
    public void DashboardFiguresCountTheNewVisitAbnormalResultAndPayment()
    {
        int today = _db.GetTodayVisitsCount(), month = _db.GetMonthVisitsCount(), abnormal = _db.GetAbnormalResultsCount();
        double todayIncome = _db.GetTodayIncome(), monthIncome = _db.GetMonthIncome();
        int lastDay = _db.GetDailyVisitCounts().Last().Count, lastMonth = _db.GetMonthlyVisitCounts().Last().Count;

        var (patient, visit, result, _) = BloodVisit("مريض لوحة " + Guid.NewGuid().ToString("N")[..6]);
        _db.UpdateResult(result.Id, result.ResultValue, AbnormalFlags.High);
        _db.AddInvoice(new Invoice { VisitId = visit.Id, PatientName = patient.Name, Subtotal = 25000, Discount = 5000, Total = 20000, Paid = 15000 });

        Assert.Equal(today + 1, _db.GetTodayVisitsCount());
        Assert.Equal(month + 1, _db.GetMonthVisitsCount());
        Assert.Equal(abnormal + 1, _db.GetAbnormalResultsCount());
        Assert.Equal(todayIncome + 15000, _db.GetTodayIncome());
        Assert.Equal(monthIncome + 15000, _db.GetMonthIncome());
        Assert.Equal(7, _db.GetDailyVisitCounts().Count);
        Assert.Equal(lastDay + 1, _db.GetDailyVisitCounts().Last().Count);
        Assert.Equal(6, _db.GetMonthlyVisitCounts().Count);
        Assert.Equal(lastMonth + 1, _db.GetMonthlyVisitCounts().Last().Count);
        Assert.Equal(visit.Id, _db.GetRecentVisits().First().Id);
    }

    [Fact]
    public void UsersAreAddedGivenPasswordsDeactivatedAndDeleted()
    {
        var users = new UserService();
        string name = "staff_" + Guid.NewGuid().ToString("N")[..6];

        Assert.False(users.AddUser("موظف", name, "123", UserRoles.Staff).success);
        Assert.True(users.AddUser("موظف", name, "1234", UserRoles.Staff).success);
        Assert.False(users.AddUser("موظف آخر", name, "5678", UserRoles.Staff).success);
        var user = users.GetAll().Single(u => u.Username == name);

        Assert.False(users.ChangePassword(user.Id, "12").success);
        Assert.True(users.ChangePassword(user.Id, "abcd").success);
        Assert.False(users.Login(name, "1234"));
        Assert.True(users.Login(name, "abcd"));

        users.SetActive(user.Id, false);
        Assert.False(users.Login(name, "abcd"));
        UserService.Logout();

        Assert.True(users.DeleteUser(user.Id).success);
        Assert.Null(users.GetById(user.Id));
    }

    [Fact]
    public void TheLastActiveAdminCannotBeDeleted()
    {
        var users = new UserService();
        string name = "admin_" + Guid.NewGuid().ToString("N")[..6];
        Assert.True(users.AddUser("مدير", name, "secret", UserRoles.Admin).success);
        var mine   = users.GetAll().Single(u => u.Username == name);
        var others = users.GetAll().Where(u => u.Role == UserRoles.Admin && u.IsActive && u.Id != mine.Id).ToList();

        others.ForEach(u => users.SetActive(u.Id, false));
        var refused = users.DeleteUser(mine.Id);
        others.ForEach(u => users.SetActive(u.Id, true));

        Assert.False(refused.success);
        Assert.Equal("لا يمكن حذف المدير الوحيد", refused.message);
        Assert.NotNull(users.GetById(mine.Id));

        // With a second active admin beside it, the same delete goes through.
        Assert.True(users.AddUser("مدير ثان", name + "b", "secret", UserRoles.Admin).success);
        Assert.True(users.DeleteUser(mine.Id).success);
    }
}
