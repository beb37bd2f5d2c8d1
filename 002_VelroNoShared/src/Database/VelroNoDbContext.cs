using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Database;

/// <summary>
/// The one SQLite database of the program, in %APPDATA%\VelroNo beside admin.pin and drivers\.
/// </summary>
public class VelroNoDbContext : DbContext
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelroNo");

    public static string DbPath => Path.Combine(AppDataDir, "velrono.db");

    public DbSet<Patient>     Patients     => Set<Patient>();
    public DbSet<Visit>       Visits       => Set<Visit>();
    public DbSet<Result>      Results      => Set<Result>();
    public DbSet<TestConfig>  TestsConfig  => Set<TestConfig>();
    public DbSet<TestRange>   TestRanges   => Set<TestRange>();
    public DbSet<UrineResult> UrineResults => Set<UrineResult>();
    public DbSet<StoolResult> StoolResults => Set<StoolResult>();
    public DbSet<Invoice>     Invoices     => Set<Invoice>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();
    public DbSet<AppSetting>  AppSettings  => Set<AppSetting>();
    public DbSet<AppUser>     AppUsers     => Set<AppUser>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        Directory.CreateDirectory(AppDataDir);
        options.UseSqlite($"Data Source={DbPath}");
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<AppUser>().HasIndex(u => u.Username).IsUnique();
        // One satellite row per visit; deleting a visit or a patient takes what hangs on it.
        b.Entity<Visit>().HasOne(v => v.UrineResult).WithOne(u => u.Visit)
            .HasForeignKey<UrineResult>(u => u.VisitId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Visit>().HasOne(v => v.StoolResult).WithOne(s => s.Visit)
            .HasForeignKey<StoolResult>(s => s.VisitId).OnDelete(DeleteBehavior.Cascade);
    }

    /// <summary>Writes the WAL back into the database file.</summary>
    public static void ForceCheckpoint()
    {
        if (!File.Exists(DbPath)) return;
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
    }
}
