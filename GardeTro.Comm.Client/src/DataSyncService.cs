/*
 * Uploads locally stored aircraft records, together with their configs and blackbox logs, to the
 * server and pulls server-side scores back into the app through an event. Every upload is one
 * SyncPayload that holds a single aircraft item with its attached config or blackbox items. On
 * success, the rows that path is syncing are marked Synced with a UTC SyncAt and saved. When a
 * scan or single-item upload fails, an "aircraft", "config" or "blackbox" line is appended to a
 * text queue. SyncAllAsync replays that queue first, then scans for Unsynced rows grouped by
 * aircraft; each sync opens its own short-lived DbContext.
 */
using GardeTro.Comm.Client.Data;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.Comm.Client;

public class DataSyncService
{
    /// <summary>
    /// Client used for every server call made by this instance; the static Fire methods each build
    /// a separate instance with a new client.
    /// </summary>
    private readonly ServiceApiClient _api;

    /// <summary>
    /// Version string handed to the API clients built by the Fire methods; it falls back to "1.0.0"
    /// when the assembly carries no version.
    /// </summary>
    private static readonly string ClientVersion = typeof(DataSyncService).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    public DataSyncService(ServiceApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// 为后台同步任务创建一个全新的 DbContext 实例。
    /// 后台线程绝不能共享 UI 线程正在使用的 App.Db 实例。
    /// </summary>
    private static ClientDbContext CreateDbContext()
    {
        // Each call opens a separate SQLite context on the client database file, and callers
        // dispose it with using, so tracked entities live only for one sync operation.
        var optionsBuilder = new DbContextOptionsBuilder<ClientDbContext>();
        optionsBuilder.UseSqlite($"Data Source={LocalUserContext.ClientDbPath}");
        return new ClientDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Replays the retry queue, then sends every aircraft that has an Unsynced aircraft, config or
    /// blackbox row, one request per aircraft. Exceptions are logged and not rethrown, so callers
    /// can await it without handling errors.
    /// </summary>
    public async Task SyncAllAsync()
    {
        FileLogger.Log("DataSync: SyncAllAsync 入口被调用");
        try
        {
            // === Step 1: 启动时先处理遗留队列（上次未完成的同步） ===
            await ProcessRetryQueueAsync();

            // === Step 2: 本次增量检查新的未同步数据 ===
            using var db = CreateDbContext();

            // 查找未同步的数据（按飞机分组，将其配置和黑盒子打包成一个 payload 发送）
            var unsyncedAircraftIds = await db.Aircrafts
                .Where(a => !a.IsDeleted && a.SyncStatus == (int)SyncStatus.Unsynced)
                .Select(a => a.AircraftId)
                .ToListAsync();

            // Picks up aircraft that own Unsynced configs even when the aircraft row itself is
            // already Synced, so the config is still sent under its parent.
            var configAircraftIds = await db.BfConfigs
                .Where(c => c.SyncStatus == (int)SyncStatus.Unsynced)
                .Select(c => c.AircraftId)
                .Distinct()
                .ToListAsync();

            var bbAircraftIds = await db.BlackBoxes
                .Where(b => b.SyncStatus == (int)SyncStatus.Unsynced)
                .Select(b => b.AircraftId)
                .Distinct()
                .ToListAsync();

            // Merges the three id lists; for example, aircraft A unsynced, configs on A and B, and
            // blackboxes on B give {A, B}.
            var allIds = unsyncedAircraftIds
                .Union(configAircraftIds)
                .Union(bbAircraftIds)
                .Distinct()
                .ToList();

            // Nothing is pending, so the method returns before logging counts or loading any
            // aircraft.
            if (allIds.Count == 0)
            {
                FileLogger.Log("DataSync: 无待同步数据，跳过");
                return;
            }

            // 诊断日志：列出每项未同步数据的详细计数
            var diagItems = new List<string>();
            // These counts are numbers of distinct aircraft ids per category, not numbers of
            // config or blackbox rows.
            if (unsyncedAircraftIds.Count > 0)
                diagItems.Add($"飞机:{unsyncedAircraftIds.Count}");
            if (configAircraftIds.Count > 0)
                diagItems.Add($"配置涉及:{configAircraftIds.Count}架");
            if (bbAircraftIds.Count > 0)
                diagItems.Add($"黑盒子涉及:{bbAircraftIds.Count}架");
            FileLogger.Log("DataSync: 检查到待同步项 - " + string.Join(" ", diagItems));

            // 加载这些飞机到内存
            var aircrafts = await db.Aircrafts
                .Where(a => allIds.Contains(a.AircraftId) && !a.IsDeleted)
                .ToListAsync();

            // Per-run tallies used only by the summary log: synced and failed count aircraft,
            // while the two totals count rows.
            int synced = 0;
            int failed = 0;
            int totalConfigs = 0;
            int totalBlackboxes = 0;

            // Only non-deleted aircraft were loaded, so Unsynced configs or blackboxes whose
            // aircraft is deleted or absent are counted in the log above but are not sent here and
            // stay Unsynced.
            foreach (var ac in aircrafts)
            {
                // Each aircraft gets its own payload and request, so a failure for one aircraft
                // does not stop the rest of the loop.
                var acItem = MapAircraftToSyncItem(ac);

                // Re-queried per aircraft with the same Unsynced filter; these tracked entities
                // are the ones flipped to Synced after a successful upload.
                var configs = await db.BfConfigs
                    .Where(c => c.AircraftId == ac.AircraftId && c.SyncStatus == (int)SyncStatus.Unsynced)
                    .ToListAsync();
                foreach (var cfg in configs)
                    acItem.Configs.Add(MapConfigToSyncItem(cfg, ac.AircraftId));

                // Blackboxes are gathered the same way; config and blackbox items both hang under
                // the one aircraft item.
                var blackboxes = await db.BlackBoxes
                    .Where(b => b.AircraftId == ac.AircraftId && b.SyncStatus == (int)SyncStatus.Unsynced)
                    .ToListAsync();
                foreach (var bb in blackboxes)
                    acItem.Blackboxes.Add(MapBlackboxToSyncItem(bb, ac.AircraftId));

                // The collection initializer calls Add on the Aircrafts list that SyncPayload
                // already holds; it does not assign a new list.
                var payload = new SyncPayload { Aircrafts = { acItem } };

                try
                {
                    var result = await _api.SyncBatchAsync(payload);
                    // A null result and a result with Success false both take the failure branch.
                    if (result?.Success == true)
                    {
                        var now = DateTime.UtcNow;
                        // The aircraft row may already be Synced when only its configs or
                        // blackboxes were pending; in that case its status and SyncAt are left as
                        // they were.
                        if (ac.SyncStatus == (int)SyncStatus.Unsynced)
                        {
                            ac.SyncStatus = (int)SyncStatus.Synced;
                            ac.SyncAt = now;
                        }
                        foreach (var cfg in configs)
                        {
                            cfg.SyncStatus = (int)SyncStatus.Synced;
                            cfg.SyncAt = now;
                        }
                        foreach (var bb in blackboxes)
                        {
                            bb.SyncStatus = (int)SyncStatus.Synced;
                            bb.SyncAt = now;
                        }
                        // 必须立即保存 SyncStatus=Synced，否则下次启动重试会重复上传
                        await db.SaveChangesAsync();
                        synced++;
                        totalConfigs += configs.Count;
                        totalBlackboxes += blackboxes.Count;
                        FileLogger.Log($"DataSync: 同步 [{ac.DisplayName}] 成功 - 配置:{configs.Count} 黑盒子:{blackboxes.Count}");
                    }
                    else
                    {
                        // The queue line carries the aircraft id in both fields, so a later retry
                        // resends the aircraft with whatever configs and blackboxes are still
                        // Unsynced at that time.
                        FileLogger.Log($"DataSync: 同步 [{ac.DisplayName}] 失败 - {result?.Message}");
                        // 服务端返回业务错误 → 视为待重试
                        EnqueueFailedItem("aircraft", ac.AircraftId, ac.AircraftId);
                        failed++;
                    }
                }
                catch (Exception acSyncEx)
                {
                    // This catch is also reached when SaveChangesAsync fails after the server
                    // accepted the batch; the rows then stay Unsynced, the aircraft is queued, and
                    // it will be uploaded again.
                    failed++;
                    FileLogger.Log($"DataSync: 同步 [{ac.DisplayName}] 异常 - {acSyncEx.Message}");
                    // 网络异常/超时 → 加入重试队列，下次启动时补偿
                    EnqueueFailedItem("aircraft", ac.AircraftId, ac.AircraftId);
                }

            }

            FileLogger.Log($"DataSync: 同步完成 - 成功:{synced}架 失败:{failed}架 配置:{totalConfigs} 黑盒子:{totalBlackboxes}");
        }
        catch (Exception ex)
        {
            // A failure in the queries or in the retry-queue step ends the whole run here; it is
            // logged and not rethrown.
            FileLogger.LogException(ex, "DataSync");
        }
    }

    /// <summary>
    /// The path is recomputed from LocalUserContext.UserDir on every access, so it follows whatever
    /// that property returns at call time.
    /// </summary>
    private static string RetryQueuePath
    {
        get
        {
            var dir = LocalUserContext.UserDir;
            return System.IO.Path.Combine(dir, "_sync_queue.txt");
        }
    }

    /// <summary>
    /// 把失败项写入重试队列，等待下次启动时补偿。
    /// 格式：每行 [类型]|[id]|[所属飞机ID]
    /// 类型: config / blackbox / aircraft
    /// </summary>
    private static void EnqueueFailedItem(string type, string id, string aircraftId)
    {
        try
        {
            // For example, a failed blackbox b1 on aircraft a1 appends "blackbox|b1|a1";
            // ProcessRetryQueueAsync splits lines on '|' and reads them back in this field order.
            var line = $"{type}|{id}|{aircraftId}";
            System.IO.File.AppendAllText(RetryQueuePath, line + Environment.NewLine);
            FileLogger.Log($"DataSync: 加入重试队列 - {line}");
        }
        catch (Exception ex)
        {
            // A failed append is only logged. A row that is still Unsynced can still be found by
            // the database scan in SyncAllAsync.
            FileLogger.LogException(ex, "DataSync.Enqueue");
        }
    }

    /// <summary>
    /// 处理上次的重试队列 — 重新尝试上传所有失败项。
    /// 成功项从队列移除，失败项保持以待下次重试。
    /// </summary>
    private async Task ProcessRetryQueueAsync()
    {
        // No queue file means nothing was left over, so the method returns without logging.
        if (!System.IO.File.Exists(RetryQueuePath)) return;

        List<string> lines;
        try
        {
            // Blank lines are dropped. If reading fails, the file is left untouched and the replay
            // is skipped for this run.
            lines = (await System.IO.File.ReadAllLinesAsync(RetryQueuePath))
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();
        }
        catch { return; }

        // The file held only blank lines; removing it lets later runs return at the existence
        // check.
        if (lines.Count == 0)
        {
            SafeDeleteQueueFile();
            return;
        }

        FileLogger.Log($"DataSync: 开始处理重试队列，共 {lines.Count} 项...");
        // Lines added to this list are kept. Every other line is gone once the file is rewritten
        // or deleted below.
        var remaining = new List<string>();

        foreach (var line in lines)
        {
            var parts = line.Split('|');
            // Lines with fewer than two fields are logged and dropped rather than kept for later.
            if (parts.Length < 2) { FileLogger.Log($"DataSync: 跳过无效队列行 - {line}"); continue; }
            var type = parts[0];
            var id = parts[1];
            // A two-field line reuses the id as the aircraft id, so "aircraft|a1" gives a1 for
            // both. The config and blackbox retries take the aircraft from the record they load.
            var aircraftId = parts.Length >= 3 ? parts[2] : id;

            // Retries run one at a time in file order. An unknown type yields false, so its line
            // is kept and tried again on every run. Duplicate lines are each retried.
            bool success = type switch
            {
                "config" => await TrySyncConfigAsync(id, aircraftId),
                "blackbox" => await TrySyncBlackboxAsync(id, aircraftId),
                "aircraft" => await TrySyncAircraftAsync(id),
                _ => false
            };

            if (success)
                FileLogger.Log($"DataSync: 重试成功已从队列移除 - {line}");
            else
                remaining.Add(line);
        }

        try
        {
            // Every line either succeeded or was dropped, so the file is deleted instead of being
            // written empty.
            if (remaining.Count == 0)
            {
                SafeDeleteQueueFile();
                FileLogger.Log("DataSync: 重试队列全部完成，已删除队列文件");
            }
            else
            {
                // Rewrites the file with only the kept lines, in their original order.
                await System.IO.File.WriteAllLinesAsync(RetryQueuePath, remaining);
                FileLogger.Log($"DataSync: 重试队列剩余 {remaining.Count} 项待下次重试");
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.RetryQueue");
        }
    }

    /// <summary>
    /// 安全删除队列文件 — 忽略文件不存在或正在被其他进程使用等异常，
    /// 防止 UnauthorizedAccessException 中断同步流程。
    /// </summary>
    private static void SafeDeleteQueueFile()
    {
        try { if (System.IO.File.Exists(RetryQueuePath)) System.IO.File.Delete(RetryQueuePath); }
        catch { /* 文件被占用 / 无权限 → 忽略，避免崩溃同步流程 */ }
    }

    // ===== 重试队列的单项重试方法 =====

    /// <summary>
    /// 重试单个飞机记录的同步，连同其未同步的配置和黑盒子。
    /// </summary>
    private async Task<bool> TrySyncAircraftAsync(string aircraftId)
    {
        // Returns true when the aircraft is gone or when the upload and save both succeed. It
        // returns false on a server refusal or any exception, and the caller keeps the queue line
        // only on false.
        try
        {
            using var db = CreateDbContext();
            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == aircraftId && !a.IsDeleted);
            if (ac == null) return true; // 已被删除 → 视为完成

            var payload = new SyncPayload();
            var acItem = MapAircraftToSyncItem(ac);

            var configs = await db.BfConfigs
                .Where(c => c.AircraftId == aircraftId && c.SyncStatus == (int)SyncStatus.Unsynced)
                .ToListAsync();
            foreach (var cfg in configs)
                acItem.Configs.Add(MapConfigToSyncItem(cfg, aircraftId));

            var blackboxes = await db.BlackBoxes
                .Where(b => b.AircraftId == aircraftId && b.SyncStatus == (int)SyncStatus.Unsynced)
                .ToListAsync();
            foreach (var bb in blackboxes)
                acItem.Blackboxes.Add(MapBlackboxToSyncItem(bb, aircraftId));

            payload.Aircrafts.Add(acItem);
            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                var now = DateTime.UtcNow;
                // Unlike the scan in SyncAllAsync, the aircraft row is marked Synced whatever its
                // earlier status was.
                ac.SyncStatus = (int)SyncStatus.Synced;
                ac.SyncAt = now;
                foreach (var cfg in configs) { cfg.SyncStatus = (int)SyncStatus.Synced; cfg.SyncAt = now; }
                foreach (var bb in blackboxes) { bb.SyncStatus = (int)SyncStatus.Synced; bb.SyncAt = now; }
                await db.SaveChangesAsync();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.RetryAircraft");
            return false;
        }
    }

    /// <summary>
    /// 重试单个配置：飞机元数据 + 配置文件 一起打包到单条记录。
    /// </summary>
    private async Task<bool> TrySyncConfigAsync(string configId, string aircraftId)
    {
        try
        {
            using var db = CreateDbContext();
            var cfg = await db.BfConfigs.FirstOrDefaultAsync(c => c.ConfigId == configId);
            // A missing config, or a missing or deleted aircraft below, returns true so the queue
            // line is dropped rather than retried forever.
            if (cfg == null) return true;

            // 查一下关联飞机，把飞机面板属性一起带过去，让服务端能挂载成功
            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == cfg.AircraftId && !a.IsDeleted);
            if (ac == null) return true;

            var acItem = MapAircraftToSyncItem(ac);
            // File content is always read here; the metadata-only rule that SyncOneConfigAsync
            // applies to configs with a SyncAt is not used on this path.
            var cfgItem = MapConfigToSyncItem(cfg, ac.AircraftId);
            acItem.Configs.Add(cfgItem);

            var payload = new SyncPayload();
            payload.Aircrafts.Add(acItem);

            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                // Aircraft metadata travels with the config, but only the config row is marked
                // Synced; the aircraft's status is not changed.
                cfg.SyncStatus = (int)SyncStatus.Synced;
                cfg.SyncAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.RetryConfig");
            return false;
        }
    }

    /// <summary>
    /// 重试单个黑匣子文件，携带附属飞机信息。
    /// </summary>
    private async Task<bool> TrySyncBlackboxAsync(string blackboxId, string aircraftId)
    {
        try
        {
            using var db = CreateDbContext();
            var bb = await db.BlackBoxes.FirstOrDefaultAsync(b => b.BlackBoxId == blackboxId);
            // Follows the same rules as the config retry: a missing blackbox or aircraft counts as
            // done, the file content is always attached, and only the blackbox row is marked
            // Synced.
            if (bb == null) return true;

            // 查一下关联飞机
            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == bb.AircraftId && !a.IsDeleted);
            if (ac == null) return true;

            var acItem = MapAircraftToSyncItem(ac);
            var bbItem = MapBlackboxToSyncItem(bb, ac.AircraftId);
            acItem.Blackboxes.Add(bbItem);

            var payload = new SyncPayload();
            payload.Aircrafts.Add(acItem);

            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                bb.SyncStatus = (int)SyncStatus.Synced;
                bb.SyncAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.RetryBlackbox");
            return false;
        }
    }

