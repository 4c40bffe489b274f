/*
 * Code-behind for the plugin market view, handling hover highlighting, the category and
 * official-only filters, refresh, and the install or update buttons. Each handler finds the
 * hosting MainWindow by walking up the visual tree and does nothing if there is none. Install
 * looks up the plugin by the button's Tag, downloads it through MainWindow's market service, then
 * refreshes every plugin-related view. After an update it offers to restart by launching the
 * current executable again and shutting down the desktop lifetime.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeTro.Comm.Client;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class PluginMarketPage : UserControl
{
    public PluginMarketPage() => InitializeComponent();

    /// <summary>
    /// Only Border senders are recolored. The exit handler below swaps back to the darker color.
    /// </summary>
    private void PluginItem_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
            border.Background = new SolidColorBrush(Color.Parse("#1a1a2e"));
    }

    private void PluginItem_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
            border.Background = new SolidColorBrush(Color.Parse("#0d0d14"));
    }

    private void CategoryFilter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The selected category is not read here. The handler only asks MainWindow to rebuild the
        // market list, and skips that while the view model is absent.
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        if (mainWindow?.ViewModel == null)
            return;
        mainWindow.RefreshMarketPlugins();
    }

    private void OfficialFilter_Changed(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        if (mainWindow?.ViewModel == null)
            return;
        // The event comes before the binding writes OfficialOnly, so the box's new value is set first.
        mainWindow.ViewModel.OfficialOnly = OfficialFilter.IsChecked == true;
        mainWindow.RefreshMarketPlugins();
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike the filter handlers, this refreshes even when ViewModel is null.
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        mainWindow?.RefreshMarketPlugins();
    }

    /// <summary>
    /// Because this is async void, any exception would escape to the UI thread, so the whole body
    /// after setup sits inside try/catch.
    /// </summary>
    private async void Install_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The button's Tag carries the plugin id. A missing or empty id ends the handler silently.
        var pluginId = btn.Tag as string;
        if (string.IsNullOrEmpty(pluginId)) return;

        var mainWindow = this.FindAncestorOfType<MainWindow>();
        if (mainWindow == null) return;

        var plugin = mainWindow.ViewModel?.MarketPluginList?.FirstOrDefault(p => p.PluginId == pluginId);
        // Installed plugins are ignored. Any other state installs, and HasUpdate is treated as an
        // update.
        if (plugin == null || plugin.InstallState == MarketPluginInstallState.Installed) return;

        var isUpdate = plugin.InstallState == MarketPluginInstallState.HasUpdate;
        var actionText = isUpdate ? "更新" : "安装";

        // The button stays disabled while awaiting to block repeated clicks. The finally block
        // re-enables it.
        btn.IsEnabled = false;
        btn.Content = isUpdate ? "⏳ 更新中..." : "⏳ 安装中...";

        try
        {
            mainWindow.ShowToast($"正在{actionText}插件: {plugin.Name}...", "info");
            var success = await mainWindow.MarketService.DownloadAndInstallAsync(pluginId, plugin.Version);
            if (success)
            {
                // On success, the manage list, menu, navigation, status bar and market list are
                // all refreshed so that every view shows the new plugin.
                mainWindow.ViewModel?.RefreshPluginManageList();
                mainWindow.RefreshPluginMenu();
                mainWindow.RefreshPluginNav();
                // ★ 刷新底部插件状态栏
                mainWindow.RefreshPluginStatusBar();
                mainWindow.RefreshMarketPlugins();

                if (isUpdate)
                {
                    var restart = await StandardConfirmDialog.ShowAsync(
                        mainWindow,
                        $"插件「{plugin.Name}」已更新至 v{plugin.Version}，需要重启程序才能生效。\n\n是否立即重启？",
                        "插件更新完成",
                        "立即重启",
                        "稍后再说",
                        "🔄",
                        "#00d4ff");

                    if (restart)
                    {
                        // If ProcessPath is null, no new instance starts, but the app still shuts
                        // down under a desktop lifetime.
                        var processPath = Environment.ProcessPath;
                        if (processPath != null)
                            Process.Start(processPath);

                        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                        {
                            desktop.Shutdown(0);
                        }
                    }
                }
                else
                {
                    mainWindow.ShowToast($"插件安装成功: {plugin.Name}", "success");
                }
            }
            else
            {
                // A false result means the service failed without throwing. Details are expected
                // in the service's own logs.
                FileLogger.Log("PluginMarket", $"{actionText}失败: {plugin.Name} ({pluginId} v{plugin.Version}), 请查看 PluginMarket 或 PluginManager 日志");
                mainWindow.ShowToast($"{actionText}失败: {plugin.Name}，请查看日志", "error");
            }
        }
        catch (Exception ex)
        {
            // ★ 诊断：捕获安装/更新过程中的意外异常，避免 async void 静默崩溃
            FileLogger.LogException(ex, $"PluginMarket Install_Click: {pluginId}");
            mainWindow.ShowToast($"{actionText}异常: {ex.Message}", "error");
        }
        finally
        {
            btn.IsEnabled = true;
            // The label comes from the plugin's ActionButtonText instead of restoring the text
            // shown before the click.
            btn.Content = plugin.ActionButtonText;
        }
    }
}
