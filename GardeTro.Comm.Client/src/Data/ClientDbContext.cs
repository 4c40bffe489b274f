/*
 * Opens the client's local SQLite store through EF Core, creating the schema on construction and
 * then adding columns that older database files may lack. Each ALTER sits in an empty catch, so a
 * column that already exists, or any other failure, is skipped silently and construction
 * continues. Both SaveChanges paths first mark modified entities that have a SyncStatus property
 * as unsynced. OnModelCreating deletes configs and logs along with their aircraft, and clears a
 * log's config link when that config is deleted.
 */
using GardeTro.Comm.Client.Data;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.Comm.Client.Data
{
    /// <summary>
    /// EF Core + SQLite（Client 本地库）
    /// </summary>
    public class ClientDbContext : DbContext
    {
        public ClientDbContext(DbContextOptions<ClientDbContext> options) : base(options)
        {
            // EnsureCreated builds tables from the current model only when no schema exists and
            // never alters existing tables, so MigrateSchema runs after it on every construction
            // to bring older files up to date.
            Database.EnsureCreated();
            MigrateSchema();
        }

        /// <summary>手动补充数据库表结构字段（SQLite 不支持 IF NOT EXISTS，所以用 try/catch）</summary>
        private void MigrateSchema()
        {
            // cfg_aircrafts 新增字段
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN Score INTEGER"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN BatterySetting TEXT"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN Notes TEXT"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN Blades INTEGER"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN MotorKV INTEGER"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN StatorSize INTEGER"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN FlightControllerId TEXT"); } catch { }

            // bf_configs 新增字段
            try { Database.ExecuteSqlRaw("ALTER TABLE bf_configs ADD COLUMN ActivePidProfile INTEGER"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE bf_configs ADD COLUMN ActiveRateProfile INTEGER"); } catch { }

            // 执行 FlightScenes 类型迁移
            MigrateFlightScenesColumn();
        }

        /// <summary>迁移 cfg_aircrafts.FlightScenes 类型：旧的 INT单值 → 新的 TEXT JSON 数组</summary>
        private void MigrateFlightScenesColumn()
        {
            try
            {
                var needMigrate = false;
                var isOldTypeInt = false;
                var needFlightControllerIdAdd = false;
                var conn = Database.GetDbConnection();
                var wasOpen = conn.State == System.Data.ConnectionState.Open;
                if (!wasOpen) conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA table_info(cfg_aircrafts)";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var colName = reader.GetString(1);
                    var colType = reader.GetString(2);
                    if (colName == "FlightScenes")
                    {
                        // A TEXT column is already in the new shape and ends the method after the
                        // FlightControllerId step; "INTEGER" matches the INT test and selects the
                        // copy-and-rename path.
                        if (colType.Contains("TEXT", StringComparison.OrdinalIgnoreCase))
                            needMigrate = true;
                        else if (colType.Contains("INT", StringComparison.OrdinalIgnoreCase))
                            isOldTypeInt = true;
                    }
                    if (colName == "FlightControllerId")
                        needFlightControllerIdAdd = true;
                }
                // The reader is disposed before further commands run on the same connection, and
                // the connection is closed only if this method opened it.
                reader.Dispose();
                if (wasOpen == false) conn.Close();
                // needFlightControllerIdAdd is true when the column is already listed, so this
                // ALTER runs only when it is absent.
                if (!needFlightControllerIdAdd)
                {
                    try { Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN FlightControllerId TEXT"); } catch { }
                }
                if (needMigrate) return;
                if (isOldTypeInt)
                {
                    // Wraps an old single integer as a one-element array, e.g. 7 becomes "[7]",
                    // while NULL stays NULL. The temp column, drop and rename share one
                    // transaction; a failure is caught by the outer catch before Commit.
                    using var tx = Database.BeginTransaction();
                    Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts ADD COLUMN FlightScenes_Tmp TEXT");
                    Database.ExecuteSqlRaw("UPDATE cfg_aircrafts SET FlightScenes_Tmp = '[' || CAST(FlightScenes AS TEXT) || ']' WHERE FlightScenes IS NOT NULL");
                    Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts DROP COLUMN FlightScenes");
                    Database.ExecuteSqlRaw("ALTER TABLE cfg_aircrafts RENAME COLUMN FlightScenes_Tmp TO FlightScenes");
                    tx.Commit();
                }
            }
            catch { }
        }

        public DbSet<AircraftRecord> Aircrafts { get; set; } = null!;
        public DbSet<BfConfigRecord> BfConfigs { get; set; } = null!;
        public DbSet<BlackBoxRecord> BlackBoxes { get; set; } = null!;

        /// <summary>
        /// Both save overloads run the same reset before delegating, so the sync rule holds
        /// whichever one callers use.
        /// </summary>
        public override int SaveChanges()
        {
            AutoResetSyncStatusOnDirty();
            return base.SaveChanges();
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            AutoResetSyncStatusOnDirty();
            return base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>数据变更时自动重置同步状态为 未同步(0)</summary>
        private void AutoResetSyncStatusOnDirty()
        {
            // Only Modified entries are visited, so Added entries keep the SyncStatus they were
            // given; a SyncStatus assigned during the change is kept, otherwise it is forced to 0.
            foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Modified))
            {
                var syncProp = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "SyncStatus");
                if (syncProp != null && !syncProp.IsModified)
                    syncProp.CurrentValue = 0;
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // AircraftRecord
            modelBuilder.Entity<AircraftRecord>(entity =>
            {
                entity.HasKey(a => a.AircraftId);
                entity.HasIndex(a => a.DroneTypeId);
                // Uniqueness spans all rows, including those with IsDeleted set, so a soft-deleted
                // aircraft still holds its HardwareId.
                entity.HasIndex(a => a.HardwareId).IsUnique();
                entity.HasIndex(a => a.FrameNameSlug);
                entity.HasIndex(a => a.IsDeleted);
                entity.Property(a => a.CreatedAt).HasColumnType("TEXT").HasDefaultValueSql("datetime('now')");
                entity.Property(a => a.UpdatedAt).HasColumnType("TEXT").HasDefaultValueSql("datetime('now')");
            });

            // BfConfigRecord
            modelBuilder.Entity<BfConfigRecord>(entity =>
            {
                entity.HasKey(c => c.ConfigId);
                entity.HasIndex(c => c.AircraftId);
                entity.HasIndex(c => c.FileHash);
                entity.Property(c => c.CreatedAt).HasColumnType("TEXT").HasDefaultValueSql("datetime('now')");
                entity.HasOne<AircraftRecord>().WithMany()
                    .HasForeignKey(c => c.AircraftId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // BlackBoxRecord
            modelBuilder.Entity<BlackBoxRecord>(entity =>
            {
                entity.HasKey(b => b.BlackBoxId);
                entity.HasIndex(b => b.AircraftId);
                entity.HasIndex(b => b.BfConfigId);
                entity.HasIndex(b => b.FileHash);
                entity.HasIndex(b => b.FileFormat);
                entity.HasOne<AircraftRecord>().WithMany()
                    .HasForeignKey(b => b.AircraftId)
                    .OnDelete(DeleteBehavior.Cascade);
                // Deleting a config keeps its black-box logs and clears their BfConfigId, which is
                // why that column is nullable.
                entity.HasOne<BfConfigRecord>().WithMany()
                    .HasForeignKey(b => b.BfConfigId)
                    .OnDelete(DeleteBehavior.SetNull);
            });
        }
    }
}