    /// <summary>
    /// 飞机元数据 + 所有挂载的未同步配置文件 + 黑匣子文件 一起打包上传。
    /// </summary>
    public async Task SyncOneAircraftAsync(string aircraftId)
    {
        // Sends one aircraft with all its Unsynced configs and blackboxes. A refusal or exception
        // queues the aircraft for the next SyncAllAsync, and nothing is returned to the caller.
        try
        {
            using var db = CreateDbContext();
            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == aircraftId && !a.IsDeleted);
            // A deleted or missing aircraft is skipped silently: nothing is sent and nothing is
            // queued.
            if (ac == null) return;

            var payload = new SyncPayload();
            var acItem = MapAircraftToSyncItem(ac);

            // 打包所有该飞机的未同步配置
            var configs = await db.BfConfigs
                .Where(c => c.AircraftId == aircraftId && c.SyncStatus == (int)SyncStatus.Unsynced)
                .ToListAsync();
            foreach (var cfg in configs)
                acItem.Configs.Add(MapConfigToSyncItem(cfg, aircraftId));

            // 打包所有该飞机的未同步黑匣子
            var blackboxes = await db.BlackBoxes
                .Where(b => b.AircraftId == aircraftId && b.SyncStatus == (int)SyncStatus.Unsynced)
                .ToListAsync();
            foreach (var bb in blackboxes)
                acItem.Blackboxes.Add(MapBlackboxToSyncItem(bb, aircraftId));

            payload.Aircrafts.Add(acItem);

            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                var now = DateTime.UtcNow;
                ac.SyncStatus = (int)SyncStatus.Synced;
                ac.SyncAt = now;
                foreach (var cfg in configs) { cfg.SyncStatus = (int)SyncStatus.Synced; cfg.SyncAt = now; }
                foreach (var bb in blackboxes) { bb.SyncStatus = (int)SyncStatus.Synced; bb.SyncAt = now; }
                
                await db.SaveChangesAsync();
                FileLogger.Log($"DataSync: 即时同步飞机成功 [{ac.DisplayName}]");
            }
            else
            {
                FileLogger.Log($"DataSync: 即时同步飞机失败 [{ac.DisplayName}] - {result?.Message}");
                EnqueueFailedItem("aircraft", aircraftId, aircraftId);
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.OneAircraft");
            // Exceptions from the lookup, the request or the save all queue the aircraft,
            // including one thrown after the server accepted it.
            EnqueueFailedItem("aircraft", aircraftId, aircraftId);
        }
    }

    /// <summary>
    /// Uploads one config with its parent aircraft's metadata. Unlike SyncAllAsync, it sends the
    /// config whatever its SyncStatus is.
    /// </summary>
    public async Task SyncOneConfigAsync(string configId)
    {
        try
        {
            using var db = CreateDbContext();
            var cfg = await db.BfConfigs.FirstOrDefaultAsync(c => c.ConfigId == configId);
            // A missing config returns without logging or queueing.
            if (cfg == null) return;

            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == cfg.AircraftId && !a.IsDeleted);
            // A missing or deleted aircraft is logged but not queued; the config retry would treat
            // the same state as done anyway.
            if (ac == null)
            {
                FileLogger.Log($"DataSync: 同步配置 [{configId}] 失败，关联飞机 [{cfg.AircraftId}] 不存在或已删除");
                return;
            }

            var acItem = MapAircraftToSyncItem(ac);
            var cfgItem = MapConfigToSyncItem(cfg, ac.AircraftId);

            // 关键：已同步过的条目（SyncAt != null）时，只发送元数据，不重发文件内容。
            // 新导入的（SyncAt == null）才附带文件。
            bool isResync = cfg.SyncAt != null;
            if (isResync)
            {
                cfgItem.FileContentBase64 = null;
            }
            else if (string.IsNullOrEmpty(cfgItem.FileContentBase64))
            {
                // A new config whose file is missing, empty or unreadable (null from
                // ReadAndEncodeFile in all three cases) still uploads as metadata only after this
                // warning.
                FileLogger.Log($"DataSync: 警告 - 配置 [{configId}] 的原始文件未找到，将同步元数据但无文件内容");
            }

            acItem.Configs.Add(cfgItem);

            var payload = new SyncPayload();
            payload.Aircrafts.Add(acItem);

            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                cfg.SyncStatus = (int)SyncStatus.Synced;
                // Setting SyncAt here makes every later call for this config a metadata-only
                // resync.
                cfg.SyncAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                FileLogger.Log($"DataSync: 即时同步配置成功 [{cfg.ConfigId}]{(isResync ? " (仅元数据)" : "")}");
            }
            else
            {
                FileLogger.Log($"DataSync: 即时同步配置失败 [{cfg.ConfigId}] - {result?.Message}");
                EnqueueFailedItem("config", configId, cfg.AircraftId);
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.OneConfig");
            // The exception may come before cfg is loaded, so no aircraft id is passed; the config
            // retry finds the aircraft through the config row instead.
            EnqueueFailedItem("config", configId, "");
        }
    }

    /// <summary>
    /// Mirrors SyncOneConfigAsync for a blackbox log: one payload with the parent aircraft,
    /// metadata only once SyncAt is set, and a "blackbox" queue line on refusal or exception.
    /// </summary>
    public async Task SyncOneBlackboxAsync(string blackboxId)
    {
        try
        {
            using var db = CreateDbContext();
            var bb = await db.BlackBoxes.FirstOrDefaultAsync(b => b.BlackBoxId == blackboxId);
            if (bb == null) return;

            var ac = await db.Aircrafts.FirstOrDefaultAsync(a => a.AircraftId == bb.AircraftId && !a.IsDeleted);
            if (ac == null)
            {
                FileLogger.Log($"DataSync: 同步黑盒子 [{blackboxId}] 失败，关联飞机 [{bb.AircraftId}] 不存在或已删除");
                return;
            }

            var acItem = MapAircraftToSyncItem(ac);
            var bbItem = MapBlackboxToSyncItem(bb, ac.AircraftId);

            // 关键：已同步过的 BB（SyncAt != null）时，只发送元数据，
            // 不重发原始 .bbl 文件内容。
            bool isResync = bb.SyncAt != null;
            if (isResync)
            {
                bbItem.FileContentBase64 = null;
            }
            else if (string.IsNullOrEmpty(bbItem.FileContentBase64))
            {
                FileLogger.Log($"DataSync: 警告 - 黑盒子 [{blackboxId}] 的原始文件未找到，将同步元数据但无文件内容");
            }

            acItem.Blackboxes.Add(bbItem);

            var payload = new SyncPayload();
            payload.Aircrafts.Add(acItem);

            var result = await _api.SyncBatchAsync(payload);
            if (result?.Success == true)
            {
                bb.SyncStatus = (int)SyncStatus.Synced;
                bb.SyncAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                FileLogger.Log($"DataSync: 即时同步黑盒子成功 [{bb.BlackBoxId}]{(isResync ? " (仅元数据)" : "")}");
            }
            else
            {
                FileLogger.Log($"DataSync: 即时同步黑盒子失败 [{bb.BlackBoxId}] - {result?.Message}");
                EnqueueFailedItem("blackbox", blackboxId, bb.AircraftId);
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "DataSync.OneBlackbox");
            EnqueueFailedItem("blackbox", blackboxId, "");
        }
    }

    /// <summary>
    /// Queries aircraft, drone type, frame and config scores in that order and raises
    /// OnServerScoresUpdated once for each category that succeeds. A failed query is logged and the
    /// next query still runs, while an exception stops the rest.
    /// </summary>
    public async Task SyncScoresAsync()
    {
        try
        {
            FileLogger.Log("ScoreSync: 开始同步评分");

            // 飞机评分
            var aircraftResult = await _api.QueryMyAircraftsAsync(null, 1, 50);
            if (aircraftResult?.Success == true && aircraftResult.Data?.Items != null)
            {
                // ToDictionary throws on a repeated AircraftId, which ends the whole score sync in
                // the outer catch.
                var aircraftScores = aircraftResult.Data.Items
                    .ToDictionary(a => a.AircraftId, a => a.AvgScore);
                // Hardware ids can repeat across aircraft, so they are grouped and the first
                // item's score wins. For example, two aircraft on hardware H scored 4.0 and then
                // 3.5 map H to 4.0. Empty hardware ids are left out.
                var aircraftHwScores = aircraftResult.Data.Items
                    .Where(a => !string.IsNullOrEmpty(a.HardwareId))
                    .GroupBy(a => a.HardwareId!)
                    .ToDictionary(g => g.Key, g => g.First().AvgScore);
                FileLogger.Log($"ScoreSync: 飞机评分数量={aircraftScores.Count}, HardwareId 唯一={aircraftHwScores.Count}");
                // Logs at most three sample entries.
                foreach (var kv in aircraftScores.Take(3))
                    FileLogger.Log($"ScoreSync:   aircraft {kv.Key} -> AvgScore={kv.Value}");
                // This update fills only the two aircraft maps and leaves the other maps null, so
                // handlers must read null as "not part of this update".
                OnServerScoresUpdated?.Invoke(new ServerScoresUpdate
                {
                    AircraftScores = aircraftScores,
                    AircraftHardwareScores = aircraftHwScores
                });
            }
            else FileLogger.Log($"ScoreSync: 飞机评分获取失败: Success={aircraftResult?.Success}, Msg={aircraftResult?.Message}");

            // 机型评分
            var droneResult = await _api.QueryDroneTypesAsync();
            if (droneResult?.Success == true && droneResult.Data != null)
            {
                // Drone types without an id are skipped so the dictionary key is never null.
                var droneScores = droneResult.Data
                    .Where(d => !string.IsNullOrEmpty(d.DroneTypeId))
                    .ToDictionary(d => d.DroneTypeId!, d => d.Score);
                FileLogger.Log($"ScoreSync: 机型评分数量={droneScores.Count}");
                OnServerScoresUpdated?.Invoke(new ServerScoresUpdate { DroneTypeScores = droneScores });
            }
            else FileLogger.Log($"ScoreSync: 机型评分获取失败: Success={droneResult?.Success}, Msg={droneResult?.Message}");

            // 机架评分
            var frameResult = await _api.QueryFrameNamesAsync();
            if (frameResult?.Success == true && frameResult.Data != null)
            {
                var frameScores = frameResult.Data
                    .Where(f => !string.IsNullOrEmpty(f.Slug))
                    .ToDictionary(f => f.Slug!, f => f.Score);
                FileLogger.Log($"ScoreSync: 机架评分数量={frameScores.Count}");
                OnServerScoresUpdated?.Invoke(new ServerScoresUpdate { FrameNameScores = frameScores });
            }
            else FileLogger.Log($"ScoreSync: 机架评分获取失败: Success={frameResult?.Success}, Msg={frameResult?.Message}");

            // 配置评分
            var configResult = await _api.QueryMyConfigsAsync(null, null, 1, 50);
            if (configResult?.Success == true && configResult.Data?.Items != null)
            {
                // Configs are also limited to page 1 with 50 items, and scores are widened to
                // double? to match the nullable aircraft maps.
                var configScores = configResult.Data.Items
                    .ToDictionary(c => c.ConfigId, c => (double?)c.Score);
                FileLogger.Log($"ScoreSync: 配置评分数量={configScores.Count}");
                OnServerScoresUpdated?.Invoke(new ServerScoresUpdate { ConfigScores = configScores });
            }
            else FileLogger.Log($"ScoreSync: 配置评分获取失败: Success={configResult?.Success}, Msg={configResult?.Message}");

            FileLogger.Log("ScoreSync: 同步完成");
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "ScoreSync");
        }
    }

    /// <summary>
    /// Each raised instance fills only the maps for the category that was just fetched; maps that
    /// are not set are null, not empty.
    /// </summary>
    public class ServerScoresUpdate
    {
        public Dictionary<string, double?>? AircraftScores { get; set; }
        public Dictionary<string, double>? DroneTypeScores { get; set; }
        public Dictionary<string, double>? FrameNameScores { get; set; }
        public Dictionary<string, double?>? ConfigScores { get; set; }
        public Dictionary<string, double?>? AircraftHardwareScores { get; set; }
    }

    /// <summary>
    /// Raised on whichever thread runs SyncScoresAsync, once per successful category, so up to four
    /// times per run.
    /// </summary>
    public event Action<ServerScoresUpdate>? OnServerScoresUpdated;

    // ===== 独立后台同步方法 —— 供后台线程调用，自带 DbContext 实例 =====

    public static void FireSyncAircraft(string aircraftId)
    {
        // The task is discarded, so the caller sees neither completion nor errors. This catch logs
        // anything that escapes SyncOneAircraftAsync, which already catches its own errors.
        _ = Task.Run(async () =>
        {
            try
            {
                var api = new ServiceApiClient("GardeTro.SimpleDiag", ClientVersion);
                var svc = new DataSyncService(api);
                await svc.SyncOneAircraftAsync(aircraftId);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.FireAircraft");
            }
        });
    }

    /// <summary>
    /// 从数据库实体映射为上传实体（飞机）：复制完整面板属性 + 所有结构码
    /// </summary>
    private static SyncAircraftItem MapAircraftToSyncItem(AircraftRecord ac)
    {
        // A plain field copy with no database or file access; the record's Notes goes into the
        // item's Note.
        return new SyncAircraftItem
        {
            AircraftId = ac.AircraftId,
            HardwareId = ac.HardwareId,
            DisplayName = ac.DisplayName,
            DroneTypeId = ac.DroneTypeId,
            BrandId = ac.BrandId,
            FrameTypeCodeID = ac.FrameTypeCodeID,
            FrameStructureCodeID = ac.FrameStructureCodeID,
            PropSizeCodeID = ac.PropSizeCodeID,
            Weight = ac.Weight,
            Blades = ac.Blades,
            MotorKV = ac.MotorKV,
            StatorSize = ac.StatorSize,
            FlightScenes = ac.FlightScenes,
            FlightControllerId = ac.FlightControllerId,
            BatterySetting = ac.BatterySetting,
            FrameNameSlug = ac.FrameNameSlug,
            BoardName = ac.BoardName,
            FirmwareVersion = ac.FirmwareVersion,
            FirmwareType = ac.FirmwareType,
            Note = ac.Notes
        };
    }

    /// <summary>
    /// 从数据库实体映射为上传实体（BBL 配置）：复制完整字段 + 原始 .txt 文件内容
    /// </summary>
    private static SyncConfigItem MapConfigToSyncItem(BfConfigRecord cfg, string aircraftId)
    {
        // Reads the .txt file from the aircraft's local config folder on every call, so each
        // payload costs one file read per config. A missing file yields null content.
        return new SyncConfigItem
        {
            ConfigId = cfg.ConfigId,
            FileHash = cfg.FileHash,
            FileSizeBytes = cfg.FileSizeBytes,
            BoardName = cfg.BoardName,
            FirmwareVersion = cfg.FirmwareVersion,
            FirmwareType = cfg.FirmwareType,
            CraftName = cfg.CraftName,
            PilotName = cfg.PilotName,
            UserScore = cfg.UserScore,
            ScenesJson = cfg.ScenesJson,
            SubjectiveTagsJson = cfg.SubjectiveTagsJson,
            FeatureTagsJson = cfg.FeatureTagsJson,
            ImportSource = cfg.ImportSource,
            Notes = cfg.Notes,
            UploadedAt = cfg.UploadedAt,
            FileContentBase64 = ReadAndEncodeFile(LocalUserContext.GetLocalConfigsDir(aircraftId), LocalUserContext.ToShortId(cfg.ConfigId), ".txt"),
        };
    }

    /// <summary>
    /// 从数据库实体映射为上传实体（黑盒子）：复制完整字段 + 原始 .bbl 文件内容
    /// </summary>
    private static SyncBlackboxItem MapBlackboxToSyncItem(BlackBoxRecord bb, string aircraftId)
    {
        // Normalises the extension: "bbl" becomes ".bbl", ".bfl" stays as it is, and a null
        // FileFormat defaults to ".bbl".
        var ext = bb.FileFormat?.StartsWith('.') == true ? bb.FileFormat : "." + (bb.FileFormat ?? "bbl");
        return new SyncBlackboxItem
        {
            BlackBoxId = bb.BlackBoxId,
            BfConfigId = bb.BfConfigId,
            FileHash = bb.FileHash,
            FileSizeBytes = bb.FileSizeBytes,
            FileFormat = bb.FileFormat,
            SampleRate = bb.SampleRate,
            HasGPS = bb.HasGPS,
            TotalDataPoints = bb.TotalDataPoints,
            DurationMs = bb.DurationMs,
            MaxSpeed = bb.MaxSpeed,
            AvgSpeed = bb.AvgSpeed,
            MaxG = bb.MaxG,
            AvgG = bb.AvgG,
            SubjectiveTagsJson = bb.SubjectiveTagsJson,
            ObjectiveTagsJson = bb.ObjectiveTagsJson,
            UserScore = bb.UserScore,
            Notes = bb.Notes,
            UploadedAt = bb.UploadedAt,
            FileContentBase64 = ReadAndEncodeFile(LocalUserContext.GetLocalBlackboxesDir(aircraftId), LocalUserContext.ToShortId(bb.BlackBoxId), ext),
        };
    }

    /// <summary>
    /// 读取本地文件并 Base64 编码
    /// </summary>
    private static string? ReadAndEncodeFile(string dir, string shortId, string ext)
    {
        // The path is dir plus shortId plus ext; for example, shortId "k3" with ".txt" gives
        // k3.txt inside dir.
        var fileName = shortId + ext;
        var filePath = Path.Combine(dir, fileName);
        try
        {
            // A missing file, a zero-length file and a read error all return null after a log
            // line, so callers send metadata without content instead of failing.
            if (!File.Exists(filePath))
            {
                FileLogger.Log($"DataSync: 本地文件未找到 - {filePath}");
                return null;
            }
            var bytes = File.ReadAllBytes(filePath);
            if (bytes.Length == 0)
            {
                FileLogger.Log($"DataSync: 本地文件为空 - {filePath}");
                return null;
            }
            // The whole file is held in memory, and Base64 grows it by about a third; for example,
            // 3 MB becomes 4 MB of text.
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"DataSync: 读取本地文件失败 - {filePath}: {ex.Message}");
            return null;
        }
    }

    public static void FireSyncConfig(string configId)
    {
        // Same pattern as FireSyncAircraft: a fresh client and service run one config sync in the
        // background, and errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                var api = new ServiceApiClient("GardeTro.SimpleDiag", ClientVersion);
                var svc = new DataSyncService(api);
                await svc.SyncOneConfigAsync(configId);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.FireConfig");
            }
        });
    }

    public static void FireSyncBlackbox(string blackboxId)
    {
        // Same pattern as FireSyncAircraft, running one blackbox sync in the background with
        // errors only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                var api = new ServiceApiClient("GardeTro.SimpleDiag", ClientVersion);
                var svc = new DataSyncService(api);
                await svc.SyncOneBlackboxAsync(blackboxId);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.FireBlackbox");
            }
        });
    }
}
