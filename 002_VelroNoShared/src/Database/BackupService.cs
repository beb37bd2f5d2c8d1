using System;
using System.IO;

namespace VelroNo.Shared.Database;

/// <summary>Copies of the database in a backup folder beside it.</summary>
public static class BackupService
{
    public static string BackupDir => Path.Combine(VelroNoDbContext.AppDataDir, "backup");

    /// <summary>A copy named after the day; a day that already has one is left alone.</summary>
    public static string? RunDailyBackup()
    {
        string target = Path.Combine(BackupDir, $"velrono_daily_{DateTime.Now:yyyy-MM-dd}.db");
        return File.Exists(target) ? null : CopyTo(target);
    }

    public static string BackupNow()
        => CopyTo(Path.Combine(BackupDir, $"velrono_{DateTime.Now:yyyy-MM-dd_HHmmss}.db"));

    private static string CopyTo(string target)
    {
        Directory.CreateDirectory(BackupDir);
        // The WAL is written back first so the copy holds every saved change.
        VelroNoDbContext.ForceCheckpoint();
        File.Copy(VelroNoDbContext.DbPath, target, overwrite: true);
        return target;
    }
}
