/*
 * Records a plug-in lifecycle in State: initialization stores the host, start registers navigation
 * entries across several host areas, and stop marks the plug-in disabled. StartAsync dereferences
 * the stored host, so InitializeAsync must run first.
 */
using Avalonia.Controls;
using GardeTro.Plugins.Framework;

namespace TestPlugin;

/// <summary>
/// Test plug-in: registers a top menu (a ClickAction that shows a view, a ViewType, a CommandId),
/// a 插件 menu command, a page, a sidebar entry whose click throws, and a status-bar text.
/// </summary>
public sealed class TestPlugin : IPlugin
{
    private IPluginHost? _host;

    /// <summary>
    /// Id mirrors Manifest.Id, and this class never replaces the default manifest, so Id is
    /// whatever that default instance holds.
    /// </summary>
    public string Id => Manifest.Id;
    public PluginManifest Manifest { get; private set; } = new();
    public PluginState State { get; private set; }

    public Task<bool> InitializeAsync(IPluginHost host, CancellationToken cancellationToken = default)
    {
        _host = host;
        State = PluginState.Initialized;
        return Task.FromResult(true);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Appends the assembly name TestPlugin to the full class name, giving an
        // assembly-qualified string that the host can resolve to the view type. Both the top-menu
        // view item and the page use it.
        var view = typeof(TestPluginView).FullName + ", TestPlugin";
        _host!.Navigation.RegisterRange(
        [
            new NavItemInfo { Id = "testplugin.menu", Label = "测试插件", Area = NavArea.TopMenu },
            new NavItemInfo { Id = "testplugin.show", Label = "打开视图", Area = NavArea.TopMenu, ParentId = "testplugin.menu",
                ClickAction = h => h.ShowPluginView(new TestPluginView(), "testplugin.main") },
            new NavItemInfo { Id = "testplugin.view", Label = "视图类型", Area = NavArea.TopMenu, ParentId = "testplugin.menu", ViewType = view },
            new NavItemInfo { Id = "testplugin.cmd", Label = "命令", Area = NavArea.TopMenu, ParentId = "testplugin.menu", CommandId = "cmd" },
            new NavItemInfo { Id = "testplugin.tool", Label = "测试命令", Area = NavArea.PluginMenu },
            new NavItemInfo { Id = "testplugin.page", Label = "测试页面", Area = NavArea.Page, ViewType = view },
            new NavItemInfo { Id = "testplugin.crash", Label = "崩溃", Area = NavArea.Sidebar,
                ClickAction = _ => throw new InvalidOperationException("test plug-in crash") },
            new NavItemInfo { Id = "testplugin.status", Label = "测试状态", Area = NavArea.StatusBar },
        ]);
        // State becomes Running only after RegisterRange returns. If registration throws, State
        // stays Initialized.
        State = PluginState.Running;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        State = PluginState.Disabled;
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

/// <summary>
/// A TextBlock with fixed text, used both directly in ClickAction and through the type-name string.
/// </summary>
public class TestPluginView : TextBlock
{
    public TestPluginView() => Text = "测试插件视图";
}
