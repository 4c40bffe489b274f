using System;
using System.Collections.Generic;
using System.Linq;
using GardeTro.Plugins.Framework;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;

namespace GardeTro.SimpleDiag.Helpers;

/// <summary>
/// 插件导航注册表：保存插件注册的菜单项，主窗口按区域读取后重建菜单、侧边栏和状态栏
/// （RefreshPluginMenu / RefreshPluginNav / RefreshPluginStatusBar）。
/// </summary>
public sealed class SimpleNavRegistrar : INavigationRegistrar
{
    private readonly List<NavItemInfo> _items = new();
    private readonly object _lock = new();

    /// <summary>
    /// The window and its view model read the lists back themselves when they rebuild, so the
    /// registrar keeps no reference to either.
    /// </summary>
    public SimpleNavRegistrar(MainWindowViewModel viewModel, MainWindow mainWindow)
    {
    }

    public event Action<string, string>? MenuItemClicked;

    /// <summary>
    /// A second registration under the same Id replaces the first, so a restarted plugin does not
    /// show its entries twice.
    /// </summary>
    public void Register(NavItemInfo item)
    {
        lock (_lock)
        {
            _items.RemoveAll(i => i.Id == item.Id);
            _items.Add(item);
        }
    }

    public void RegisterRange(IEnumerable<NavItemInfo> items)
    {
        foreach (var item in items)
            Register(item);
    }

    public void Unregister(string itemId)
    {
        lock (_lock)
        {
            _items.RemoveAll(i => i.Id == itemId);
        }
    }

    /// <summary>
    /// Register receives no plugin key, so an item belongs to the plugin whose key, followed by
    /// ".", begins its Id.
    /// </summary>
    public IReadOnlyList<NavItemInfo> GetByPlugin(string pluginId)
    {
        lock (_lock)
        {
            return _items.Where(i => i.Id.StartsWith(pluginId + ".")).ToList();
        }
    }

    public IReadOnlyList<NavItemInfo> GetByArea(NavArea area)
    {
        lock (_lock)
        {
            return _items.Where(i => i.Area == area).OrderBy(i => i.Order).ToList();
        }
    }

    /// <summary>菜单项（CommandId）被点击时通知订阅者</summary>
    public void OnMenuItemClicked(string pluginKey, string itemId)
    {
        MenuItemClicked?.Invoke(pluginKey, itemId);
    }
}
