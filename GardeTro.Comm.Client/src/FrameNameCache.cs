/*
 * Holds frame-name records in memory, keyed by slug, so lookups need no network call. RefreshAsync
 * reloads the whole set through the API client, one refresh at a time under a semaphore. It stamps
 * the time only when the call succeeds. NeedsRefresh turns true five minutes after the last
 * successful load, and Invalidate makes it true at once.
 */
using System.Collections.Concurrent;

namespace GardeTro.Comm.Client;

public static class FrameNameCache
{
    private static readonly ConcurrentDictionary<string, FrameNameItem> _bySlug = new();

    private static DateTime _lastRefresh = DateTime.MinValue;
    private static readonly TimeSpan _ttl = TimeSpan.FromMinutes(5);
    private static volatile bool _loading;
    private static readonly SemaphoreSlim _initLock = new(1, 1);

    public static bool ContainsSlug(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return false;
        return _bySlug.ContainsKey(slug);
    }

    public static double GetScoreBySlug(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return 0;
        return _bySlug.TryGetValue(slug, out var item) ? item.Score : 0;
    }

    public static async Task RefreshAsync(ServiceApiClient api)
    {
        await _initLock.WaitAsync();
        try
        {
            _loading = true;
            var result = await api.GetFrameNamesCachedAsync();
            if (result?.Success == true && result.Data != null)
            {
                _bySlug.Clear();
                foreach (var f in result.Data)
                {
                    // Empty slugs are skipped. When a slug repeats, TryAdd keeps the first record.
                    if (!string.IsNullOrEmpty(f.Slug))
                        _bySlug.TryAdd(f.Slug, f);
                }

                _lastRefresh = DateTime.UtcNow;
            }
        }
        finally
        {
            _loading = false;
            _initLock.Release();
        }
    }

    public static bool NeedsRefresh => DateTime.UtcNow - _lastRefresh > _ttl;

    public static void Invalidate()
    {
        _lastRefresh = DateTime.MinValue;
        try { DictionaryCacheService.Invalidate("frame-names"); } catch { }
    }
}
