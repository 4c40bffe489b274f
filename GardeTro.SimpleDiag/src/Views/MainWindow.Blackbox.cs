/*
 * Handles blackbox flight logs for the main window. It loads a log file into _blackboxAnalyzer and
 * writes a summary to the view model. It also downloads logs from the flight controller over _msp:
 * while holding _cliOperationLock, it switches the controller to USB mass storage, passes the
 * files it finds to an import dialog, ejects the drive and loads the last imported file. Stop,
 * event-marker, CSV-export, window-resize and login-reset handlers share the same view-model flags
 * and analyzer. The only cross-handler state is _blackboxDownloadCts, which each download creates
 * and the stop handler cancels.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm;
using GardeTro.Comm.Client.Dataflash;
using GardeTro.Plugins;
using GardeTro.Plugins.Framework;
using GardeTro.SimpleDiag.Models;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// These brushes are created once for the type, all with opacity 1.0. DefaultBorderBrush's
    /// eight-digit string carries its own alpha byte, so it is still translucent.
    /// </summary>
    private static readonly Avalonia.Media.SolidColorBrush HoverBackgroundBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1a1a2e"), 1.0);
    private static readonly Avalonia.Media.SolidColorBrush DefaultBackgroundBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0d0d14"), 1.0);
    private static readonly Avalonia.Media.SolidColorBrush SelectedBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00aaff"), 1.0);
    private static readonly Avalonia.Media.SolidColorBrush DefaultBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#33ffffff"), 1.0);

    public async Task LoadBlackboxFileAsync(string filePath)
    {
        // Re-entry guard that returns without a message. No await comes between this check and
        // setting the flag, so a second call can only get in after the first has yielded at the
        // load.
        if (_viewModel.IsBlackboxLoading)
        {
            return;
        }
        try
        {
            _viewModel.BlackboxStatus = "正在加载: " + Path.GetFileName(filePath) + "...";
            _viewModel.IsBlackboxLoading = true;
            _viewModel.BlackboxLoadButtonText = "加载中...";
            // Failure comes back two ways: false for a failed load, or an exception, which goes to
            // the catch below.
            bool flag = await _blackboxAnalyzer.LoadFileAsync(filePath);
            // The flag and button text are restored before the result is checked, so both the
            // success and failure branches leave the button usable.
            _viewModel.IsBlackboxLoading = false;
            _viewModel.BlackboxLoadButtonText = "选择黑盒日志文件";
            if (flag)
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine($"文件: {Path.GetFileName(filePath)}");
                stringBuilder.AppendLine($"帧数: {_blackboxAnalyzer.FrameCount}");
                // Values are shown with one decimal, so a duration of 12.345 appears as "12.3 秒".
                stringBuilder.AppendLine($"时长: {_blackboxAnalyzer.TotalDuration:F1} 秒");
                stringBuilder.AppendLine($"最大速度: {_blackboxAnalyzer.Statistics.MaxSpeed:F1} m/s");
                stringBuilder.AppendLine($"最大G力: {_blackboxAnalyzer.Statistics.MaxG:F1} G");
                _viewModel.BlackboxPreview = stringBuilder.ToString();
                _viewModel.BlackboxStatus = "已加载 " + Path.GetFileName(filePath);
                ShowToast("黑盒文件加载成功", "success");
            }
            else
            {
                _viewModel.BlackboxStatus = "加载失败";
                ShowToast("黑盒文件加载失败", "error");
            }
        }
        catch (Exception ex)
        {
            // An exception skips the resets after the await, so they are repeated here to keep the
            // button from staying stuck in its loading state.
            _viewModel.IsBlackboxLoading = false;
            _viewModel.BlackboxLoadButtonText = "选择黑盒日志文件";
            _viewModel.BlackboxStatus = "加载失败";
            ShowToast("加载失败: " + ex.Message, "error");
            Log("[黑盒] 加载失败: " + ex.Message);
        }
    }

    /// <summary>
    /// This is an async void event handler, so every exception must be caught inside. The
    /// connection check comes before the lock, so a disconnected click never waits.
    /// </summary>
    public async void DownloadBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        if (_msp == null || !_msp.IsConnected)
        {
            ShowToast("请先连接飞控", "warning");
            return;
        }
        // The pilot-name read started at connect holds CLI mode under this lock, and CLI mode
        // drops the reboot into mass storage, so the download waits for it as the dump does.
        if (!await _cliOperationLock.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            // Returning here happens before the try, so the finally never releases a lock this
            // call did not get.
            ShowToast("已有其他 CLI 操作在进行中，请稍后再试", "warning");
            return;
        }
        _ = _viewModel.SelectedPort;
        try
        {
            _viewModel.IsBlackboxDownloading = true;
            _viewModel.BlackboxStatus = "正在激活大容量存储...";
            Log("[黑盒] 步骤1：正在激活飞控大容量存储模式...");
            // Telemetry is stopped before the dataflash manager starts using the same _msp link.
            StopTelemetry();
            DataflashManager dataflashMgr = new DataflashManager(_msp);
            // The manager is local to this call, so its log handler goes away with it.
            dataflashMgr.LogReceived += delegate (string msg)
            {
                Log(msg);
            };
            // A new token source is stored in the field before the call, so the stop handler
            // cancels this run. Cancellation arrives as OperationCanceledException, which is
            // caught below without touching the status text.
            System.Collections.Generic.List<DataflashFileInfo> files = await dataflashMgr.DownloadBlackboxFilesAsync((_blackboxDownloadCts = new CancellationTokenSource()).Token);
            // The controller may have rebooted into mass storage during the call, so the
            // connection display is refreshed from the link's current state.
            UpdateConnectionStatus(connected: _msp.IsConnected);
            // With no files, the toast depends on the link. A dropped link means the reboot
            // happened but no logs were found. A link that is still up means mass storage never
            // started.
            if (files.Count == 0)
            {
                _viewModel.IsBlackboxDownloading = false;
                _viewModel.BlackboxStatus = "未发现黑盒子数据";
                if (!_msp.IsConnected)
                {
                    ShowToast("飞控已重启为U盘模式，但未检测到黑盒子文件", "warning");
                }
                else
                {
                    ShowToast("激活大容量存储失败", "error");
                }
                return;
            }
            _viewModel.IsBlackboxDownloading = false;
            _viewModel.BlackboxStatus = $"发现 {files.Count} 个黑盒子文件";
            Log($"[黑盒] 发现 {files.Count} 个黑盒子文件，打开导入对话框");
            // This entry point asks the dialog to load its aircraft list. The config variant below
            // pre-selects an aircraft and config instead.
            BlackboxImportDialog dialog = new BlackboxImportDialog();
            dialog.SetFileList(files);
            dialog.LoadAircraftList();
            bool dialogResult = await dialog.ShowDialog<bool>(this);
            // The drive to eject comes from the first file's path root. For example, a source path
            // of E:\LOGS\LOG00001.BFL gives "E:\" on Windows. A null or empty path or root skips
            // ejection.
            string usbMountPath = files.FirstOrDefault()?.SourcePath;
            if (!string.IsNullOrEmpty(usbMountPath))
            {
                string rootPath = Path.GetPathRoot(usbMountPath);
                if (!string.IsNullOrEmpty(rootPath))
                {
                    Log("[黑盒] 弹出U盘，飞控恢复正常模式...");
                    // Ejection waits until the dialog has closed, so the drive stays mounted while
                    // the dialog works with the listed files. It runs whether or not the import
                    // was confirmed.
                    if (dataflashMgr.EjectUsbDrive(rootPath))
                    {
                        ShowToast("U盘已安全弹出，飞控将恢复正常模式", "success");
                    }
                    else
                    {
                        ShowToast("请手动安全弹出U盘", "warning");
                    }
                }
            }
            // A success result alone is not enough; the dialog must also report that the import
            // completed.
            if (dialogResult && dialog.ImportCompleted)
            {
                _viewModel.BlackboxStatus = $"导入完成（成功 {dialog.ImportedCount} 个，跳过 {dialog.SkippedCount} 个）";
                Log($"[黑盒] 导入完成: 成功 {dialog.ImportedCount} 个, 跳过 {dialog.SkippedCount} 个");
                if (!string.IsNullOrEmpty(dialog.LastImportedFilePath))
                {
                    Log("[黑盒] 加载最后一个文件到曲线图: " + Path.GetFileName(dialog.LastImportedFilePath));
                    // This load handles its own errors and has its own re-entry guard, so a load
                    // already in progress makes it return silently.
                    await LoadBlackboxFileAsync(dialog.LastImportedFilePath);
                }
            }
            else
            {
                _viewModel.BlackboxStatus = "等待操作...";
            }
        }
        catch (OperationCanceledException)
        {
            // 「停止」已更新状态
        }
        catch (Exception ex)
        {
            // Unlike the normal path, this one does not refresh the connection status.
            _viewModel.IsBlackboxDownloading = false;
            _viewModel.BlackboxStatus = "操作失败";
            ShowToast("操作失败: " + ex.Message, "error");
            Log("[黑盒] 操作失败: " + ex.Message);
        }
        finally
        {
            // This runs on every path after the lock was taken, including cancellation, so other
            // CLI operations are unblocked.
            _cliOperationLock.Release();
        }
    }

    /// <summary>
    /// Follows the same download, dialog, eject and load sequence as the click handler. The
    /// difference is that the dialog opens with the given aircraft and config already selected.
    /// Also, an empty result gives a single warning without checking whether the link dropped.
    /// </summary>
    private async Task DownloadBlackboxForConfigAsync(GardeTro.Comm.Client.Data.BfConfigRecord cfg, GardeTro.Comm.Client.Data.AircraftRecord aircraft)
    {
        if (_msp == null || !_msp.IsConnected)
        {
            ShowToast("请先连接飞控", "warning");
            return;
        }
        if (!await _cliOperationLock.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            ShowToast("已有其他 CLI 操作在进行中，请稍后再试", "warning");
            return;
        }
        try
        {
            _viewModel.IsBlackboxDownloading = true;
            _viewModel.BlackboxStatus = "正在激活大容量存储...";
            Log("[黑盒] 步骤1：正在激活飞控大容量存储模式...");
            StopTelemetry();
            DataflashManager dataflashMgr = new DataflashManager(_msp);
            dataflashMgr.LogReceived += delegate (string msg)
            {
                Log(msg);
            };
            System.Collections.Generic.List<DataflashFileInfo> files = await dataflashMgr.DownloadBlackboxFilesAsync((_blackboxDownloadCts = new CancellationTokenSource()).Token);
            UpdateConnectionStatus(connected: _msp.IsConnected);
            if (files.Count == 0)
            {
                _viewModel.IsBlackboxDownloading = false;
                _viewModel.BlackboxStatus = "未发现黑盒子数据";
                ShowToast("未发现黑盒子数据", "warning");
                return;
            }
            _viewModel.IsBlackboxDownloading = false;
            _viewModel.BlackboxStatus = $"发现 {files.Count} 个黑盒子文件";
            Log($"[黑盒] 发现 {files.Count} 个黑盒子文件，打开导入对话框（已预选飞机+配置）");
            BlackboxImportDialog dialog = new BlackboxImportDialog();
            dialog.SetFileList(files);
            // This replaces the aircraft-list load used by the click handler, so the dialog opens
            // already bound to this aircraft and config.
            dialog.PreSelectAircraftAndConfig(aircraft, cfg);
            bool dialogResult = await dialog.ShowDialog<bool>(this);
            string usbMountPath = files.FirstOrDefault()?.SourcePath;
            if (!string.IsNullOrEmpty(usbMountPath))
            {
                string rootPath = Path.GetPathRoot(usbMountPath);
                if (!string.IsNullOrEmpty(rootPath))
                {
                    Log("[黑盒] 弹出U盘，飞控恢复正常模式...");
                    if (dataflashMgr.EjectUsbDrive(rootPath))
                    {
                        ShowToast("U盘已安全弹出，飞控将恢复正常模式", "success");
                    }
                    else
                    {
                        ShowToast("请手动安全弹出U盘", "warning");
                    }
                }
            }
            if (dialogResult && dialog.ImportCompleted)
            {
                _viewModel.BlackboxStatus = $"导入完成（成功 {dialog.ImportedCount} 个，跳过 {dialog.SkippedCount} 个）";
                Log($"[黑盒] 导入完成: 成功 {dialog.ImportedCount} 个, 跳过 {dialog.SkippedCount} 个");
                if (!string.IsNullOrEmpty(dialog.LastImportedFilePath))
                {
                    Log("[黑盒] 加载最后一个文件到曲线图: " + Path.GetFileName(dialog.LastImportedFilePath));
                    await LoadBlackboxFileAsync(dialog.LastImportedFilePath);
                }
            }
            else
            {
                _viewModel.BlackboxStatus = "等待操作...";
            }
        }
        catch (OperationCanceledException)
        {
            // 「停止」已更新状态
        }
        catch (Exception ex)
        {
            _viewModel.IsBlackboxDownloading = false;
            _viewModel.BlackboxStatus = "操作失败";
            ShowToast("操作失败: " + ex.Message, "error");
            Log("[黑盒] 操作失败: " + ex.Message);
        }
        finally
        {
            // The lock is released here as in the click handler; this method is private and
            // returns a Task, but it still catches its own exceptions.
            _cliOperationLock.Release();
        }
    }

    private void OnBlackboxDownloadComplete()
    {
        _viewModel.IsBlackboxDownloading = false;
        _viewModel.HasBlackboxData = true;
        _viewModel.BlackboxCraftName = "Betaflight";
        _viewModel.BlackboxFirmware = "BF4.5.0";
        _viewModel.BlackboxStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        _viewModel.BlackboxDataCount = "50000";
        _viewModel.BlackboxLogCount = "1";
        _viewModel.BlackboxDuration = "05:30.500";
        _viewModel.BlackboxFlightTime = "05:30.500";
        _viewModel.BlackboxMaxSpeed = "32.5 m/s";
        _viewModel.BlackboxMaxG = "12.3 G";
        _viewModel.BlackboxPreview = "轨迹数据已加载";
        _viewModel.BlackboxStatus = "下载完成";
        ShowToast("黑盒数据下载完成", "success");
        Log("[黑盒] 下载完成");
    }

    /// <summary>下载进行中时由「停止」取消</summary>
    private CancellationTokenSource? _blackboxDownloadCts;

    /// <summary>
    /// Cancel is null-safe, so clicking before any download has started only resets the display.
    /// The flag and status change at once, without waiting for the download to unwind. The running
    /// download keeps the CLI lock until its own finally runs.
    /// </summary>
    public void StopBlackboxDownload_Click(object? sender, RoutedEventArgs e)
    {
        _blackboxDownloadCts?.Cancel();
        _viewModel.IsBlackboxDownloading = false;
        _viewModel.BlackboxStatus = "下载已停止";
        Log("[黑盒] 下载已停止");
    }

    private void AddEventMarker_Click(object? sender, RoutedEventArgs e)
    {
        // Both the view-model flag and a non-null analyzer are required before a marker can be
        // added.
        if (!_viewModel.HasBlackboxData || _blackboxAnalyzer == null)
        {
            ShowToast("请先加载黑盒数据", "warning");
            return;
        }
        BlackBoxFrame? currentFrame = _blackboxAnalyzer.CurrentFrame;
        if (currentFrame == null)
        {
            ShowToast("当前没有选中帧", "warning");
            return;
        }
        // Frame Time is divided by 1000 and shown with one decimal, so a Time of 12345 appears as
        // "12.3s" in both the marker label and the toast.
        _blackboxAnalyzer.AddEventMarker("user", $"标记 @ {(double)currentFrame.Time / 1000.0:F1}s");
        ShowToast($"已在 {(double)currentFrame.Time / 1000.0:F1}s 添加事件标记", "success");
    }

    /// <summary>
    /// Exports the loaded analyzer data in engineering units. A null result from the picker means
    /// the user cancelled, and nothing is shown.
    /// </summary>
    public async void ExportBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.HasBlackboxData || _blackboxAnalyzer == null)
        {
            ShowToast("请先加载黑盒数据", "warning");
            return;
        }
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "导出黑盒数据（工程单位格式）",
                DefaultExtension = "csv",
                SuggestedFileName = $"blackbox_export_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                FileTypeChoices = new Avalonia.Platform.Storage.FilePickerFileType[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("CSV 文件") { Patterns = new string[] { "*.csv" } },
                    new Avalonia.Platform.Storage.FilePickerFileType("日志文件") { Patterns = new string[] { "*.log" } }
                }
            });
            if (file != null)
            {
                // The picker's URI is turned into a local file path. A false return and a thrown
                // exception both end in a failure toast, but only the exception includes a
                // message.
                if (await _blackboxAnalyzer.ExportToCsvAsync(file.Path.LocalPath))
                {
                    ShowToast("导出成功（工程单位格式）", "success");
                }
                else
                {
                    ShowToast("导出失败", "error");
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast("导出失败: " + ex.Message, "error");
        }
    }

    /// <summary>
    /// Same flow as the engineering-unit export, but it writes the raw format and offers only the
    /// CSV file type.
    /// </summary>
    public async void ExportRawBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.HasBlackboxData || _blackboxAnalyzer == null)
        {
            ShowToast("请先加载黑盒数据", "warning");
            return;
        }
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "导出黑盒原始数据（官方格式）",
                DefaultExtension = "csv",
                SuggestedFileName = $"blackbox_raw_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                FileTypeChoices = new Avalonia.Platform.Storage.FilePickerFileType[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("CSV 文件") { Patterns = new string[] { "*.csv" } }
                }
            });
            if (file != null)
            {
                Log("[导出] 开始导出原始黑匣子格式...");
                // It logs when the export starts, but no success or failure log follows.
                if (await _blackboxAnalyzer.ExportToRawCsvAsync(file.Path.LocalPath))
                {
                    ShowToast("导出成功（原始格式）", "success");
                }
                else
                {
                    ShowToast("导出失败", "error");
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast("导出失败: " + ex.Message, "error");
        }
    }

    private void OnResizeWindow(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts the native resize drag from the bottom-right corner;
        // other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginResizeDrag(Avalonia.Controls.WindowEdge.SouthEast, e);
        }
    }

    private void OnResizeHeight(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // This grip resizes height only, by dragging from the bottom edge.
            BeginResizeDrag(Avalonia.Controls.WindowEdge.South, e);
        }
    }

    /// <summary>
    /// Returns the login button to its logged-out text and tooltip, then tells the user that the
    /// terminal binding was removed.
    /// </summary>
    private void OnTerminalBindingRevoked()
    {
        UpdateLoginDisplay("登录");
        LoginBtn.SetValue(ToolTip.TipProperty, "登录/注册");
        ShowToast("终端绑定已解除，请重新登录", "info");
    }
}
