/*
 * Drives a real MainWindow headlessly and checks that exactly one page view is visible at a time.
 * The window must open on the connection page. Each sidebar label and each entry under the plugin
 * menu must then switch to its own page. Sidebar items are clicked with simulated mouse input on
 * screen coordinates, while menu entries have their commands invoked directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.UI.Controls;
using Xunit;

namespace GardeTro.Tests.App;

/// <summary>
/// Tests in the same xUnit collection run one after another, so they share the test user data
/// without overlapping.
/// </summary>
[Collection(TestUserData.Collection)]
public class MainWindowTests
{
    private static readonly string[] Pages =
    [
        "ConnectionPageView", "MyHangarPageView", "BlackboxPageView", "KnowledgeBasePageView",
        "CliToolBoxPageView", "SettingsPageView", "PluginManagePageView", "PluginMarketPageView"
    ];

    /// <summary>
    /// Checks every page, not just the chosen one, so a page left visible is caught as well as a
    /// missing one. FindControl's null-forgiving result throws if a page name is absent from the
    /// window.
    /// </summary>
    private static void AssertShown(MainWindow window, string page)
    {
        foreach (var name in Pages)
            Assert.True(window.FindControl<Control>(name)!.IsEffectivelyVisible == (name == page), $"{name} shown: {page} chosen");
    }

    private static void ClickSidebar(MainWindow window, string label)
    {
        // Picks the first sidebar button that has a TextBlock with the label anywhere inside it.
        var button = window.FindControl<NavSidebar>("NavSidebar")!.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label));
        // MouseDown and MouseUp take window coordinates, so the button's centre is translated from
        // its own space into the window's.
        var p = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
    }

    [AvaloniaFact]
    public void MainWindow_OpensWithItsViewModel_AndEachSidebarItemAndPluginMenuEntryShowsItsPage()
    {
        var window = new MainWindow();
        window.Show();

        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Same(vm, window.ViewModel);
        Assert.Equal(vm.AppDisplayName, window.Title);
        AssertShown(window, "ConnectionPageView");

        foreach (var (label, page) in new[] {
            ("我的机库", "MyHangarPageView"), ("黑盒子", "BlackboxPageView"), ("知识库", "KnowledgeBasePageView"),
            ("CLI写入", "CliToolBoxPageView"), ("设置", "SettingsPageView"), ("连接", "ConnectionPageView") })
        {
            ClickSidebar(window, label);
            AssertShown(window, page);
        }

        var plugins = window.FindControl<TopMenuBar>("TopMenu")!.Items.First(m => m.Label == "插件").Children;
        plugins.First(m => m.Label == "管理插件").Command!();
        AssertShown(window, "PluginManagePageView");
        plugins.First(m => m.Label == "插件市场").Command!();
        AssertShown(window, "PluginMarketPageView");
    }
}
