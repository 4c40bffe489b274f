/*
 * Resolves where this client keeps its files under the local application data folder, and persists
 * two encrypted records: a client GUID in a "{guid}.client" file and a login session in
 * ".session". Both are cached in static fields after the first read, so later reads skip the disk.
 * CurrentDataDir depends on CurrentUser: a logged-in user gets data/{first 8 id chars}, otherwise
 * it falls back to data/ or data/anymouse depending on which data already exists. When
 * SaveLoginSession sees a new user id, it moves root-level client_data.db and aircrafts into that
 * user's folder before it writes the session file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace GardeTro.Comm.Client;

/// <summary>
/// 本地用户上下文 - 本地单用户模式
/// 客户端数据路径: CurrentDataDir/aircrafts/{shortId}/...
/// </summary>
public static class LocalUserContext
{
    /// <summary>
    /// Computed once when the type initializes, from UserDir at that moment, so it keeps the entry
    /// assembly name of that first use.
    /// </summary>
    private static readonly string SessionFilePath =
        Path.Combine(UserDir, ".session");

    /// <summary>
    /// The same factor is passed to TextCrypto for both the .client file and the .session file, and
    /// every read uses the factor its file was written with.
    /// </summary>
    public const string ClientDynamicFactor = "GardeTro-Local-Client";

    /// <summary>
    /// Null until the first ClientId read; after that the getter returns this value without
    /// touching the disk.
    /// </summary>
    private static Guid? _cachedClientId;

    /// <summary>
    /// Null means either not loaded yet or cleared; CurrentUser reloads from the session file
    /// whenever it is null.
    /// </summary>
    private static UserSession _cachedSession;

    /// <summary>
    /// 是否开发客户端 — 用户目录下存在 dev.mivitia 文件时返回 true
    /// </summary>
    public static bool IsDevClient => File.Exists(Path.Combine(UserDir, "dev.mivitia"));

    /// <summary>
    /// 获取本地客户端GUID（用于标识固件客户端）
    /// 优先使用现有的 .client 文件，没有则生成新的
    /// </summary>
    public static Guid ClientId
    {
        get
        {
            if (_cachedClientId.HasValue)
                return _cachedClientId.Value;

            // 尝试从已有的 .client 文件中恢复 GUID
            var guid = TryRecoverExistingClientId() ?? TextCrypto.GenerateClientId();

            // The GUID itself, in D format, is the file name, for example
            // "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.client"; the encrypted GUID is also the file
            // content.
            var clientIdPath = Path.Combine(UserDir, $"{guid:D}.client");
            if (!File.Exists(clientIdPath))
            {
                // If this write fails, the GUID is still cached and used for the rest of this
                // process, but no file holds it, so the next start recovers nothing and generates
                // a new one.
                try
                {
                    Directory.CreateDirectory(UserDir);
                    var encrypted = TextCrypto.Encrypt(guid.ToString("D"), ClientDynamicFactor);
                    File.WriteAllText(clientIdPath, encrypted);
                }
                catch
                {
                    // 首次初始化写入失败时，继续返回新生成的本地标识，后续启动会再次尝试持久化。
                }
            }

            _cachedClientId = guid;
            return guid;
        }
    }

    /// <summary>
    /// 尝试从已有的 .client 文件中解密恢复 GUID
    /// </summary>
    private static Guid? TryRecoverExistingClientId()
    {
        try
        {
            if (!Directory.Exists(UserDir)) return null;
            // The first *.client file that decrypts and parses as a GUID wins; unreadable or
            // corrupt files are skipped. GetFiles order is not guaranteed, so with several valid
            // files the chosen one can vary.
            foreach (var file in Directory.GetFiles(UserDir, "*.client"))
            {
                try
                {
                    var encrypted = File.ReadAllText(file);
                    var plain = TextCrypto.Decrypt(encrypted, ClientDynamicFactor);
                    if (!string.IsNullOrEmpty(plain) && Guid.TryParse(plain, out var id))
                        return id;
                }
                catch { continue; }
            }
        }
        catch { }
        // Null here sends ClientId down the path that generates a new GUID.
        return null;
    }

    /// <summary>
    /// 获取本地客户端GUID的加密密文
    /// </summary>
    public static string ClientIdEncrypt
    {
        get
        {
            // Evaluating ClientId first may create the file; ReadAllText throws if it still does
            // not exist, for example when that write failed.
            return File.ReadAllText(Path.Combine(UserDir, $"{ClientId:D}.client"));
        }
    }

    /// <summary>
    /// 用户根目录 - 本地应用数据目录下的 GardeTro\{入口程序集名} 文件夹
    /// </summary>
    public static string UserDir
    {
        get
        {
            // Recomputed on each access, so executables with different entry assembly names get
            // separate folders.
            var assemblyName = Assembly.GetEntryAssembly().GetName().Name;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardeTro", assemblyName);
        }
    }

    /// <summary>
    /// 将 GUID 去除连字符后截取前 16 位，用作文件夹名
    /// </summary>
    public static string ToShortId(string guid)
    {
        // Example: "1a2b3c4d-5e6f-7a8b-9c0d-..." becomes "1a2b3c4d5e6f7a8b". Fewer than 16
        // characters left after removing hyphens makes Substring throw.
        return guid.Replace("-", "").Substring(0, 16);
    }

    /// <summary>
    /// 获取飞机配置存储目录
    /// </summary>
    public static string GetLocalConfigsDir(string aircraftId)
        => Path.Combine(CurrentDataDir, "aircrafts", ToShortId(aircraftId), "bf_configs");

    /// <summary>
    /// Same per-aircraft layout as the configs folder; both follow CurrentDataDir, so they change
    /// with the logged-in user.
    /// </summary>
    public static string GetLocalBlackboxesDir(string aircraftId)
        => Path.Combine(CurrentDataDir, "aircrafts", ToShortId(aircraftId), "bf_blackboxs");

    /// <summary>
    /// 日志目录
    /// </summary>
    public static string Log => Path.Combine(UserDir, "_log");

    /// <summary>
    /// 写调试日志文件 — 仅在 Debug 构建中保留。
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void WriteDebugLog(string fileName, Exception ex)
    {
        // Calls are removed at compile time unless DEBUG is defined where they are made. Each call
        // overwrites any earlier log with the same file name.
        try
        {
            Directory.CreateDirectory(Log);
            File.WriteAllText(
                Path.Combine(Log, fileName),
                $"{DateTime.UtcNow:O}\n{ex}");
        }
        catch { /* 日志写入失败不应影响主流程 */ }
    }

    /// <summary>
    /// 用户数据根目录 - 用户根目录下的 data 文件夹
    /// </summary>
    public static string DataDir => Path.Combine(UserDir, "data");

    /// <summary>
    /// 当前用户数据目录
    /// - 登录用户: data/{用户ID前8位}/
    /// - 未登录:
    ///   * 根目录已有数据 → data/
    ///   * 存在其他用户目录数据 → data/anymouse/
    ///   * 全新安装(无任何数据) → data/
    /// </summary>
    public static string CurrentDataDir
    {
        get
        {
            // The first access loads the session file through CurrentUser; an empty UserId counts
            // as not logged in.
            var userId = CurrentUser?.UserId;
            if (!string.IsNullOrEmpty(userId))
                return Path.Combine(DataDir, GetUserDirName(userId));

            // 未登录场景 — 区分「全新安装」和「曾用模式」(匿名/离线/子用户)
            var rootDbExists = File.Exists(Path.Combine(DataDir, "client_data.db"));
            var rootAircraftsExists = Directory.Exists(Path.Combine(DataDir, "aircrafts"));
            // Root data is checked before user folders, so legacy root data wins even when
            // per-user folders also exist.
            if (rootDbExists || rootAircraftsExists)
            {
                // 根目录已有数据（历史全局数据）
                return DataDir;
            }

            // 根目录无数据 → 检查是否有其他曾用用户目录
            if (HasOtherUserDirectories())
            {
                // 存在曾用用户数据（匿名等） → 返回 anymouse 目录
                return Path.Combine(DataDir, "anymouse");
            }

            // 全新安装 → data 根目录
            return DataDir;
        }
    }

    /// <summary>
    /// Example: "a1b2-c3d4-e5f6" becomes "a1b2c3d4"; an id with fewer than 8 characters after
    /// removing hyphens is used whole.
    /// </summary>
    private static string GetUserDirName(string userId)
    {
        // 去掉字符串里的 "-" 截取前8位
        var clean = userId.Replace("-", "");
        return clean.Length >= 8 ? clean.Substring(0, 8) : clean;
    }

    /// <summary>
    /// 判断 DataDir 下是否有非 anymouse 且含 client_data.db 的子目录
    /// </summary>
    private static bool HasOtherUserDirectories(string? excludeDirName = null)
    {
        // Any IO error, such as an access denial while listing, is reported as no other user
        // folder.
        try
        {
            if (!Directory.Exists(DataDir))
                return false;

            var children = Directory.GetDirectories(DataDir);
            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                if (string.Equals(name, "anymouse", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (excludeDirName != null && string.Equals(name, excludeDirName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // 子目录内应有 client_data.db
                if (File.Exists(Path.Combine(child, "client_data.db")))
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 登录成功后调用: 将根目录 data/ 下的遗留数据迁移到用户专属目录 data/<uid>/
    /// 迁移时只处理已有的 client_data.db 和 aircrafts, 无遗留数据时不做处理.
    /// </summary>
    public static void MigrateLegacyDataToUserDir(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;

        var rootDbPath = Path.Combine(DataDir, "client_data.db");
        var rootAircraftsPath = Path.Combine(DataDir, "aircrafts");

        // Nothing to migrate when neither the root database nor the root aircrafts folder exists.
        if (!File.Exists(rootDbPath) && !Directory.Exists(rootAircraftsPath)) return;

        // 截断 userId 为8位作为目录名
        var shortId = GetUserDirName(userId);

        var userDataDir = Path.Combine(DataDir, shortId);
        Directory.CreateDirectory(userDataDir);

        // 释放之前的数据库文件句柄 — 确保 SQLite 连接已关闭
        try
        {
            // Clears pooled SQLite connections and runs finalizers so that no open handle on the
            // root database blocks the copy and delete below.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch { }

        // 迁移旧的单一数据库文件 → data/<uid>/client_data.db
        if (File.Exists(rootDbPath))
        {
            var targetDb = Path.Combine(userDataDir, "client_data.db");
            // The user's existing database is replaced by the root one. This Delete is outside any
            // try, so a locked file throws out of this method and out of SaveLoginSession.
            if (File.Exists(targetDb))
            {
                // 目标已有数据，先删除以强制迁移
                File.Delete(targetDb);
            }
            // Copy-then-delete rather than move, so a failure leaves the root database in place.
            TryCopyThenDelete(rootDbPath, targetDb);
        }

        // 迁移 aircrafts 目录 → data/<uid>/aircrafts
        if (Directory.Exists(rootAircraftsPath))
        {
            var targetAircrafts = Path.Combine(userDataDir, "aircrafts");
            // The recursive Delete is also unguarded and discards the user's own aircrafts folder
            // before the move.
            if (Directory.Exists(targetAircrafts))
            {
                // 目标已有数据，先删除以强制迁移
                Directory.Delete(targetAircrafts, true);
            }
            TryMoveDirectory(rootAircraftsPath, targetAircrafts);
        }
    }

    /// <summary>
    /// 尝试复制文件到指定位置，成功后尝试删除源文件
    /// </summary>
    private static void TryCopyThenDelete(string source, string target)
    {
        try
        {
            // The source is deleted only after a full copy succeeds, and a failed delete leaves
            // both copies.
            File.Copy(source, target, overwrite: true);
            // 复制成功后尝试删除源文件
            try { File.Delete(source); } catch { }
        }
        catch
        {
            // 复制失败时改为写入 .pending 文件
            try
            {
                // When the copy fails, for example "data/a1b2c3d4/client_data.db" falls back to
                // "data/a1b2c3d4/client_data.db.pending".
                var pendingPath = target + ".pending";
                File.Copy(source, pendingPath, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>
    /// 尝试移动目录到指定位置
    /// </summary>
    private static void TryMoveDirectory(string source, string target)
    {
        try
        {
            // Directory.Move fails across volumes or when the target exists; the catch falls back
            // to copying.
            Directory.Move(source, target);
        }
        catch
        {
            // 跨盘符等情况使用递归复制
            try
            {
                // The source is deleted only if the whole recursive copy succeeds; a failure
                // midway leaves the source plus a partial target.
                CopyDirectory(source, target);
                try { Directory.Delete(source, true); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// 递归复制目录
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        // Files are copied first, then each subfolder recursively, overwriting existing files at
        // the target.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            var destFile = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }
        foreach (var dir in Directory.GetDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// 本地数据库路径
    /// </summary>
    public static string ClientDbPath => Path.Combine(CurrentDataDir, "client_data.db");

    /// <summary>
    /// 临时目录
    /// </summary>
    public static string TempDir => Path.Combine(UserDir, "_temp");

    /// <summary>
    /// 缓存目录
    /// </summary>
    public static string CacheDir => Path.Combine(UserDir, "_cache");

    /// <summary>
    /// 确保所有目录存在
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(UserDir);
        Directory.CreateDirectory(DataDir);
        // Evaluated after DataDir exists, so on a fresh install it resolves to DataDir itself.
        Directory.CreateDirectory(CurrentDataDir);
        Directory.CreateDirectory(TempDir);
        Directory.CreateDirectory(CacheDir);
    }

    /// <summary>
    /// 清理临时目录
    /// </summary>
    public static void ClearTempDir()
    {
        try
        {
            var tempDir = TempDir;
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
        }
        catch { }
    }

    // ===== 登录会话持久化 =====
    public static UserSession CurrentUser
    {
        get
        {
            // A null load result is not cached, so with no session file every access reads the
            // disk again.
            if (_cachedSession != null) return _cachedSession;
            _cachedSession = LoadSession();
            return _cachedSession;
        }
    }

    /// <summary>
    /// 登录成功后保存会话
    /// </summary>
    public static void SaveLoginSession(UserSession session, bool rememberMe = true)
    {
        // Compared against the cached field, not CurrentUser, so if no session was loaded yet the
        // previous id is null and migration runs.
        var previousUserId = _cachedSession?.UserId;
        _cachedSession = session;
        // Migration runs only when the user id changes, ignoring case; logging in again as the
        // same user skips it.
        if (!string.Equals(previousUserId, session.UserId, StringComparison.OrdinalIgnoreCase))
        {
            MigrateLegacyDataToUserDir(session.UserId);
        }

        try
        {
            // With rememberMe false the file is deleted, but the session stays cached for this
            // process.
            if (rememberMe)
            {
                Directory.CreateDirectory(UserDir);
                var json = JsonSerializer.Serialize(session);
                var encrypted = TextCrypto.Encrypt(json, ClientDynamicFactor);
                File.WriteAllText(SessionFilePath, encrypted);
            }
            else
            {
                if (File.Exists(SessionFilePath)) File.Delete(SessionFilePath);
            }
        }
        catch { }
    }

    /// <summary>
    /// 清除登录会话
    /// </summary>
    public static void ClearLoginSession()
    {
        // Clearing the cache makes the next CurrentUser read check the disk, where the file has
        // just been deleted.
        _cachedSession = null;
        try
        {
            if (File.Exists(SessionFilePath)) File.Delete(SessionFilePath);
        }
        catch { }
    }

    /// <summary>
    /// 从文件加载登录会话
    /// </summary>
    private static UserSession? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionFilePath)) return null;
            var encrypted = File.ReadAllText(SessionFilePath);
            var json = TextCrypto.Decrypt(encrypted, ClientDynamicFactor);
            // Any failure to read, decrypt or deserialize gives null, so the user is treated as
            // logged out.
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize<UserSession>(json);
        }
        catch { }
        return null;
    }
}

/// <summary>
/// 用户登录会话 — 持久化存储 UserId
/// </summary>
public class UserSession
{
    /// <summary>
    /// Defaults to empty, which CurrentDataDir treats the same as no session.
    /// </summary>
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// Property bag with no behavior; Port and ErrorMessage default to empty strings, not null.
/// </summary>
public class ConnectionResult
{
    public bool Success { get; set; }
    public string Port { get; set; } = "";
    public int BaudRate { get; set; }
    public MspVersion Version { get; set; }
    public string ErrorMessage { get; set; } = "";
}
