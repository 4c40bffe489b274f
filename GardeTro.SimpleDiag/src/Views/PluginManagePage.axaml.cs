/*
 * Code-behind for a user control that lists installed plugins and lets the user enable, disable,
 * uninstall or install one from a file. Each action handler walks up the visual tree to the
 * hosting MainWindow, takes its PluginManager and ViewModel, and returns silently if either is
 * missing. After a successful change it refreshes the view model's list and then the window's
 * plugin menu, navigation and status bar, with toasts reporting progress and outcome. Buttons that
 * carry a plugin key in their Tag are disabled while the async call runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using System;
using System.IO;
using System.Linq;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 插件管理页面，显示已安装的插件列表，提供启用/禁用和卸载操作。
/// </summary>
public partial class PluginManagePage : UserControl
{
    /// <summary>
    /// Shared brushes swapped onto a list item's Border as the pointer enters and leaves it.
    /// </summary>
    private static readonly SolidColorBrush HoverBrush = new(Color.Parse("#1a1a2e"));
    private static readonly SolidColorBrush DefaultBrush = new(Color.Parse("#0d0d14"));

    public PluginManagePage()
    {
        InitializeComponent();
    }

    private void PluginItem_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.Background = HoverBrush;
        }
    }

    private void PluginItem_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.Background = DefaultBrush;
        }
    }

    /// <summary>
    /// 刷新插件管理列表。
    /// </summary>
    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        GetViewModel()?.RefreshPluginManageList();
    }

    /// <summary>
    /// 切换插件的启用/禁用状态。
    /// </summary>
    private async void Toggle_Click(object? sender, RoutedEventArgs e)
    {
        // The plugin key comes from the button's Tag, so a missing, non-string or empty Tag makes
        // the click do nothing.
        if (sender is not Button btn || btn.Tag is not string pluginKey || string.IsNullOrEmpty(pluginKey))
            return;

        // If the page is not inside a MainWindow, main is null and the handler returns before
        // touching any button state.
        var main = this.FindAncestorOfType<MainWindow>();
        var mgr = main?.PluginManager;
        var vm = main?.ViewModel;
        if (mgr == null || vm == null) return;

        // The key is matched against the list currently held by the view model; if no entry has
        // it, the click is ignored.
        var item = vm.PluginManageList.FirstOrDefault(p => p.PluginKey == pluginKey);
        if (item == null) return;

        // Disabling the button stops repeated clicks during the await; the finally block
        // re-enables it whether the call succeeds or throws.
        btn.IsEnabled = false;
        try
        {
            // Running disables the plugin, Crashed re-enables it with an extra progress toast, and
            // any other state enables it.
            if (item.State == PluginState.Running)
            {
                await mgr.DisableAsync(pluginKey);
                main!.ShowToast($"已禁用插件: {item.Name}", "info");
            }
            else if (item.State == PluginState.Crashed)
            {
                // 崩溃插件：重新启用
                main!.ShowToast($"正在重新启用崩溃的插件: {item.Name}...", "info");
                await mgr.EnableAsync(pluginKey);
                main.ShowToast($"已尝试重新启用: {item.Name}", "success");
            }
            else
            {
                await mgr.EnableAsync(pluginKey);
                main!.ShowToast($"已启用插件: {item.Name}", "success");
            }
            // These refreshes run only when the manager call returns normally; an exception jumps
            // to the catch, and the lists keep their old contents.
            vm.RefreshPluginManageList();
            main!.RefreshPluginMenu();
            main.RefreshPluginNav();
            main.RefreshPluginStatusBar();
        }
        catch (Exception ex)
        {
            main!.ShowToast($"操作失败: {ex.Message}", "error");
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// 卸载插件。
    /// </summary>
    private async void Uninstall_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string pluginKey || string.IsNullOrEmpty(pluginKey))
            return;

        var main = this.FindAncestorOfType<MainWindow>();
        var mgr = main?.PluginManager;
        var vm = main?.ViewModel;
        if (mgr == null || vm == null) return;

        var pluginItem = vm.PluginManageList.FirstOrDefault(p => p.PluginKey == pluginKey);
        // A key missing from the list still allows uninstalling, and the key itself is then used
        // as the display name.
        var pluginName = pluginItem?.Name ?? pluginKey;

        btn.IsEnabled = false;
        try
        {
            main!.ShowToast($"正在卸载插件: {pluginName}...", "info");

            await mgr.UninstallAsync(pluginKey);

            vm.RefreshPluginManageList();
            main.RefreshPluginMenu();
            main.RefreshPluginNav();
            main.RefreshPluginStatusBar();
            main.ShowToast($"插件已卸载: {pluginName}", "success");
        }
        catch (Exception ex)
        {
            main!.ShowToast($"卸载失败: {ex.Message}", "error");
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// 从文件安装插件。
    /// </summary>
    private async void InstallFromFile_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        var mgr = main?.PluginManager;
        var vm = main?.ViewModel;
        if (mgr == null || vm == null) return;

        try
        {
            var picker = main!.StorageProvider;
            // Only one file can be picked; the first filter limits the dialog to .zip and .nupkg
            // files, and the second shows every file.
            var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "选择插件安装包",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("插件包")
                    {
                        Patterns = new[] { "*.zip", "*.nupkg" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("所有文件")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            });

            // Cancelling the picker yields an empty list, so nothing is installed and no toast
            // appears.
            if (files.Count == 0) return;

            // LocalPath turns the picked file's URI into a file-system path for the manager.
            var filePath = files[0].Path.LocalPath;
            main.ShowToast($"正在安装插件: {Path.GetFileName(filePath)}...", "info");

            // A false result and a thrown exception both end in an error toast, but only the
            // exception's message is shown to the user.
            var success = await mgr.InstallFromFileAsync(filePath);
            if (success)
            {
                main.ShowToast("插件安装成功！", "success");
                vm.RefreshPluginManageList();
                main.RefreshPluginMenu();
                main.RefreshPluginNav();
                main.RefreshPluginStatusBar();
            }
            else
            {
                main.ShowToast("插件安装失败，请查看日志", "error");
            }
        }
        catch (Exception ex)
        {
            main!.ShowToast($"安装异常: {ex.Message}", "error");
        }
    }

    // ==================== 辅助方法 ====================

    private MainWindowViewModel? GetViewModel()
    {
        // Returns null when the page is detached, which turns the refresh click into a no-op.
        return this.FindAncestorOfType<MainWindow>()?.ViewModel;
    }
}
