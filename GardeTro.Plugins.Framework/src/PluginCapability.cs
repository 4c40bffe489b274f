namespace GardeTro.Plugins.Framework;

/// <summary>声明插件提供的能力。</summary>
[Flags]
public enum PluginCapability
{
    /// <summary>无能力声明。</summary>
    None = 0,

    /// <summary>导航菜单项。</summary>
    Navigation = 1 << 0,

    /// <summary>插件菜单条目。</summary>
    PluginMenu = 1 << 1,

    /// <summary>通用服务。</summary>
    Service = 1 << 2,

    /// <summary>AI 功能。</summary>
    AI = 1 << 3,

    /// <summary>数据分析。</summary>
    DataAnalyzer = 1 << 4,

    /// <summary>独立设置页面。</summary>
    Settings = 1 << 5,

    /// <summary>硬件设备控制。</summary>
    Device = 1 << 6,

    /// <summary>可扩展接口。</summary>
    Extensible = 1 << 7,

    /// <summary>消息总线（监听或发布事件）。</summary>
    MessageBus = 1 << 8,

    /// <summary>插件页面（在主窗口内容区显示）。</summary>
    Page = 1 << 9,
}
