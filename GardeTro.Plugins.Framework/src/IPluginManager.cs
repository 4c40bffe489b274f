namespace GardeTro.Plugins.Framework;

/// <summary>插件管理器契约。</summary>
public interface IPluginManager
{
    // ── 事件 ──
    /// <summary>安装验证失败时触发。</summary>
    event Action<string, string>? InstallValidationFailed;

    // ── 查询 ──
    /// <summary>获取当前所有插件状态。</summary>
    IReadOnlyList<LoadedPluginInfo> AllPlugins { get; }

    /// <summary>获取所有已激活插件列表。</summary>
    IReadOnlyList<LoadedPluginInfo> ActivePlugins { get; }

    // ── 扫描与加载 ──
    /// <summary>
    /// 扫描插件目录。
    /// </summary>
    Task ScanAsync(string pluginBaseDir, CancellationToken cancellationToken = default);

    // ── 状态管理 ──
    /// <summary>启用插件。</summary>
    Task<bool> EnableAsync(string pluginKey, CancellationToken cancellationToken = default);

    /// <summary>禁用插件。</summary>
    Task<bool> DisableAsync(string pluginKey, CancellationToken cancellationToken = default);

    // ── 安装/卸载 ──
    /// <summary>从本地包文件安装或升级插件。</summary>
    Task<bool> InstallAsync(string sourcePath, CancellationToken cancellationToken = default);

    /// <summary>从 URL 下载并安装插件。</summary>
    Task<bool> InstallFromUrlAsync(string downloadUrl, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>从本地已下载的文件安装插件。</summary>
    Task<bool> InstallFromFileAsync(string localFilePath, CancellationToken cancellationToken = default);

    /// <summary>卸载插件。</summary>
    Task<bool> UninstallAsync(string pluginKey, CancellationToken cancellationToken = default);

    // ── 配置写入 ──
    /// <summary>设置主导航中插件菜单项的可见性。</summary>
    Task SetNavVisibleAsync(string pluginKey, string navItemId, bool visible, CancellationToken ct = default);

    /// <summary>设置导航项置顶。</summary>
    Task SetNavPinnedAsync(string pluginKey, string navItemId, bool pinned, CancellationToken ct = default);

    /// <summary>重置插件导航项到默认值。</summary>
    Task ResetNavEntriesAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>读取插件设置。</summary>
    string? GetSetting(string pluginKey, string settingKey);

    /// <summary>写入插件设置。</summary>
    Task SetSettingAsync(string pluginKey, string settingKey, string value, CancellationToken ct = default);

    // ── 恢复 ──
    /// <summary>
    /// 禁用并强制清理插件。
    /// </summary>
    Task<bool> KillPluginAsync(string pluginKey, CancellationToken cancellationToken = default);

    // ── 释放 ──
    /// <summary>关闭管理器，停止所有已运行插件。</summary>
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
