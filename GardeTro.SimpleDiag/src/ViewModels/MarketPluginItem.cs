/*
 * A single row of the plugin market list. Only the fields marked ObservableProperty raise change
 * notifications when set: the install state and the action button's text, style class and enabled
 * flag. The other properties are plain values, so they are filled in before binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.ViewModels;

/// <summary>
/// 市场插件列表项 MVVM，支持 CommunityToolkit 响应式绑定。
/// </summary>
public partial class MarketPluginItem : ObservableObject
{
    public string PluginId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public string? Description { get; set; }
    public long DownloadCount { get; set; }
    public List<string> Categories { get; set; } = new();
    public bool IsOfficial { get; set; }

    /// <summary>
    /// The toolkit generates a public InstallState property from this field; the button fields
    /// below get generated properties the same way.
    /// </summary>
    [ObservableProperty]
    private MarketPluginInstallState _installState;

    /// <summary>已安装的版本号，用于判断是否有更新</summary>
    public string? InstalledVersion { get; set; }

    [ObservableProperty]
    private string _actionButtonText = "⬇ 安装";

    [ObservableProperty]
    private string _actionButtonClass = "primary-btn";

    [ObservableProperty]
    private bool _actionButtonEnabled = true;

    /// <summary>将 Categories 列表拼成显示文本</summary>
    public string CategoryTagsText => Categories.Count > 0 ? string.Join(" · ", Categories) : "未分类";
}
