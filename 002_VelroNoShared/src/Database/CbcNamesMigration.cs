using System.Data;
using VelroNo.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace VelroNo.Shared.Database;

/// <summary>
/// Consolidates the CBC test definitions under the standard lab naming
/// (RBC / HGB / HCT / PLT / RDW-CV / NEUT% … / NEUT# …) and moves the
/// «CBC - Differential» tests into the «CBC» sub-group.
///
/// Paired definitions such as «RBC Male» and «RBC Female» collapse into a
/// single definition. The results and reference ranges of the removed
/// duplicate are moved onto the surviving one.
///
/// Runs once; a marker in app_settings prevents it from running again.
/// </summary>
public static class CbcNamesMigration
{
    private const string DoneKey = "migration_cbc_names_v1";

    /// <summary>
    /// Old definition name → new standard name. Paired definitions
    /// (…Male / …Female) collapse into a single survivor.
    /// </summary>
    private static readonly (string OldName, string NewName)[] Renames =
    {
        ("RBC Male",             "RBC"),
        ("RBC Female",           "RBC"),
        ("Hemoglobin Male",      "HGB"),
        ("Hemoglobin Female",    "HGB"),
        ("Hematocrit Male",      "HCT"),
        ("Hematocrit Female",    "HCT"),
        ("Platelets",            "PLT"),
        ("RDW",                  "RDW-CV"),
        ("Neutrophils",          "NEUT%"),
        ("Lymphocytes",          "LYM%"),
        ("Monocytes",            "MON%"),
        ("Eosinophils",          "EOS%"),
        ("Basophils",            "BAS%"),
        ("MID",                  "MID%"),
        ("Neutrophils Abs",      "NEUT#"),
        ("Lymphocytes Abs",      "LYM#"),
        ("Monocytes Abs",        "MON#"),
        ("Eosinophils Abs",      "EOS#"),
        ("Basophils Abs",        "BAS#"),
        ("MID Abs",              "MID#"),
    };

    public static void Run()
    {
        try
        {
            using var db = new VelroNoDbContext();
            if (AlreadyDone(db)) return;
            // Backup failure aborts before any change and before the marker, so the next start
            // tries again.
            if (!BackupBeforeMigration()) return;

            var all = db.TestsConfig.ToList();
            int renamed = 0, merged = 0;

            foreach (var (oldName, newName) in Renames)
            {
                // Matching ignores case, so «rbc male» and «RBC Male» are the same source; only
                // the first match is handled per entry.
                var source = all.FirstOrDefault(t =>
                    t.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
                if (source is null) continue;

                // Excluding the source's own Id stops a definition already named like its target
                // from being merged into itself.
                var target = all.FirstOrDefault(t =>
                    t.Id != source.Id &&
                    t.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));

                // The first of a Male/Female pair becomes the survivor by rename; the second then
                // finds it and merges into it.
                if (target is null)
                {
                    // No survivor yet → rename the definition in place.
                    source.Name = newName;
                    renamed++;
                }
                else
                {
                    // Survivor exists (usually a Male/Female pair) → move the
                    // results and the reference ranges onto it, then drop the
                    // emptied duplicate. Distinct Male/Female ranges survive
                    // because only exact-duplicate (gender, age, condition)
                    // rows are skipped.
                    MoveResults(db, source.Id, target.Id);
                    MoveRanges(db, source.Id, target.Id);
                    db.TestsConfig.Remove(source);
                    // Dropping it from the in-memory list keeps later entries from matching a
                    // definition that is already deleted.
                    all.Remove(source);
                    merged++;
                }

                // Saving after each pair keeps the tracked list and the raw SQL edits in step, so
                // the next pair's lookup sees the rename or removal just made.
                db.SaveChanges(); // flush between steps
            }

            // CBC + CBC - Differential → one CBC panel.
            MergeSubGroup(db);

            // The marker is written only after every step succeeds; an exception earlier leaves it
            // unset, so the migration reruns on the next start.
            MarkDone(db, renamed, merged);
        }
        catch
        {
            // Migration is best-effort.
        }
    }

    /// <summary>Moves the Hematology tests of the «CBC - Differential»
    /// sub-group into the «CBC» sub-group.</summary>
    private static void MergeSubGroup(VelroNoDbContext db)
    {
        try
        {
            db.Database.ExecuteSqlRaw(
                "UPDATE tests_config SET sub_group = 'CBC' WHERE category = 'Hematology'   AND sub_group = 'CBC - Differential';");
        }
        catch { }
    }

