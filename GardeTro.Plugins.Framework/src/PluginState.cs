namespace GardeTro.Plugins.Framework;

/// <summary>插件运行时状态机。</summary>
public enum PluginState
{
    /// <summary>清单已读取、未加载 DLL</summary>
    Discovered = 0,
    /// <summary>已加载</summary>
    Loaded,
    /// <summary>已初始化</summary>
    Initialized,
    /// <summary>运行中</summary>
    Running,
    /// <summary>被禁用</summary>
    Disabled,
    /// <summary>已卸载</summary>
    Unloaded,
    /// <summary>加载或运行出错</summary>
    Error,
    /// <summary>插件运行时异常崩溃</summary>
    Crashed,
}

/// <summary>导航区域——指定插件菜单项在哪里出现。</summary>
public enum NavArea
{
    /// <summary>左侧边栏</summary>
    Sidebar,
    /// <summary>侧边栏中间区域</summary>
    SidebarMiddle,
    /// <summary>顶部标签栏</summary>
    TopTab,
    /// <summary>插件菜单</summary>
    PluginMenu,
    /// <summary>顶部菜单栏</summary>
    TopMenu,
    /// <summary>右键上下文菜单</summary>
    ContextMenu,
    /// <summary>状态栏</summary>
    StatusBar,
    /// <summary>隐藏</summary>
    Hidden,
    /// <summary>插件页面（扩展功能下的页面入口）</summary>
    Page
}
