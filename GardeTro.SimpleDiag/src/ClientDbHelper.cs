/*
 * Builds a SQLite ClientDbContext at the current user's database path, creating the data folder
 * first, and returns null on any failure.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;

namespace GardeTro.SimpleDiag;

/// <summary>客户端 SQLite 数据库助手</summary>
public static class ClientDbHelper
{
    public static ClientDbContext? CreateDb()
    {
        try
        {
            Directory.CreateDirectory(LocalUserContext.CurrentDataDir);
            var options = new DbContextOptionsBuilder<ClientDbContext>()
                .UseSqlite($"Data Source={LocalUserContext.ClientDbPath}")
                .Options;
            return new ClientDbContext(options);
        }
        catch
        {
            // Callers must check for null, because no exception reaches them.
            return null;
        }
    }
}