    /// <summary>Copies the .db file (plus -wal and -shm when present) into
    /// backup\before_migration\ so the one-time migration can be undone.
    /// Returns false ONLY when backup was required but the copy failed.</summary>
    private static bool BackupBeforeMigration()
    {
        try
        {
            string path = DbPath();
            // With no file to copy there is nothing to back up, and the migration proceeds.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;

            string dir = Path.Combine(
                Path.GetDirectoryName(path)!, "backup", "before_migration");
            Directory.CreateDirectory(dir);

            // A seconds-resolution stamp keeps copies from different runs apart; with overwrite
            // off, a same-second clash throws and the backup reports failure.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string dbCopy = Path.Combine(dir, $"velrono_before_cbc_migration_{stamp}.db");
            File.Copy(path, dbCopy, overwrite: false);
            // The -wal and -shm side files are copied with the main file so the copy includes
            // changes still held in them.
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                string side = path + suffix;
                if (File.Exists(side))
                    File.Copy(side, dbCopy + suffix, overwrite: false);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string DbPath()
    {
        try
        {
            using var db = new VelroNoDbContext();
            foreach (string part in db.Database.GetDbConnection().ConnectionString.Split(';'))
            {
                // Splitting on the first '=' only keeps any '=' inside the value.
                var kv = part.Split('=', 2);
                if (kv.Length == 2 &&
                    kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    return kv[1].Trim();
            }
        }
        catch { }
        // An empty result means no path could be read, which the backup treats as nothing to copy.
        return string.Empty;
    }

    /// <summary>Re-points results of <paramref name="fromId"/> onto
    /// <paramref name="toId"/>, dropping colliding (visit, target) pairs.</summary>
    private static void MoveResults(VelroNoDbContext db, int fromId, int toId)
    {
        // Results for a visit that already has a target result are deleted first, so each visit
        // keeps at most one result per test after the re-point.
        db.Database.ExecuteSqlRaw(@"
                DELETE FROM results
                WHERE test_id = {0}
                  AND visit_id IN (SELECT visit_id FROM results WHERE test_id = {1});",
            fromId, toId);
        db.Database.ExecuteSqlRaw(
            "UPDATE results SET test_id = {0} WHERE test_id = {1};", toId, fromId);
    }

    /// <summary>Re-points reference ranges onto <paramref name="toId"/>,
    /// skipping exact duplicates (same gender, age band and condition).</summary>
    private static void MoveRanges(VelroNoDbContext db, int fromId, int toId)
    {
        // Ranges that match a target row on gender, age_from, age_to and condition are deleted;
        // rows differing in any of these are re-pointed and kept.
        db.Database.ExecuteSqlRaw(@"
                DELETE FROM test_ranges
                WHERE test_id = {0}
                  AND EXISTS (
                        SELECT 1 FROM test_ranges r2
                        WHERE r2.test_id = {1}
                          AND r2.gender    = test_ranges.gender
                          AND r2.age_from  = test_ranges.age_from
                          AND r2.age_to    = test_ranges.age_to
                          AND r2.condition = test_ranges.condition);",
            fromId, toId);
        db.Database.ExecuteSqlRaw(
            "UPDATE test_ranges SET test_id = {0} WHERE test_id = {1};", toId, fromId);
    }

    private static bool AlreadyDone(VelroNoDbContext db)
    {
        try
        {
            var conn = db.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open) conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM app_settings WHERE key = @k LIMIT 1;";
            var p = cmd.CreateParameter();
            p.ParameterName = "@k"; p.Value = DoneKey;
            cmd.Parameters.Add(p);
            // Any row for the key counts as done, whatever its value.
            return cmd.ExecuteScalar() is not null;
        }
        catch { return false; }
    }

    private static void MarkDone(VelroNoDbContext db, int renamed, int merged)
    {
        try
        {
            // Datestamped breadcrumb of what this one-time change did.
            string value = $"{DateTime.Now:yyyy-MM-dd HH:mm} | renamed={renamed} merged={merged}";
            db.Database.ExecuteSqlRaw(
                "INSERT OR REPLACE INTO app_settings (key, value) VALUES ({0}, {1});",
                DoneKey, value);
        }
        catch { }
    }
}
