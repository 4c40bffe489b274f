namespace GardeTro.Plugins.Framework;

/// <summary>插件向主程序注册/注销导航菜单项的服务。</summary>
public interface INavigationRegistrar
{
    /// <summary>注册一个菜单项。插件启动时调用。</summary>
    void Register(NavItemInfo item);

    /// <summary>批量注册。</summary>
    void RegisterRange(IEnumerable<NavItemInfo> items);

    /// <summary>注销一个菜单项。插件停止/卸载时调用。</summary>
    void Unregister(string itemId);

    /// <summary>获取某插件注册的所有菜单项。</summary>
    IReadOnlyList<NavItemInfo> GetByPlugin(string pluginId);

    /// <summary>获取某个区域的所有菜单项。</summary>
    IReadOnlyList<NavItemInfo> GetByArea(NavArea area);

    /// <summary>菜单项被点击时的事件。主壳或插件可订阅。</summary>
    event Action<string, string>? MenuItemClicked;
}
