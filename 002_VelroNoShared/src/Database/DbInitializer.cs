using Microsoft.EntityFrameworkCore;

namespace VelroNo.Shared.Database;

/// <summary>Prepares the database at start-up: tables, WAL, default tests and ranges, one-time fixes.</summary>
public static class DbInitializer
{
    public static void Initialize()
    {
        using (var db = new VelroNoDbContext())
        {
            db.Database.EnsureCreated();
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }
        SeedService.SeedIfEmpty();
        SeedService.AddMissingTests();
        RangeSeedService.SeedDefaults();
        CbcNamesMigration.Run();
    }
}
