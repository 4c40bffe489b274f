/*
 * Answers read-only questions about the local client database: row counts for aircraft, configs
 * and blackbox records, and lists of them, optionally filtered by a parent id. Each method checks
 * that the file at LocalUserContext.ClientDbPath exists and returns zero or an empty list if not.
 * Otherwise it opens its own SQLite context, runs its query and disposes the context. No context
 * is shared between calls, so the methods need no setup or calling order.
 */
using GardeTro.Comm.Client.Data;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.Comm.Client;

public static class LocalDataQueries
{
    public static async Task<int> GetAircraftCountAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        // Checking first means a missing database is reported as 0 without opening a connection at
        // that path.
        if (!File.Exists(dbPath))
            return 0;

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Counts every row, including aircraft flagged IsDeleted that GetMyAircraftsAsync leaves
        // out.
        return await db.Aircrafts.CountAsync(cancellationToken);
    }

    public static async Task<int> GetConfigCountAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return 0;

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        return await db.BfConfigs.CountAsync(cancellationToken);
    }

    public static async Task<int> GetBlackboxCountAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return 0;

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        return await db.BlackBoxes.CountAsync(cancellationToken);
    }

    public static async Task<(int aircraftCount, int configCount, int blackboxCount)> GetLocalStatsAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
        {
            return (0, 0, 0);
        }

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // The three counts are awaited one after another because a single EF Core context does not
        // allow concurrent queries.
        var aircraftCount = await db.Aircrafts.CountAsync(cancellationToken);
        var configCount = await db.BfConfigs.CountAsync(cancellationToken);
        var blackboxCount = await db.BlackBoxes.CountAsync(cancellationToken);
        return (aircraftCount, configCount, blackboxCount);
    }

    public static async Task<int> GetDistinctAircraftWithConfigCountAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return 0;

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Counts distinct aircraft ids found in configs; for example, configs for A, A and B give
        // 2. Ids come from the config table alone, with no check against the aircraft table.
        var count = await db.BfConfigs
            .Select(c => c.AircraftId)
            .Distinct()
            .CountAsync(cancellationToken);
        return count;
    }

    public static async Task<List<AircraftRecord>> GetMyAircraftsAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return new List<AircraftRecord>();

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Hides rows flagged IsDeleted and sorts the rest by DisplayName, ascending.
        return await db.Aircrafts
            .Where(a => !a.IsDeleted)
            .OrderBy(a => a.DisplayName)
            .ToListAsync(cancellationToken);
    }

    public static async Task<List<BfConfigRecord>> GetLocalConfigsAsync(string aircraftId, CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return new List<BfConfigRecord>();

        // The file check runs first, so a missing database and a null or empty id both yield an
        // empty list.
        if (string.IsNullOrEmpty(aircraftId))
            return new List<BfConfigRecord>();

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Matches AircraftId exactly and lists the largest config files first.
        return await db.BfConfigs
            .Where(c => c.AircraftId == aircraftId)
            .OrderByDescending(c => c.FileSizeBytes)
            .ToListAsync(cancellationToken);
    }

    public static async Task<List<BfConfigRecord>> GetAllLocalConfigsAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return new List<BfConfigRecord>();

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Loads every config row with no filter or ordering, so the cost grows with the table.
        return await db.BfConfigs.ToListAsync(cancellationToken);
    }

    public static async Task<List<BlackBoxRecord>> GetAllLocalBlackboxesAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return new List<BlackBoxRecord>();

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        return await db.BlackBoxes.ToListAsync(cancellationToken);
    }

    public static async Task<List<BlackBoxRecord>> GetLocalBlackboxesAsync(string configId, CancellationToken cancellationToken = default)
    {
        var dbPath = LocalUserContext.ClientDbPath;
        if (!File.Exists(dbPath))
            return new List<BlackBoxRecord>();

        if (string.IsNullOrEmpty(configId))
            return new List<BlackBoxRecord>();

        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite($"Data Source={dbPath}")
            .Options;
        using var db = new ClientDbContext(options);
        // Matches BfConfigId exactly and lists the biggest files first. An empty id has already
        // returned before the database is opened.
        return await db.BlackBoxes
            .Where(b => b.BfConfigId == configId)
            .OrderByDescending(b => b.FileSizeBytes)
            .ToListAsync(cancellationToken);
    }
}
