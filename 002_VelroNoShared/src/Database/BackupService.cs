using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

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

    /// <summary>The copies there are, newest first.</summary>
    public static List<FileInfo> GetBackups()
        => Directory.Exists(BackupDir)
            ? new DirectoryInfo(BackupDir).GetFiles("*.db").OrderByDescending(f => f.LastWriteTime).ToList()
            : new();

    /// <summary>
    /// Replaces the database by a copy: the WAL is written back and the pooled connections closed
    /// first, so nothing of the replaced database is left to be written over the copy.
    /// </summary>
    public static void Restore(string backupPath)
    {
        VelroNoDbContext.ForceCheckpoint();
        SqliteConnection.ClearAllPools();
        File.Copy(backupPath, VelroNoDbContext.DbPath, overwrite: true);
    }

    private static string CopyTo(string target)
    {
        Directory.CreateDirectory(BackupDir);
        // The WAL is written back first so the copy holds every saved change.
        VelroNoDbContext.ForceCheckpoint();
        File.Copy(VelroNoDbContext.DbPath, target, overwrite: true);
        // The copy keeps the database's own write time; the time of the backup orders the list.
        File.SetLastWriteTime(target, DateTime.Now);
        return target;
    }
}
