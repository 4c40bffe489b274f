/*
 * Talks to the plugin market over HTTP. GetAsync unwraps the {success, message, data} envelope for
 * every call and throws InvalidOperationException when it is missing or unsuccessful; the list and
 * category queries build on it. DownloadAndInstallAsync first confirms the plugin appears in this
 * host's list, then hands a download URL to PluginManager, which performs the install.
 */
namespace GardeTro.Plugins.Market;

using System.Net.Http.Json;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;
using Microsoft.Extensions.Logging;

/// <summary>插件市场分类（Key 为空表示全部分类）。</summary>
public sealed class CategoryInfo
{
    public string Key { get; set; } = "";

    public string DisplayName { get; set; } = "";
}

/// <summary>插件市场中的一个插件。</summary>
public sealed class MarketPluginInfo
{
    public string PluginId { get; set; } = "";

    public string Name { get; set; } = "";

    public string Version { get; set; } = "";

    public string Author { get; set; } = "";

    public string? Description { get; set; }

    public long DownloadCount { get; set; }

    /// <summary>分类 Key 列表。</summary>
    public List<string> Categories { get; set; } = new();

    public bool IsOfficial { get; set; }
}

/// <summary>
/// 插件市场客户端：列出分类和插件，并下载安装插件包。The market answers with the server
/// envelope {success, message, data}; connection failures surface as HttpRequestException.
/// </summary>
public sealed class PluginMarketService
{
    /// <summary>
    /// Used when no HttpClient is given; its 30-second timeout applies to every instance sharing
    /// it.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ILogger<PluginMarketService> _logger;
    private readonly HttpClient _http;
    private readonly string _hostAppId;
    private readonly PluginManager _pluginManager;

    /// <summary>
    /// A null <paramref name="httpClient"/> uses a shared client, and a null
    /// <paramref name="marketUrl"/> the address from <see cref="ServiceConfigs.Load"/>.
    /// </summary>
    public PluginMarketService(ILogger<PluginMarketService> logger, HttpClient? httpClient, string hostAppId,
        string? marketUrl, PluginManager pluginManager)
    {
        _logger = logger;
        _http = httpClient ?? SharedHttp;
        _hostAppId = hostAppId;
        _pluginManager = pluginManager;
        // When no address is given and ServiceConfigs.Load has not run, MarketUrl is null and
        // request paths start with a bare "/", e.g. "/categories".
        MarketUrl = marketUrl ?? ServiceConfigs.MarketUrl;
    }

    /// <summary>插件市场地址。</summary>
    public string? MarketUrl { get; }

    /// <summary>
    /// A successful envelope with null data becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CategoryInfo>> GetCategoriesAsync() =>
        await GetAsync<List<CategoryInfo>>("categories") ?? new List<CategoryInfo>();

    /// <summary>列出支持本宿主的插件；categoryKey 为 null 时不按分类筛选，officialOnly 为 null 时不按官方筛选。</summary>
    public async Task<IReadOnlyList<MarketPluginInfo>?> GetMarketListAsync(string? categoryKey, bool? officialOnly)
    {
        var query = "plugins?app=" + Uri.EscapeDataString(_hostAppId);
        // An empty categoryKey is still sent as "&category="; only null skips the filter. For
        // example, "tools" and true give "plugins?app=<host>&category=tools&official=true".
        if (categoryKey != null) query += "&category=" + Uri.EscapeDataString(categoryKey);
        if (officialOnly != null) query += "&official=" + (officialOnly.Value ? "true" : "false");
        return await GetAsync<List<MarketPluginInfo>>(query);
    }

    /// <summary>下载插件包并交给 PluginManager 安装；市场中没有该插件时返回 false。</summary>
    public async Task<bool> DownloadAndInstallAsync(string pluginId, string version)
    {
        var plugins = await GetMarketListAsync(null, null);
        // The ID match is ordinal and case-sensitive, and the version is not checked against the
        // listing; envelope failures throw instead of returning false.
        if (plugins == null || !plugins.Any(p => p.PluginId == pluginId))
        {
            _logger.LogWarning("Plugin {PluginId} is not in the market", pluginId);
            return false;
        }

        // For example, id "a b" and version "1.0" give
        // {MarketUrl}/plugins/a%20b/download?version=1.0.
        var url = $"{MarketUrl}/plugins/{Uri.EscapeDataString(pluginId)}/download?version={Uri.EscapeDataString(version)}";
        return await _pluginManager.InstallFromUrlAsync(url);
    }

    private async Task<T?> GetAsync<T>(string path)
    {
        // Without explicit options GetFromJsonAsync uses web defaults, so camelCase keys match; a
        // non-success status throws HttpRequestException.
        var result = await _http.GetFromJsonAsync<ApiResult<T>>($"{MarketUrl}/{path}");
        if (result is not { Success: true })
            throw new InvalidOperationException(result?.Message ?? "插件市场返回空响应");
        return result.Data;
    }
}
