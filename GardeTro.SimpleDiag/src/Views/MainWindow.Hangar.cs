/*
 * Handles the main window's sidebar navigation and the hangar workflow, which ties the connected
 * flight controller, identified by its HardwareId, to aircraft rows in the local client database.
 * Entering the hangar re-checks registration, reloads the aircraft list and starts a background
 * score sync. The header button then either registers a new aircraft through a wizard or imports a
 * new configuration for an aircraft already registered. Both paths first back up the controller's
 * settings: the serial link is switched to CLI mode, "dump" is sent, lines are collected until an
 * end marker or silence, and the lines plus an OSD layout block are written to a temp file that
 * CliConfigParser reads. Imports are skipped when the file's SHA-256 matches an existing config
 * for that aircraft, and dumps are serialized through _cliOperationLock.
 */
using GardeTro.Comm;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.Comm.Client.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GardeTro.Comm.Client;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using GardeTro.Plugins.Framework;

namespace GardeTro.SimpleDiag.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed ids only switch the view model page, some with extra work; any other id is tried
        /// as a plugin nav item, first with the "plugin-sidebar:" prefix stripped and then as
        /// given, and finally ids starting with "plugin:" open a plugin page. An id that matches
        /// none of these does nothing.
        /// </summary>
        public void OnNavigationRequested(string navId)
        {
            switch (navId)
            {
                case "connection":
                    _viewModel.NavigateTo("connection");
                    break;
                case "myhangar":
                    _viewModel.NavigateTo("myhangar");
                    // Registration is checked before the list refresh so that IsHardwareIdExists
                    // and the button text match the current controller. The score sync is not
                    // awaited and logs its own errors.
                    CheckCurrentAircraftRegistration();
                    RefreshHangarList();
                    _ = TriggerScoreSyncOnEnterAsync();
                    break;
                case "blackbox":
                    _viewModel.NavigateTo("blackbox");
                    // The status text is chosen once, from the connection state at the moment of
                    // navigation.
                    _viewModel.BlackboxStatus = _viewModel.IsConnected
                        ? "已连接飞控，可以下载黑盒数据"
                        : "未连接，请导入本地文件或连接飞控";
                    break;
                case "log":
                    _viewModel.NavigateTo("log");
                    break;
                case "knowledgebase":
                    _viewModel.NavigateTo("knowledgebase");
                    break;
                case "cli_tool_box":
                    _viewModel.NavigateTo("cli_tool_box");
                    break;
                case "settings":
                    _viewModel.NavigateTo("settings");
                    break;
                case "plugin-manage":
                    _viewModel.OpenPluginManagePage();
                    break;
                case "plugin-market":
                    _viewModel.NavigateTo("plugin-market");
                    // Not awaited, so navigation returns before the market data arrives.
                    _ = LoadMarketCategoriesAndRefreshAsync();
                    break;
                default:
                    // Handle plugin sidebar nav items: "plugin-sidebar:{pluginId}:{navId}"
                    if (navId.StartsWith("plugin-sidebar:"))
                    {
                        // For example, "plugin-sidebar:abc:home" yields "abc:home" for the lookup;
                        // if that finds nothing, the full id is tried next.
                        var inner = navId.Substring("plugin-sidebar:".Length);
                        var navItem = FindNavItemInfo(inner);
                        if (navItem != null)
                        {
                            HandlePluginNavItem(navItem);
                            break;
                        }
                    }

                    // Handle plugin nav items
                    var info = FindNavItemInfo(navId);
                    if (info != null)
                    {
                        HandlePluginNavItem(info);
                        break;
                    }

                    // Handle plugin page navigation
                    if (navId.StartsWith("plugin:"))
                    {
                        // Reached only when neither nav item lookup found a match.
                        ShowPluginPage(navId);
                    }
                    break;
            }
        }

        private void GoToBlackbox(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
        {
            OnNavigationRequested("blackbox");
        }

        /// <summary>
        /// A new API client and sync service are built on every entry, and ApplyServerScores is
        /// subscribed before the sync runs so that scores returned by this call reach the UI. Every
        /// exception is logged and swallowed, so the discarded task never faults.
        /// </summary>
        private async Task TriggerScoreSyncOnEnterAsync()
        {
            try
            {
                FileLogger.Log("ScoreSync: 进入页面触发评分同步");
                var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var dataSyncService = new DataSyncService(apiClient);
                dataSyncService.OnServerScoresUpdated += ApplyServerScores;
                await dataSyncService.SyncScoresAsync();
            }
            catch (Exception ex) { FileLogger.LogException(ex, "ScoreSync.OnEnter"); }
        }

        /// <summary>
        /// Reloads the non-deleted aircraft, newest CreatedAt first, into HangarAircrafts and
        /// recomputes the connected badge for each one. Scores already shown are carried over by
        /// AircraftId so the reload doesn't blank them; an aircraft new to the list keeps whatever
        /// its row holds. Any failure is logged and the method returns.
        /// </summary>
        public void RefreshHangarList()
        {
            try
            {
                var db = CreateClientDb();
                if (db == null) return;

                // Taken before the list is cleared. A duplicate AircraftId makes ToDictionary
                // throw, and the catch then leaves the visible list unchanged.
                var savedScores = _viewModel.HangarAircrafts.ToDictionary(
                    a => a.AircraftId,
                    a => (a.AvgScore, a.DroneTypeScore, a.FrameNameScore));

                var aircrafts = db.Aircrafts
                    .Where(a => !a.IsDeleted)
                    .OrderByDescending(a => a.CreatedAt)
                    .ToList();

                _viewModel.HangarAircrafts.Clear();
                foreach (var a in aircrafts)
                {
                    // True only while connected and only for the aircraft whose HardwareId equals
                    // the controller's.
                    a.IsCurrentConnected = _viewModel.IsConnected && a.HardwareId == _viewModel.HardwareId;
                    if (savedScores.TryGetValue(a.AircraftId, out var s))
                    {
                        a.AvgScore = s.AvgScore;
                        a.DroneTypeScore = s.DroneTypeScore;
                        a.FrameNameScore = s.FrameNameScore;
                    }
                    _viewModel.HangarAircrafts.Add(a);
                }

                // Drives the empty-hangar state; it is set only after the list is fully rebuilt.
                _viewModel.IsHangarEmpty = _viewModel.HangarAircrafts.Count == 0;

                // 刷新机库后，若已选中的飞机已被删除，清除选中状态
                if (!string.IsNullOrEmpty(_viewModel.SelectedAircraftId)
                    && !_viewModel.HangarAircrafts.Any(a => a.AircraftId == _viewModel.SelectedAircraftId))
                {
                    _selectedAircraft = null;
                    _viewModel.SelectedAircraftId = null;
                    _viewModel.IsSelectedAircraftVisible = false;
                    _viewModel.SelectedAircraftConfigs.Clear();
                    _viewModel.SelectedConfigBlackboxes.Clear();
                }
            }
            catch (Exception ex)
            {
                Log("加载机库列表失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the registration flags and the header button text from the current HardwareId. No
        /// id, no database, a thrown query and no matching non-deleted row all end in the "new
        /// aircraft" state. A match sets both flags, the display name and the import label, which
        /// HangarAction_Click relies on to choose its path.
        /// </summary>
        public void CheckCurrentAircraftRegistration()
        {
            if (string.IsNullOrEmpty(_viewModel.HardwareId))
            {
                _viewModel.IsCurrentAircraftRegistered = false;
                _viewModel.IsHardwareIdExists = false;
                _viewModel.CurrentAircraftName = "";
                _viewModel.HangarButtonText = "➕ 新增飞机";
                return;
            }

            try
            {
                var db = CreateClientDb();
                if (db == null)
                {
                    _viewModel.IsCurrentAircraftRegistered = false;
                    _viewModel.IsHardwareIdExists = false;
                    _viewModel.HangarButtonText = "➕ 新增飞机";
                    return;
                }
                var existing = db.Aircrafts.FirstOrDefault(a => a.HardwareId == _viewModel.HardwareId && !a.IsDeleted);
                _viewModel.IsCurrentAircraftRegistered = existing != null;
                _viewModel.IsHardwareIdExists = existing != null;
                _viewModel.CurrentAircraftName = existing?.DisplayName ?? "";

                _viewModel.HangarButtonText = existing != null ? "ƴ 导入飞控配置" : "➕ 新增飞机";

                // Force-refresh the collection so ConnectionBadgeBrush binding updates
                if (_viewModel.HangarAircrafts.Count > 0)
                {
                    // The items are copied before Clear. Removing and re-adding each one raises
                    // collection change notifications, so item templates are rebuilt with the new
                    // IsCurrentConnected value.
                    var items = _viewModel.HangarAircrafts.ToList();
                    _viewModel.HangarAircrafts.Clear();
                    foreach (var item in items)
                    {
                        item.IsCurrentConnected = _viewModel.IsConnected && item.HardwareId == _viewModel.HardwareId;
                        _viewModel.HangarAircrafts.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                // CurrentAircraftName is not reset on this path and keeps its previous value.
                _viewModel.IsCurrentAircraftRegistered = false;
                _viewModel.IsHardwareIdExists = false;
                _viewModel.HangarButtonText = "➕ 新增飞机";
            }
        }

        /// <summary>
        /// 连接成功后，根据 HardwareId 查找飞机记录，确保 FlightControllerId 已关联。
        /// </summary>
        private async Task EnsureFlightControllerOnConnectAsync()
        {
            try
            {
                // Every early return below writes the reason to the log, so a skipped association
                // can be traced.
                if (!_viewModel.IsConnected || string.IsNullOrEmpty(_viewModel.HardwareId))
                {
                    Log($"[FC] 跳过飞控关联: IsConnected={_viewModel.IsConnected}, HardwareId={_viewModel.HardwareId ?? "(null)"}");
                    return;
                }

                using var db = CreateClientDb();
                if (db == null) { Log("[FC] 跳过飞控关联: CreateClientDb 返回 null"); return; }
                var aircraft = await db.Aircrafts.FirstOrDefaultAsync(a => a.HardwareId == _viewModel.HardwareId && !a.IsDeleted);
                if (aircraft == null) { Log($"[FC] 跳过飞控关联: 本地无 HardwareId={_viewModel.HardwareId} 的飞机"); return; }
                var boardName = aircraft.BoardName;
                if (string.IsNullOrEmpty(boardName)) { Log($"[FC] 跳过飞控关联: 飞机 {aircraft.AircraftId} 的 BoardName 为空"); return; }
                // An aircraft that already has a FlightControllerId is never sent to the server
                // again.
                if (!string.IsNullOrEmpty(aircraft.FlightControllerId))
                {
                    Log($"[FC] 飞控已关联: FCId={aircraft.FlightControllerId}");
                    return;
                }

                var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());

                {
                    var mcuTypeForFc = _viewModel.McuType;
                    // For example, "STM32F405" becomes "F405" and, because the match ignores case,
                    // "stm32h743" becomes "h743". Values without the prefix, or empty ones, are
                    // passed unchanged.
                    if (!string.IsNullOrEmpty(mcuTypeForFc) && mcuTypeForFc.StartsWith("STM32", StringComparison.OrdinalIgnoreCase))
                        mcuTypeForFc = mcuTypeForFc[5..];
                    var result = await apiClient.EnsureFlightControllerAsync(boardName, mcuTypeForFc);
                    // The row changes only when the call succeeds and returns a non-empty id. A
                    // success without an id falls through to the failure log below.
                    if (result?.Success == true)
                    {
                        if (!string.IsNullOrEmpty(result.Data?.FlightControllerId))
                        {
                            // The row is saved through the same context that loaded it, so only
                            // this aircraft is written.
                            aircraft.FlightControllerId = result.Data!.FlightControllerId;
                            aircraft.SyncStatus = 0;
                            aircraft.UpdatedAt = DateTime.UtcNow;
                            await db.SaveChangesAsync();
                            Log($"[FC] 飞控关联完成: BoardName={boardName}, FCId={result.Data.FlightControllerId}, IsNew={result.Data.IsNew}");
                            return;
                        }
                    }
                    Log($"[FC] 飞控确保失败: {result?.Message ?? "未知错误"}");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log($"[FC] 飞控关联检查异常: {ex.Message}");
            }
        }

        /// <summary>
        /// An async void event handler. The branch follows IsHardwareIdExists, which
        /// CheckCurrentAircraftRegistration keeps in step with the button text.
        /// </summary>
        private async void HangarAction_Click(object? sender, RoutedEventArgs e)
        {
            if (_viewModel.IsHardwareIdExists)
                await ImportConfigAsync(sender, e);
            else
                AddAircraft_Click(sender, e);
        }

        /// <summary>
        /// Each step ends with a toast and an early return when it fails. The aircraft is looked up
        /// by HardwareId again here rather than taken from the selection, so the config always goes
        /// to the connected controller's aircraft.
        /// </summary>
        public async Task ImportConfigAsync(object? sender, RoutedEventArgs e)
        {
            // 1. 飞控必须已连接
            if (!_viewModel.IsConnected || string.IsNullOrEmpty(_viewModel.HardwareId))
            {
                ShowToast("请先连接飞控", "warning");
                return;
            }

            // 2. 本地数据库必须有当前飞控对应的记录
            AircraftRecord aircraft;
            try
            {
                var db = CreateClientDb();
                if (db == null) { ShowToast("数据库不可用", "error"); return; }
                aircraft = db.Aircrafts.FirstOrDefault(a => a.HardwareId == _viewModel.HardwareId && !a.IsDeleted);
                if (aircraft == null)
                {
                    ShowToast("未找到当前飞控关联的飞机", "warning");
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowToast("查询失败: " + ex.Message, "error");
                return;
            }

            // 3. CLI dump 备份
            FlightCliConfig cliConfig = null;
            string tempFilePath = null;
            try
            {
                ShowToast("正在备份飞控配置...", "info");
                (cliConfig, tempFilePath) = await BackupCliDumpAsync();
                if (cliConfig == null)
                {
                    ShowToast("配置备份未获取到数据", "warning");
                    return;
                }
                ShowToast("飞控配置备份成功", "success");
            }
            catch (Exception ex)
            {
                Log("CLI dump 备份失败: " + ex.Message);
                ShowToast("配置备份失败: " + ex.Message, "error");
                return;
            }

            // 4. 计算文件哈希，与已有配置比对
            string currentHash;
            try
            {
                // The hash covers the whole temp file, including the appended OSD comment lines,
                // so the same settings with a changed OSD layout count as a new config.
                currentHash = ComputeSha256(tempFilePath);
            }
            catch (Exception ex)
            {
                ShowToast("计算哈希失败: " + ex.Message, "error");
                return;
            }

            try
            {
                var db = CreateClientDb();
                if (db == null) return;
                // Duplicates are checked only within this aircraft, so an identical dump may still
                // be stored under another aircraft.
                var existingByHash = db.BfConfigs.FirstOrDefault(
                    c => c.AircraftId == aircraft.AircraftId && c.FileHash == currentHash);
                if (existingByHash != null)
                {
                    ShowToast("当前配置与已有配置完全相同，无需重复导入", "warning");
                    if (tempFilePath != null)
                        try { File.Delete(tempFilePath); } catch { }
                    return;
                }

                // 5. 写入数据库
                var config = new BfConfigRecord
                {
                    AircraftId = aircraft.AircraftId,
                    CraftName = cliConfig.CraftName,
                    PilotName = cliConfig.PilotName,
                    FirmwareVersion = cliConfig.FirmwareVersion,
                    FirmwareType = cliConfig.FirmwareType,
                    BoardName = cliConfig.BoardName,
                    ImportSource = "serial",
                    ActivePidProfile = _activePidProfile,
                    ActiveRateProfile = _activeRateProfile,
                    UploadedAt = DateTime.UtcNow
                };

                // 将 CLI dump 文件复制到飞机配置存储目录
                var configsDir = LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId);
                Directory.CreateDirectory(configsDir);
                // The file is named after the ConfigId the new record already carries, so the
                // stored file and the row share one id.
                var savedPath = Path.Combine(configsDir, LocalUserContext.ToShortId(config.ConfigId) + ".txt");
                File.Copy(tempFilePath, savedPath, overwrite: true);
                var fileInfo = new FileInfo(savedPath);
                // Size and hash are taken after the copy so they describe the stored file.
                config.FileSizeBytes = fileInfo.Length;
                config.FileHash = currentHash;

                db.BfConfigs.Add(config);
                db.SaveChanges();
                // Sync is triggered only after SaveChanges succeeds; a failed save jumps to the
                // catch without firing it.
                DataSyncService.FireSyncConfig(config.ConfigId);

                ShowToast("配置已导入，已关联到「" + aircraft.DisplayName + "」", "success");
                RefreshHangarList();
            }
            catch (Exception ex)
            {
                ShowToast("导入配置失败: " + ex.Message, "error");
            }
            finally
            {
                // Runs whether the import succeeded, failed or was a duplicate. The duplicate
                // branch has already deleted the file, and the second delete's error is swallowed.
                if (tempFilePath != null)
                    try { File.Delete(tempFilePath); } catch { }
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters for the file's SHA-256. This is the form stored in
        /// FileHash and compared against it.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Registers the connected controller as a new aircraft. An existing registration redirects
        /// to editing instead. The CLI backup is attempted but optional, since the wizard can take
        /// manual input, and on success the selection, list and header state are all refreshed.
        /// </summary>
        public async void AddAircraft_Click(object? sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsConnected || string.IsNullOrEmpty(_viewModel.HardwareId))
            {
                ShowToast("请先连接飞控", "warning");
                return;
            }

            // 检查是否已注册
            try
            {
                var db = CreateClientDb();
                if (db != null)
                {
                    var existing = db.Aircrafts.FirstOrDefault(a => a.HardwareId == _viewModel.HardwareId && !a.IsDeleted);
                    if (existing != null)
                    {
                        ShowToast($"此飞控已注册为「{existing.DisplayName}」，只能修改信息", "warning");
                        EditCurrentAircraft_Click(sender, e);
                        return;
                    }
                }
            }
            catch { }

            // 先通过 CLI dump 备份飞控配置（用于新机检测提示等）
            FlightCliConfig cliConfig = null;
            string tempFilePath = null;
            try
            {
                ShowToast("正在备份飞控配置...", "info");
                (cliConfig, tempFilePath) = await BackupCliDumpAsync();
                if (cliConfig != null)
                {
                    ShowToast("飞控配置备份成功", "success");
                }
                else
                {
                    ShowToast("配置备份未获取到数据，可手动输入", "warning");
                }
            }
            catch (Exception ex)
            {
                Log("CLI dump 备份失败: " + ex.Message);
                ShowToast("配置备份失败，可手动输入", "warning");
            }

            // cliConfig and tempFilePath may be null here when the backup failed. A null result
            // leaves all state untouched.
            var result = await NewAircraftWizard.ShowAsync(
                this,
                _viewModel.HardwareId,
                _viewModel.FirmwareVariant,
                _viewModel.FirmwareVersion,
                _viewModel.BoardName,
                cliConfig,
                tempFilePath,
                _activePidProfile,
                _activeRateProfile);
            if (result != null)
            {
                _viewModel.IsCurrentAircraftRegistered = true;
                _viewModel.CurrentAircraftName = result.DisplayName;
                _selectedAircraft = result;

                UpdateSelectedAircraftDisplay();
                RefreshHangarList();
                // The header button turns into the config import for this controller.
                CheckCurrentAircraftRegistration();
                ShowToast($"飞机「{result.DisplayName}」已添加到机库", "success");
            }
        }

        /// <summary>
        /// Serialized wrapper around <see cref="BackupCliDumpCoreAsync"/>.
        /// Blocks until <c>_cliOperationLock</c> is available, then runs the core.
        /// This prevents parallel dump calls (diag save + blackbox download) from
        /// corrupting each other's CLI wire-mode if they overlap in time.
        /// </summary>
        private async Task<(FlightCliConfig? Config, string? TempPath)> BackupCliDumpAsync()
        {
            // Checked before taking the lock so a disconnected link returns at once without
            // waiting.
            if (_msp == null || !_msp.IsConnected) return (null, null);

            // Tolerate up to 5 s of wait — beyond that, give up silently so UI
            // doesn't hang on a stuck CLI.
            if (!await _cliOperationLock.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                Log("[CLI] 已有其他 CLI 操作在进行中（>5s），放弃 dump");
                return (null, null);
            }
            try
            {
                return await BackupCliDumpCoreAsync();
            }
            finally
            {
                _cliOperationLock.Release();
            }
        }

        /// <summary>
        /// Runs the CLI round trip in order: wait for the line to go quiet, enter CLI mode, flush
        /// the buffer, send "dump" and collect the output, exit CLI, and unsubscribe. After that,
        /// the OSD layout is read over MSP, and the lines are written to a temp file and parsed.
        /// Only the locked wrapper calls it.
        /// </summary>
        private async Task<(FlightCliConfig? Config, string? TempPath)> BackupCliDumpCoreAsync()
        {
            if (_msp == null || !_msp.IsConnected) return (null, null);

            // Telemetry is stopped before the mode switch so polling traffic doesn't share the
            // link with CLI text.
            StopTelemetry();

            var dumpLines = new List<string>();
            var tcs = new TaskCompletionSource<bool>();
            bool dumpReceived = false;
            var lastLineTime = DateTime.UtcNow;

            // A single event may carry several lines or a partial chunk. Each piece is trimmed,
            // which also drops a trailing carriage return, and empty pieces are skipped.
            void onCliText(object? s, string text)
            {
                foreach (var line in text.Split('\n'))
                {
                    var t = line.Trim();
                    if (string.IsNullOrEmpty(t)) continue;
                    dumpLines.Add(t);

                    // Update idle timestamp on EVERY NON-EMPTY line (not just matching lines)
                    // so non-matching but alive output keeps the idle timer fresh too
                    lastLineTime = DateTime.UtcNow;

                    // 检测关键标志行
                    if (t.Contains("####CONFIG_END####") || t.Contains("# aux"))
                    {
                        // A "# aux" line marks the dump as under way, so the idle timeout may end
                        // the wait; only "####CONFIG_END####" completes it. TrySetResult tolerates
                        // several markers in one dump.
                        dumpReceived = true;
                        if (t.Contains("####CONFIG_END####"))
                            tcs.TrySetResult(true);
                    }
                }
            }

            // Subscribed before entering CLI, so banner text produced by the mode switch also
            // lands in dumpLines until the reset below.
            _msp.CliTextReceived += onCliText;

            try
            {
                // ---- Step 0: wait for serial line to be drained from any in-flight traffic ----
                // If a diag operation just completed, trailing ACK / telemetry bytes may still be
                // buffered. Give them ~1.5 s of silence before we mute telemetry + enter CLI.
                Log("[CLI] 步骤0：等待串口线路空闲...");
                var drainStart = DateTime.UtcNow;
                // Polls every 100 ms for at most 2 s. If LastActivityTime is still default,
                // meaning no activity has been recorded, the full 2 s is always waited.
                while (DateTime.UtcNow - drainStart < TimeSpan.FromSeconds(2))
                {
                    await Task.Delay(100);
                    // If bytes have been quiet for at least 300 ms, move on immediately
                    if (_msp.LastActivityTime != default &&
                        DateTime.UtcNow - _msp.LastActivityTime > TimeSpan.FromMilliseconds(300))
                    {
                        break;
                    }
                }
                Log($"[CLI] 线路空闲（距上次活动 {(DateTime.UtcNow - _msp.LastActivityTime).TotalMilliseconds:F0}ms）");

                Log("[CLI] 步骤1：进入 CLI 模式（发送 0x23，固定等待 1000ms）...");
                _msp.EnterCliMode();
                // A fixed delay, not a reply check. The banner that follows is discarded by
                // ResetCliBuffer and by the clearing below.
                await Task.Delay(1000);

                // 清空 MSP 接收缓冲区中 CLI 模式切换引发的残留数据
                // 防止 "Entering CLI Mode" 等文本被当作 MSP 帧解析导致连接断开
                _msp.ResetCliBuffer();

                // ---- Step 3: send "dump" command and wait for response ----
                dumpLines.Clear();
                // Clears everything captured during mode entry so the line count and the markers
                // reflect only the dump output.
                dumpReceived = false;
                lastLineTime = DateTime.UtcNow;

                Log($"[CLI] 步骤2：发送 dump 命令 (FirmwareVersion={_viewModel.FirmwareVersion})...");
                _msp.WriteRaw(System.Text.Encoding.ASCII.GetBytes("dump\n"));

                // Idle-based wait: keep waiting while lines keep coming; only give up
                // when the CLI goes silent for idleTimeout, or hits the overall hard cap.
                var timeout = TimeSpan.FromSeconds(90);       // hard cap
                var idleTimeout = TimeSpan.FromSeconds(8);    // silence = done
                var startTime = DateTime.UtcNow;

                // The loop exits as soon as the end marker completes tcs. If neither marker ever
                // arrives, dumpReceived stays false, so the idle branch never fires and only the
                // 90 s cap ends the wait.
                while (!tcs.Task.IsCompleted)
                {
                    await Task.Delay(500);
                    // Both values are TimeSpans despite their names; they are compared with the
                    // TimeSpan limits above.
                    var idleMs = (DateTime.UtcNow - lastLineTime);
                    var totalMs = (DateTime.UtcNow - startTime);

                    if (totalMs > timeout)
                    {
                        Log($"[CLI] dump 总超时: {timeout.TotalSeconds}s, lines={dumpLines.Count}, dumpReceived={dumpReceived}");
                        break;
                    }

                    // Idle timeout only kicks in once we've seen at least one real line
                    if (dumpReceived && idleMs > idleTimeout)
                    {
                        Log($"[CLI] dump 空闲超时: idle={idleMs.TotalSeconds:F1}s, lines={dumpLines.Count}");
                        break;
                    }
                }

                // ---- Step 5: exit CLI back to MSP mode ----
                // Prefer "exit noreboot" so FC keeps running (no reset, no DFU adoption yet,
                // BLE/flight state untouched). Fall back to plain "exit" for older firmware
                // that doesn't know the noreboot keyword.
                var exitCmd = SupportsExitNoReboot() ? "exit noreboot" : "exit";
                Log($"[CLI] 退出CLI模式（{exitCmd}）");
                _msp.WriteRaw(System.Text.Encoding.ASCII.GetBytes(exitCmd + "\n"));
                // Switches the local mode back to MSP right after writing, without waiting for the
                // controller to confirm.
                _msp.ForceExitCliMode();
                await Task.Delay(300);
            }
            finally
            {
                // Removed in a finally block so a throw inside the sequence can't leave the
                // handler appending to a list that is no longer used.
                _msp.CliTextReceived -= onCliText;
            }

            // For example, 9 captured lines count as a failure even if the end marker arrived. The
            // CLI has already been exited at this point either way.
            if (dumpLines.Count < 10)
            {
                Log($"[CLI] dump 获取失败：仅收到 {dumpLines.Count} 行，dumpReceived={dumpReceived}");
                return (null, null);
            }

            Log($"[CLI] dump 成功获取 {dumpLines.Count} 行");

            // === 提取 OSD 元素布局（MSP_OSD 216, API 1.46+） ===
            List<OsdElement> osdElements = new();
            try
            {
                // A failure here is only logged; the dump is still saved, just without the OSD
                // block.
                var osdData = await _msp.RequestMspDataAsync(216, 2000);
                if (osdData != null && osdData.Length > 0)
                {
                    osdElements = OsdElement.ParseFromMspPayload(osdData);
                    Log($"[OSD] 获取到 {osdElements.Count} 个元素, {osdElements.Count(e => e.IsVisible)} 个可见");
                }
            }
            catch (Exception ex)
            {
                Log($"[OSD] 获取OSD元素失败（非致命）: {ex.Message}");
            }

            // 写入系统临时目录 + CLI dump 文件末尾追加 OSD 布局注释
            var tempDir = LocalUserContext.TempDir;
            Directory.CreateDirectory(tempDir);
            // The name uses local time to the second, so two backups in the same second share a
            // path, and the later write replaces the earlier file.
            var tempFilePath = Path.Combine(tempDir, $"BTFL_cli_backup_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            // 如果有 OSD 数据，在 dump 末尾追加注释行
            var outputLines = new List<string>(dumpLines);
            if (osdElements.Count > 0)
            {
                outputLines.Add("");
                outputLines.Add("# === GARDETRO OSD ELEMENTS (MSP_OSD) ===");
                foreach (var elem in osdElements)
                {
                    // For example, ItemId 7 at X 2, Y 10 becomes "# OSDL 007 002 010 " followed by
                    // the display name. The lines start with "#", like the dump's own comment
                    // lines.
                    outputLines.Add($"# OSDL {elem.ItemId:D3} {elem.X:D3} {elem.Y:D3} {elem.DisplayName}");
                }
            }

            await File.WriteAllLinesAsync(tempFilePath, outputLines);

            // ---- Step 8: 解析 CLI dump ----
            var parser = new CliConfigParser();
            // The parser reads the file just written, OSD comment lines included, not the
            // in-memory lines.
            var config = parser.Parse(tempFilePath);

            // The caller owns the temp file and is responsible for deleting it.
            return (config, tempFilePath);
        }
    }
}
