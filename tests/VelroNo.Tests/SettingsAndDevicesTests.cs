using UglyToad.PdfPig;
using VelroNo.Shared.Database;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using Xunit;

namespace VelroNo.Tests;

/// <summary>The paths the settings, backup and lab devices pages take through the shared library.</summary>
public class SettingsAndDevicesTests
{
    private readonly DatabaseService _db = new();

    public SettingsAndDevicesTests() => TestEnv.Init();

    private string BloodReportText()
    {
        var test = _db.GetAllTests().First();
        var path = new PdfService().PrintBloodReport(1, "Patient", DateTime.Now, 30, "ذكر",
            new List<Result> { new() { TestId = test.Id, TestConfig = test, ResultValue = "1" } });
        using var pdf = PdfDocument.Open(path);
        return string.Concat(pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void LabSettingsAreReadBackByTheReport()
    {
        _db.SetSetting(SettingKeys.LabName, "VelroTestLab");
        _db.SetSetting(SettingKeys.HeaderMode, "program");
        Assert.Contains("VelroTestLab", BloodReportText());

        // On preprinted paper the program prints no header of its own.
        _db.SetSetting(SettingKeys.HeaderMode, "preprinted");
        Assert.DoesNotContain("VelroTestLab", BloodReportText());
        _db.SetSetting(SettingKeys.HeaderMode, "program");
    }

    [Fact]
    public void TestAndRangeAreAddedEditedAndDeletedEachBumpingTheTestsVersion()
    {
        int version = int.Parse(_db.GetTestsVersion());
        var test = _db.AddTest(new TestConfig { Name = "Zeta Probe", Category = "Chemistry", SubGroup = "Probe", RMin = 1, RMax = 5 });
        test.RMax = 6;
        _db.UpdateTest(test);
        Assert.Contains("Probe", _db.GetSubGroups("Chemistry"));

        var range = _db.AddRange(new TestRange { TestId = test.Id, Gender = "أنثى", AgeFrom = 18, AgeTo = 60, RMin = 2, RMax = 4 });
        range.RMax = 4.5;
        _db.UpdateRange(range);
        // The range wins for a woman in its age band; others keep the test's own range.
        Assert.Equal(4.5, _db.GetEffectiveRange(test, "أنثى", 30).Max);
        Assert.Equal(6, _db.GetEffectiveRange(test, "ذكر", 30).Max);

        _db.DeleteRange(range.Id);
        Assert.Empty(_db.GetRangesForTest(test.Id));
        _db.DeleteTest(test.Id);
        Assert.DoesNotContain(_db.GetAllTests(), t => t.Id == test.Id);
        Assert.Equal(version + 6, int.Parse(_db.GetTestsVersion()));
    }

    [Fact]
    public void RestoringABackupBringsBackItsData()
    {
        BackupService.RunDailyBackup();
        _db.SetSetting("restore_probe", "before");
        var backup = BackupService.BackupNow();
        Assert.Equal(backup, BackupService.GetBackups()[0].FullName);

        _db.SetSetting("restore_probe", "after");
        BackupService.Restore(backup);
        Assert.Equal("before", _db.GetSetting("restore_probe"));
    }

    [Fact]
    public void DriverIsSavedMappedFromAnUnknownCodeAndDeleted()
    {
        new DeviceDriver { Device = "Probe Analyzer", Mode = ConnectionModes.Serial, ComPort = "COM3", BaudRate = 19200 }.Save();
        var driver = DeviceDriver.LoadAll().Single(d => d.Device == "Probe Analyzer");
        Assert.True(driver.IsSerialConfigured);
        Assert.Equal(19200, driver.BaudRate);

        // As the devices page maps an unknown code: onto the driver's mapping, then out of the log.
        UnknownCodeLog.Record(driver.Device, "HGB#", "13.5", "g/dL");
        var code = UnknownCodeLog.GetAll().Single(c => c.Device == driver.Device);
        driver.Mapping[code.Code] = "Hemoglobin";
        driver.Save();
        UnknownCodeLog.Remove(code.Device, code.Code);

        var reloaded = DeviceDriver.LoadAll().Single(d => d.Device == "Probe Analyzer");
        Assert.Equal("Hemoglobin", reloaded.MapTestNameOrNull("HGB#"));
        Assert.DoesNotContain(UnknownCodeLog.GetAll(), c => c.Device == driver.Device);

        reloaded.Delete();
        Assert.DoesNotContain(DeviceDriver.LoadAll(), d => d.Device == "Probe Analyzer");
    }
}
