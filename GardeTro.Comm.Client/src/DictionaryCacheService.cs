/*
 * Keeps lists fetched from the server as JSON files in the user's cache directory, one file per
 * key, and serves them back while they are fresh. GetOrFetchAsync reads the file first and calls
 * the supplied fetch only on a miss. It writes successful results to disk. If the fetch fails or
 * throws, it falls back to the file whatever its age. Freshness is measured from the file's last
 * write time, so Write and every successful fetch restart the clock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace GardeTro.Comm.Client;

public static class DictionaryCacheService
{
    private const int DefaultCacheMinutes = 180; // 3小时

    public static async Task<ApiResult<List<T>>?> GetOrFetchAsync<T>(string cacheKey, Func<Task<ApiResult<List<T>>>> fetchFunc, int? cacheMinutes = null)
        where T : class
    {
        var cachePath = GetCachePath(cacheKey);
        var expiresMinutes = cacheMinutes ?? DefaultCacheMinutes;

        // A hit wraps the list in a new result with only Success and Data set, so other fields of
        // the original response are not returned from cache.
        if (TryReadCache<List<T>>(cachePath, expiresMinutes, out var cached))
        {
            return new ApiResult<List<T>> { Success = true, Data = cached };
        }

        try
        {
            var result = await fetchFunc();
            if (result?.Success == true && result.Data != null)
            {
                WriteCache(cachePath, result.Data);
                return result;
            }
        }
        catch { }

        // 缓存过期但仍有数据时，回退返回旧缓存
        if (TryReadCache<List<T>>(cachePath, int.MaxValue, out var staleCache))
        {
            // The stale read uses int.MaxValue minutes, so age never rejects the file. Only a
            // missing, unparsable or data-less file leads on to the null return.
            return new ApiResult<List<T>> { Success = true, Data = staleCache };
        }

        return null;
    }

    public static List<T>? GetCached<T>(string cacheKey, int? cacheMinutes = null) where T : class
    {
        var cachePath = GetCachePath(cacheKey);
        var expiresMinutes = cacheMinutes ?? DefaultCacheMinutes;

        return TryReadCache<List<T>>(cachePath, expiresMinutes, out var data) ? data : null;
    }

    public static void Write<T>(string cacheKey, List<T> data) where T : class
    {
        var cachePath = GetCachePath(cacheKey);
        WriteCache(cachePath, data);
    }

    public static void Invalidate(string cacheKey)
    {
        var cachePath = GetCachePath(cacheKey);
        if (File.Exists(cachePath))
            File.Delete(cachePath);
    }

    /// <summary>
    /// Deletes every *.json file in the directory, not only files written here. A file that cannot
    /// be deleted is skipped.
    /// </summary>
    public static void InvalidateAll()
    {
        var cacheDir = LocalUserContext.CacheDir;
        if (!Directory.Exists(cacheDir))
            return;

        foreach (var file in Directory.GetFiles(cacheDir, "*.json"))
        {
            try { File.Delete(file); } catch { }
        }
    }

    private static string GetCachePath(string cacheKey)
    {
        var cacheDir = LocalUserContext.CacheDir;
        // Creates the directory on every call, including from Invalidate, so callers never need to
        // set it up first.
        Directory.CreateDirectory(cacheDir);
        return Path.Combine(cacheDir, $"{cacheKey}.json");
    }

    private static bool TryReadCache<T>(string cachePath, int expiresMinutes, [NotNullWhen(true)] out T? data) where T : class
    {
        data = null;

        if (!File.Exists(cachePath))
            return false;

        try
        {
            var fileInfo = new FileInfo(cachePath);
            // With the default 180 minutes, a file last written 181 minutes ago is rejected and
            // one written 179 minutes ago is read.
            if (DateTime.UtcNow - fileInfo.LastWriteTimeUtc > TimeSpan.FromMinutes(expiresMinutes))
                return false;

            var json = File.ReadAllText(cachePath);
            var wrapper = JsonSerializer.Deserialize<CacheWrapper<T>>(json, _jsonOptions);
            if (wrapper?.Data == null)
                return false;

            data = wrapper.Data;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteCache<T>(string cachePath, T data) where T : class
    {
        try
        {
            var wrapper = new CacheWrapper<T> { Data = data, CachedAt = DateTime.UtcNow };
            var json = JsonSerializer.Serialize(wrapper, _jsonOptions);
            File.WriteAllText(cachePath, json);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private class CacheWrapper<T>
    {
        public T Data { get; set; }
        public DateTime CachedAt { get; set; }
    }
}
