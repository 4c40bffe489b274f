/*
 * Caches configuration text per ID as files in the directory named by LocalUserContext.TempDir,
 * stored as UTF-8 bytes XORed with a repeating key and then Base64-encoded. GetOrDownloadAsync
 * tries Load first, calls the supplied downloader only on a miss, and writes non-blank results
 * back. An unreadable or undecodable cache file is deleted and treated as a miss, so a bad file
 * just leads to a fresh download.
 */
using System.Text;

namespace GardeTro.Comm.Client;

/// <summary>
/// 配置文件本地缓存工具，按 configId 缓存在临时目录
/// </summary>
public static class ConfigCacheHelper
{
    // 简单的内容加密密钥，防止用户直接编辑
    private const string CacheKey = "GardeTro-ConfigCache-2025";

    /// <summary>
    /// 获取指定 configId 对应的缓存文件路径
    /// </summary>
    public static string GetCacheFilePath(string configId)
    {
        // Every character invalid in a file name becomes '_', so IDs that differ only in such
        // characters share one cache file.
        var safeId = MakeSafeFileName(configId);
        // Creating the directory on each call keeps later writes working after ClearTempDir has
        // removed it.
        Directory.CreateDirectory(LocalUserContext.TempDir);
        return Path.Combine(LocalUserContext.TempDir, safeId + ".cache");
    }

    /// <summary>
    /// 异步将配置内容保存到本地临时目录
    /// </summary>
    /// <param name="configId">配置文件 ID</param>
    /// <param name="content">配置内容 JSON</param>
    public static Task SaveAsync(string configId, string content, CancellationToken ct = default)
    {
        var path = GetCacheFilePath(configId);
        var encoded = Encode(content);
        return File.WriteAllTextAsync(path, encoded, Encoding.UTF8, ct);
    }

    /// <summary>
    /// 尝试加载本地缓存的配置文件，不存在返回 null
    /// </summary>
    /// <param name="configId">配置文件 ID</param>
    public static string? Load(string configId)
    {
        var path = GetCacheFilePath(configId);
        if (!File.Exists(path))
            return null;
        try
        {
            var encoded = File.ReadAllText(path, Encoding.UTF8);
            return Decode(encoded);
        }
        catch
        {
            // Any read or decode failure, such as bad Base64, removes the file so the next call
            // downloads again; a failed delete is ignored.
            try { File.Delete(path); } catch { }
            return null;
        }
    }

    /// <summary>
    /// 从本地缓存加载配置，不存在则通过 downloader 下载，并异步写入缓存
    /// </summary>
    /// <param name="configId">配置文件 ID</param>
    /// <param name="downloader">下载无缓存时的回调，参数为 configId，返回配置 JSON 字符串</param>
    public static async Task<string?> GetOrDownloadAsync(string configId, Func<string, CancellationToken, Task<string?>> downloader, CancellationToken ct = default)
    {
        var cached = Load(configId);
        if (cached != null)
            return cached;

        // A null or blank download is returned to the caller but never cached.
        var downloaded = await downloader(configId, ct);
        if (!string.IsNullOrWhiteSpace(downloaded))
        {
            try
            {
                // The catch also swallows cancellation raised while saving, so the downloaded text
                // is still returned.
                await SaveAsync(configId, downloaded, ct);
            }
            catch
            {
                // 缓存写入失败不影响主流程
            }
        }
        return downloaded;
    }

    /// <summary>
    /// 清理临时缓存目录
    /// </summary>
    public static void ClearTempDir()
    {
        try
        {
            var dir = LocalUserContext.TempDir;
            // Deletion is recursive, removing everything under the directory, not only cache
            // files.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch
        {
            // 静默处理
        }
    }

    private static string Encode(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var key = Encoding.UTF8.GetBytes(CacheKey);
        // The key index wraps with a modulo, so byte i uses key byte i % key.Length for text of
        // any length.
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] ^= key[i % key.Length];
        return Convert.ToBase64String(bytes);
    }

    private static string Decode(string encoded)
    {
        var bytes = Convert.FromBase64String(encoded);
        var key = Encoding.UTF8.GetBytes(CacheKey);
        // XOR with the same key bytes undoes Encode because x ^ k ^ k equals x.
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] ^= key[i % key.Length];
        return Encoding.UTF8.GetString(bytes);
    }

    private static string MakeSafeFileName(string configId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(configId.Length);
        foreach (var c in configId)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }
}
