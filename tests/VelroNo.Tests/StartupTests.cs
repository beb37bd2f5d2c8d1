using Microsoft.EntityFrameworkCore;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Security;
using Xunit;

namespace VelroNo.Tests;

public class StartupTests
{
    public StartupTests() => TestEnv.Init();

    [Fact]
    public void StartPreparesDatabaseAdminAndDailyBackup()
    {
        // What App.OnStartup runs off the UI thread.
        DbInitializer.Initialize();
        new UserService().EnsureDefaultAdmin();
        BackupService.RunDailyBackup();

        var db = new DatabaseService();
        Assert.Contains(db.GetAllTests(), t => t.Name == "WBC");
        Assert.NotEmpty(db.GetAllRanges());
        Assert.True(File.Exists(VelroNoDbContext.DbPath));
        using (var ctx = new VelroNoDbContext())
            Assert.Equal("wal", ctx.Database.SqlQueryRaw<string>("PRAGMA journal_mode").AsEnumerable().Single());
        Assert.True(new UserService().Login("admin", "1234"));
        Assert.True(UserService.IsAdmin);
        Assert.Single(Directory.GetFiles(BackupService.BackupDir, "velrono_daily_*.db"));
        // The daily copy is made at most once a day.
        Assert.Null(BackupService.RunDailyBackup());
    }

    [Fact]
    public void SeedingTwiceAddsNothing()
    {
        var db = new DatabaseService();
        int tests = db.GetAllTests().Count, ranges = db.GetAllRanges().Count;
        SeedService.SeedIfEmpty();
        Assert.Equal(0, SeedService.AddMissingTests());
        Assert.Equal(0, RangeSeedService.SeedDefaults());
        Assert.Equal(tests, db.GetAllTests().Count);
        Assert.Equal(ranges, db.GetAllRanges().Count);
    }

    [Fact]
    public void CbcMigrationMergesOldNameIntoStandardOne()
    {
        var db = new DatabaseService();
        var old = db.AddTest(new TestConfig { Name = "Platelets", Category = "Hematology", SubGroup = "CBC - Differential", TestType = TestTypes.Numeric, RMin = 150, RMax = 450 });
        var patient = db.GetOrCreatePatient("مريض الترحيل", 30, "ذكر");
        var visit = db.AddVisit(patient.Id, VisitTypes.Blood);
        db.AddResults([new Result { VisitId = visit.Id, TestId = old.Id, ResultValue = "200" }]);
        using (var ctx = new VelroNoDbContext())
            ctx.Database.ExecuteSqlRaw("DELETE FROM app_settings WHERE key = {0};", "migration_cbc_names_v1");

        CbcNamesMigration.Run();

        var plt = db.GetAllTests().Single(t => t.Name == "PLT");
        Assert.DoesNotContain(db.GetAllTests(), t => t.Name == "Platelets");
        Assert.Equal(plt.Id, db.GetResultsByVisit(visit.Id).Single().TestId);
        Assert.NotEqual("", db.GetSetting("migration_cbc_names_v1"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(BackupService.BackupDir, "before_migration")));
    }

    [Fact]
    public void AdminPinGuardsProtectedPages()
    {
        Assert.True(PinGuard.IsProtected("Settings"));
        Assert.False(PinGuard.IsProtected("Blood"));
        Assert.True(PinGuard.Verify("1234"));
        PinGuard.ChangePin("9876");
        try
        {
            Assert.False(PinGuard.Verify("1234"));
            Assert.True(PinGuard.Verify("9876"));
        }
        finally { PinGuard.ChangePin("1234"); }
    }

    [Fact]
    public void BackupNowCopiesTheDatabase()
    {
        new DatabaseService().SetSetting("backup_probe", "kept");
        string copy = BackupService.BackupNow();
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={copy};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key = 'backup_probe'";
        Assert.Equal("kept", cmd.ExecuteScalar());
    }
}
