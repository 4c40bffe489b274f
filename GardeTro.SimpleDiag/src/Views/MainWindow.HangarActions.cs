/*
 * Handles the hangar area of the main window, plus one read of the flight controller's receiver
 * settings. ReadReceiverConfigFromCliAsync pauses telemetry and drives the controller's CLI over
 * the MSP link. It then waits for the serial port to drop and come back, reconnects, restarts
 * telemetry and parses the key=value replies it collected. The click handlers load, edit and
 * delete aircraft, configs and blackbox records through a database context from CreateClientDb,
 * then refresh the view-model collections and start server sync. Selection and hover share the
 * selected aircraft and config borders and a map of saved backgrounds, so a selected card keeps
 * its highlight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GardeTro.SimpleDiag.Models;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using Comm = GardeTro.SimpleDiag.Comm;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// 通过 CLI 读取当前飞控的接收机配置（UART 协议 + SPI 协议 + SPI ID）。
    /// 前提：飞控已通过 MSP 连接。
    /// 仅读取，不写数据库。
    ///
    /// 流程：
    ///  1. 暂停遥测 → 发 # 进入 CLI 模式
    ///  2. 发 get rx_provider / get serialrx_provider / get rx_spi_protocol / get rx_spi_id
    ///  3. 收集 CLI 响应 → 提取键值对
    ///  4. exit 退出 CLI
    ///  5. 飞控重启 → 自动重连
    ///  6. 恢复遥测
    /// </summary>
    public async Task<ReceiverCliInfo?> ReadReceiverConfigFromCliAsync()
    {
        // Without a live MSP connection nothing is sent, and the caller gets null exactly as it
        // would for any other failure.
        if (_msp == null || !_msp.IsConnected)
            return null;

        // A zero-timeout wait makes a second concurrent call return null at once instead of
        // queuing behind the running read. Every later exit, including the early return null, goes
        // through the finally block that releases the lock.
        if (!await _rxReadLock.WaitAsync(0))
        {
            Log("[RX] 已有读取任务在进行中，跳过本次");
            return null;
        }

        // Filled by the OnCliText handler and read by the wait loop below. lastLineTime and
        // gotResponse drive the quiet-period exit of that loop.
        var lines = new List<string>();
        DateTime lastLineTime = DateTime.UtcNow;
        bool gotResponse = false;

        var doneTcs = new TaskCompletionSource<bool>();

        // Local event handler, so it can capture lines and the timing flags. It is detached in the
        // finally block, so it never outlives this call.
        void OnCliText(object? sender, string text)
        {
            // 跳过空行、命令回显、提示符
            var trimmed = (text ?? "").Trim();
            // Lines that are empty after trimming carry no data and would only reset the
            // quiet-period timer.
            if (string.IsNullOrWhiteSpace(trimmed))
                return;
            // 跳过命令回显（bfc 回显我们发的命令）
            if (trimmed.StartsWith("get ") || trimmed == "#" || trimmed == "exit" || trimmed == "dump")
                return;
            // 跳过提示符
            if (trimmed == "Entering CLI Mode, type 'exit' to return, or 'help'" ||
                trimmed.StartsWith("#"))
                return;

            // Only what survives the filters is kept. A reply such as "rx_provider = SBUS" is
            // stored trimmed and later split on its first '='.
            lines.Add(trimmed);
            lastLineTime = DateTime.UtcNow;
            gotResponse = true;
        }

        // Subscribed before "#" is sent, so that no reply can arrive unobserved. The replies to
        // "#" itself are discarded by the Clear below.
        _msp.CliTextReceived += OnCliText;

        try
        {
            // 1. 暂停遥测轮询（避免 MSP 和 CLI 冲突）
            StopTelemetry();

            // 2. 发 # 进入 CLI 模式
            _msp.SendCliCommand("#");
            // Gives the controller time to switch into CLI mode. Text received in this window is
            // dropped at step 3.
            await Task.Delay(300);

            // 3. 清空命令前的缓冲
            lines.Clear();
            // Resetting the flag matters as well as clearing the list: otherwise the wait loop
            // could exit on the timing of pre-command text.
            gotResponse = false;

            // 4. 发读取命令（只需读取，不写入）
            // get rx_provider   → 主接收机模式（NONE/SERIAL/IBUS/SBUS/...）
            // get serialrx_provider → UART 协议（CRSF/SBUS/SPEKTRUM/FPORT/...）
            // get rx_spi_protocol → SPI 协议 ID（数字）
            // get rx_spi_id     → SPI 绑定 ID（数字）
            _msp.SendCliCommand("get rx_provider");
            // The four commands are sent back to back without waiting, and the replies are matched
            // later by key, not by order.
            _msp.SendCliCommand("get serialrx_provider");
            _msp.SendCliCommand("get rx_spi_protocol");
            _msp.SendCliCommand("get rx_spi_id");

            // 5. 等待响应返回（超时 2 秒，收到响应即停止）
            var timeout = TimeSpan.FromSeconds(2);
            // Example: if the last reply arrives 0.6 s after the start, the first check past 1.1 s
            // breaks, at about 1.12 s. If nothing ever arrives, the loop runs the full 2 s.
            var startTime = DateTime.UtcNow;
            // This polls every 80 ms for at most 2 s. It leaves once lines have been collected and
            // none has arrived for 500 ms.
            while (DateTime.UtcNow - startTime < timeout)
            {
                // The 80 ms step sets how finely the 500 ms quiet period is detected.
                await Task.Delay(80);
                if (gotResponse && DateTime.UtcNow - lastLineTime > TimeSpan.FromMilliseconds(500))
                    break;
            }

            // 6. 退出 CLI
            _msp.SendCliCommand("exit");

            // 7. 等待飞控重启并重新枚举串口
            await Task.Delay(500);

            // With no selected port name, the port wait and the reconnect are skipped entirely,
            // and the method goes straight on to parse the collected lines.
            var portName = _viewModel.SelectedPort;
            if (!string.IsNullOrEmpty(portName))
            {
                Log($"[RX] exit CLI 后等待 {portName} 重新枚举...");

                // Phase 1: 等 COM 口先消失（FC 开始重启）
                bool portGone = false;
                // Polls up to 15 times at 200 ms, about 3 s, for the port to vanish. The logged
                // time is retry×200, so the first hit reports 0ms.
                for (int retry = 0; retry < 15; retry++)
                {
                    await Task.Delay(200);
                    if (!System.IO.Ports.SerialPort.GetPortNames().Contains(portName))
                    {
                        portGone = true;
                        Log($"[RX] {portName} 已消失（{retry * 200}ms），FC 正在重启...");
                        break;
                    }
                }

                // A port that never vanished is not treated as an error; the method still waits
                // for it to be present and reconnects.
                if (!portGone)
                {
                    Log($"[RX] {portName} 未消失，尝试直接重连...");
                }

                // Phase 2: 等 COM 口重新出现
                bool portReady = false;
                // Polls up to 30 times at 200 ms, about 6 s, for the port to be listed again. A
                // port that never vanished is found on the first check.
                for (int retry = 0; retry < 30; retry++)
                {
                    await Task.Delay(200);
                    if (System.IO.Ports.SerialPort.GetPortNames().Contains(portName))
                    {
                        portReady = true;
                        Log($"[RX] {portName} 已重新出现（{retry * 200}ms），开始重连...");
                        break;
                    }
                }

                if (!portReady)
                {
                    Log($"[RX] {portName} 在超时内未重新出现，需手动重连");
                    // This returns null even if CLI lines were collected. The finally block still
                    // restarts telemetry and releases the lock.
                    return null;
                }

                // Phase 3: 重置残留状态并重新连接
                _msp.ForceDisconnect();
                // ForceDisconnect runs before ConnectAutoAsync, so the reconnect starts from a
                // reset connection state. The short delay comes between the two.
                await Task.Delay(200);

                try
                {
                    // Reconnects at a fixed 115200 baud. On success the controller info is fetched
                    // again; a failure is only logged and does not stop the parse below.
                    var reconnectResult = await _msp.ConnectAutoAsync(portName, 115200);
                    if (reconnectResult.Success)
                    {
                        Log($"[RX] 重新连接 {portName} 成功");
                        await FetchFlightControllerInfoAsync();
                    }
                    else
                    {
                        Log($"[RX] 重新连接失败: {reconnectResult.ErrorMessage}");
                    }
                }
                catch (Exception ex)
                {
                    Log($"[RX] 重新连接异常: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception before parsing yields null. The finally block still runs, so telemetry
            // restarts and the lock is freed.
            Log($"[RX] 读取接收机配置失败: {ex.Message}");
            return null;
        }
        finally
        {
            // Runs on every path out of the try: the handler is detached, telemetry resumes and
            // the lock is released.
            _msp.CliTextReceived -= OnCliText;

            // 8. 恢复遥测轮询
            StartTelemetry();

            _rxReadLock.Release();
        }

        // An empty list means that every reply was filtered out or that none came in the wait
        // window.
        if (lines.Count == 0)
        {
            Log("[RX] 未收到任何 CLI 响应");
            return null;
        }

        // 9. 解析响应 → 键值对
        var info = new ReceiverCliInfo();

        // A key that appears more than once keeps its last value. Unknown keys are ignored.
        foreach (var line in lines)
        {
            var eqIdx = line.IndexOf('=');
            // Skips lines with no '=' (index -1) and lines that begin with '=' (index 0), since
            // neither has a key.
            if (eqIdx <= 0)
                continue;
            var key = line.Substring(0, eqIdx).Trim();
            var val = line.Substring(eqIdx + 1).Trim();

            switch (key)
            {
                case "rx_provider":
                    info.RxProvider = val;
                    break;
                case "serialrx_provider":
                    info.SerialRxProvider = val;
                    break;
                case "rx_spi_protocol":
                    // A non-numeric value leaves RxSpiProtocol at its default. "rx_spi_protocol =
                    // 5" gives 5.
                    if (int.TryParse(val, out var spp))
                        info.RxSpiProtocol = spp;
                    break;
                case "rx_spi_id":
                    if (int.TryParse(val, out var spid))
                        info.RxSpiId = spid;
                    break;
            }
        }

        // The null-coalescing text covers the string fields. The numeric fields print as-is.
        Log($"[RX] 读取到接收机配置: mode={info.RxProvider ?? "(空)"}, uart={info.SerialRxProvider ?? "(空)"}, spi={info.RxSpiProtocol}, spiId={info.RxSpiId}");
        return info;
    }

    #region 机库管理 UI 操作

    /// <summary>
    /// Looks up the aircraft tied to the connected controller by its HardwareId and skips
    /// soft-deleted rows. An empty HardwareId does nothing.
    /// </summary>
    private async void EditCurrentAircraft_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_viewModel.HardwareId))
            return;
        try
        {
            var db = CreateClientDb();
            if (db == null)
                return;
            // Loaded from the same context that saves later, so the dialog edits an entity this
            // context tracks.
            var aircraft = db.Aircrafts.FirstOrDefault(a => a.HardwareId == _viewModel.HardwareId && !a.IsDeleted);
            if (aircraft == null)
            {
                ShowToast("未找到此飞控关联的飞机记录", "warning");
                return;
            }

            var result = await EditAircraftDialog.ShowAsync(aircraft, this);
            if (result)
            {
                // The dialog's edits are saved first. Then SyncStatus is set to 0 and saved again
                // before server sync is fired for this id.
                db.Aircrafts.Update(aircraft);
                db.SaveChanges();
                aircraft.SyncStatus = 0;
                db.SaveChanges();
                DataSyncService.FireSyncAircraft(aircraft.AircraftId);
                // Unlike the selected-aircraft edit, this one also updates the connected
                // aircraft's name in the view model.
                _viewModel.CurrentAircraftName = aircraft.DisplayName;
                _selectedAircraft = aircraft;
                UpdateSelectedAircraftDisplay();
                RefreshHangarList();
                ShowToast($"飞机「{aircraft.DisplayName}」信息已更新", "success");
            }
        }
        catch (Exception ex)
        {
            ShowToast($"修改失败: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// Edits the card-selected aircraft. It re-reads the aircraft by id instead of editing the
    /// cached _selectedAircraft object.
    /// </summary>
    private async void EditSelectedAircraft_Click(object? sender, RoutedEventArgs e)
    {
        var aircraft = _selectedAircraft;
        if (aircraft == null) return;
        try
        {
            var db = CreateClientDb();
            if (db == null)
                return;
            // A record soft-deleted since it was selected is treated as missing.
            var fresh = db.Aircrafts.FirstOrDefault(a => a.AircraftId == aircraft.AircraftId && !a.IsDeleted);
            if (fresh == null)
            {
                ShowToast("飞机记录不存在", "warning");
                return;
            }

            var result = await EditAircraftDialog.ShowAsync(fresh, this);
            if (result)
            {
                db.Aircrafts.Update(fresh);
                db.SaveChanges();
                fresh.SyncStatus = 0;
                db.SaveChanges();
                DataSyncService.FireSyncAircraft(fresh.AircraftId);
                // The cached selection is replaced with the freshly edited entity, so the display
                // shows the new values.
                _selectedAircraft = fresh;
                UpdateSelectedAircraftDisplay();
                RefreshHangarList();
                ShowToast($"飞机「{fresh.DisplayName}」信息已更新", "success");
            }
        }
        catch (Exception ex)
        {
            ShowToast($"修改失败: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// Asks first, then deletes local files, then the aircraft row, and finally asks the server to
    /// delete in the background.
    /// </summary>
    private async void DeleteSelectedAircraft_Click(object? sender, RoutedEventArgs e)
    {
        var aircraft = _selectedAircraft;
        if (aircraft == null) return;

        // 确认删除
        var noConfirm = await GardeTro.UI.Dialogs.StandardConfirmDialog.ShowDeleteAsync(this,
            $"确定要删除飞机「{aircraft.DisplayName}」吗？\n\n这将同时删除：\n• 所有飞控配置记录\n• 所有黑盒子数据文件\n• 关联的本地文件\n\n此操作不可恢复！",
            "删除确认");
        // Nothing is touched unless the dialog returns true.
        if (!noConfirm) return;

        try
        {
            var db = CreateClientDb();
            if (db == null) return;

            // 获取飞机本地存储目录
            var shortId = LocalUserContext.ToShortId(aircraft.AircraftId);
            // Per-aircraft folder under the current data dir, named by the short form of the
            // aircraft id.
            var aircraftDir = System.IO.Path.Combine(LocalUserContext.CurrentDataDir, "aircrafts", shortId);

            // 获取待清理的黑盒子和配置记录
            var blackboxesList = db.BlackBoxes.Where(b => b.AircraftId == aircraft.AircraftId).ToList();
            var configsList = db.BfConfigs.Where(c => c.AircraftId == aircraft.AircraftId).ToList();

            // 清理黑盒子文件
            var localBlackboxDir = LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId);
            foreach (var blackbox in blackboxesList)
            {
                try
                {
                    // Here the file name is the full BlackBoxId plus ".bbl". Each delete sits in
                    // its own try, so one locked file does not stop the rest.
                    var filePath = System.IO.Path.Combine(localBlackboxDir, $"{blackbox.BlackBoxId}.bbl");
                    if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);
                }
                catch { }
            }

            // 清理配置文件
            var localConfigDir = LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId);
            foreach (var config in configsList)
            {
                try
                {
                    // Config files are named by ConfigId plus ".txt" under the per-aircraft config
                    // dir.
                    var filePath = System.IO.Path.Combine(localConfigDir, $"{config.ConfigId}.txt");
                    if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);
                }
                catch { }
            }

            // 删除飞机目录
            try
            {
                // Recursive delete of the whole aircraft folder. A failure here is swallowed so
                // the database row is still removed.
                if (System.IO.Directory.Exists(aircraftDir))
                    System.IO.Directory.Delete(aircraftDir, recursive: true);
            }
            catch { }

            // 删除数据库记录
            var aircraftId = aircraft.AircraftId;
            db.Aircrafts.Remove(aircraft);
            db.SaveChanges();

            _selectedAircraft = null;
            UpdateSelectedAircraftDisplay();
            RefreshHangarList();
            ShowToast($"飞机「{aircraft.DisplayName}」已删除", "success");

            // 后台删除服务端数据
            _ = Task.Run(async () =>
            {
                // Fire-and-forget: a failed server delete is swallowed, and the local delete
                // stands either way.
                try { await new GardeTro.Comm.Client.ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText()).DeleteAircraftAsync(aircraftId); } catch { }
            });
        }
        catch (Exception ex)
        {
            ShowToast($"删除失败: {ex.Message}", "error");
        }
    }

    /// <summary>右键菜单：编辑飞机（委托给现有的编辑方法）</summary>
    private void EditAircraftMenu_Click(object? sender, RoutedEventArgs e)
    {
        // The handlers are async void, so this call returns at their first await. Errors are
        // handled inside them.
        EditSelectedAircraft_Click(sender, e);
    }

    /// <summary>右键菜单：删除飞机（委托给现有的删除方法）</summary>
    private void DeleteAircraftMenu_Click(object? sender, RoutedEventArgs e)
    {
        DeleteSelectedAircraft_Click(sender, e);
    }

    /// <summary>
    /// Saves a card's background only on the first enter, so repeated enters cannot overwrite the
    /// saved brush with the hover brush.
    /// </summary>
    private void ListItem_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            if (!_originalBackgrounds.ContainsKey(border))
                _originalBackgrounds[border] = border.Background;
            border.Background = HoverBackgroundBrush;
        }
    }

    private void ListItem_PointerExited(object? sender, PointerEventArgs e)
    {
        // Only cards with a saved background are handled, so an exit without a matching enter
        // changes nothing.
        if (sender is Border border && _originalBackgrounds.TryGetValue(border, out var orig))
        {
            // A selected card keeps the hover brush as its selection background; only the saved
            // entry is dropped.
            if (border == _selectedAircraftBorder || border == _selectedConfigBorder)
                _originalBackgrounds.Remove(border);
            else
            {
                border.Background = orig;
                _originalBackgrounds.Remove(border);
            }
        }
    }

    /// <summary>
    /// 选中飞机：点击后恢复上一个卡片为默认背景，当前卡片变色并加边框
    /// </summary>
    private void SelectAircraft_Click(object? sender, PointerPressedEventArgs e)
    {
        // Any pointer button selects an aircraft here; the config handler below checks for the
        // left button.
        if (sender is Border border)
        {
            var aircraft = border.DataContext as AircraftRecord;
            if (aircraft != null)
            {
                // 恢复前一个选中的飞机卡片为默认
                if (_selectedAircraftBorder != null && _selectedAircraftBorder != border)
                {
                    _selectedAircraftBorder.Background = DefaultBackgroundBrush;
                    _selectedAircraftBorder.BorderBrush = DefaultBorderBrush;
                }
                _selectedAircraftBorder = border;

                border.Background = HoverBackgroundBrush;
                border.BorderBrush = SelectedBorderBrush;
                _selectedAircraft = aircraft;
                // The selection is stored both in the field and in the view model before the
                // config list is reloaded for it.
                _viewModel.SelectedAircraftId = aircraft.AircraftId;
                UpdateSelectedAircraftDisplay();
                LoadAircraftConfigs(aircraft.AircraftId);
                ShowToast($"已选择: {aircraft.DisplayName}", "info");
            }
        }
    }

    /// <summary>点击配置项：切换高亮 + 加载黑盒子列表</summary>
    private void SelectConfig_Click(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press selects a config, so a right click for a context menu keeps the
        // current selection.
        var props = e.GetCurrentPoint(sender as Visual).Properties;
        if (!props.IsLeftButtonPressed) return;

        if (sender is Border border)
        {
            var config = border.DataContext as BfConfigRecord;
            if (config != null)
            {
                // 恢复前一个选中的配置卡片为默认
                if (_selectedConfigBorder != null && _selectedConfigBorder != border)
                {
                    _selectedConfigBorder.Background = DefaultBackgroundBrush;
                    _selectedConfigBorder.BorderBrush = DefaultBorderBrush;
                }
                _selectedConfigBorder = border;

                border.Background = HoverBackgroundBrush;
                border.BorderBrush = SelectedBorderBrush;
                _viewModel.SelectedConfigId = config.ConfigId;
                // A config with no CraftName is titled "未命名".
                _viewModel.SelectedConfigTitle = $"配置 {config.FirmwareType} {config.FirmwareVersion} - {config.CraftName ?? "未命名"}";

                // Loading a config's blackboxes also makes the blackbox section visible.
                LoadConfigBlackboxes(config.ConfigId);
            }
        }
    }

    /// <summary>
    /// 配置卡片初始化：构建右键菜单
    /// </summary>
    private void ConfigCard_Initialized(object? sender, EventArgs e)
    {
        if (sender is Border border)
        {
            var config = border.DataContext as BfConfigRecord;
            // The menu is built against the aircraft selected at the moment the card is
            // initialized. With no aircraft selected, the card gets no menu.
            if (config == null) return;

            var aircraft = _selectedAircraft;
            if (aircraft == null) return;

            BuildConfigCardMenu(border, config, aircraft);
        }
    }

    /// <summary>
    /// 加载指定飞机的配置列表
    /// </summary>
    public void LoadAircraftConfigs(string aircraftId)
    {
        // 重建集合前先记住旧分数，查询结果没有分数时沿用旧值（避免 UI"清空"闪烁）
        var oldConfigScores = _viewModel.SelectedAircraftConfigs.ToDictionary(c => c.ConfigId, c => c.Score);

        // The lists are cleared and the blackbox section hidden before the query. If the context
        // is null, the config section is left visible and empty.
        _viewModel.SelectedAircraftConfigs.Clear();
        _viewModel.SelectedConfigBlackboxes.Clear();
        _viewModel.IsConfigSectionsVisible = true;
        _viewModel.IsBlackboxSectionsVisible = false;
        _viewModel.SelectedConfigTitle = "";

        try
        {
            var db = CreateClientDb();
            if (db == null)
                return;
            var configs = db.BfConfigs
                .Where(c => c.AircraftId == aircraftId)
                .OrderByDescending(c => c.UploadedAt)
                .ToList();
            // Score precedence: the queried value, then the previous value if the query has none,
            // then the last server push. Example: old 80 and queried null give 80; a pushed 90
            // then gives 90.
            foreach (var c in configs)
            {
                // 优先用本次查询的值；查询没值时退化到旧值
                if (c.Score == null && oldConfigScores.TryGetValue(c.ConfigId, out var oldScore))
                    c.Score = oldScore;
                // 如果有服务器推送的分数，用服务器值覆盖
                if (_lastScoreUpdate?.ConfigScores != null
                    && _lastScoreUpdate.ConfigScores.TryGetValue(c.ConfigId, out var sv))
                    c.Score = sv;
                _viewModel.SelectedAircraftConfigs.Add(c);
            }
            // 应用上一次收到的服务器推送（如果有）
            if (_lastScoreUpdate != null)
                ApplyServerScores(_lastScoreUpdate);
            _viewModel.IsConfigListEmpty = _viewModel.SelectedAircraftConfigs.Count == 0;
        }
        catch (Exception ex)
        {
            Log($"加载配置列表失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 加载指定配置的黑盒子列表
    /// </summary>
    public void LoadConfigBlackboxes(string configId)
    {
        // Cleared before the query, so on an error the list stays empty while the section's
        // visibility is unchanged.
        _viewModel.SelectedConfigBlackboxes.Clear();
        try
        {
            var db = CreateClientDb();
            if (db == null)
                return;
            var blackboxes = db.BlackBoxes.Where(b => b.BfConfigId == configId).OrderByDescending(b => b.UploadedAt).ToList();
            foreach (var b in blackboxes)
                _viewModel.SelectedConfigBlackboxes.Add(b);
            _viewModel.IsBlackboxListEmpty = _viewModel.SelectedConfigBlackboxes.Count == 0;
            // The section is shown only after a successful query, even when no blackboxes are
            // found.
            _viewModel.IsBlackboxSectionsVisible = true;
        }
        catch (Exception ex)
        {
            Log($"加载黑盒子列表失败: {ex.Message}");
        }
    }

    /// <summary>右键菜单：查看飞机详情（委托给现有详情弹窗）</summary>
    private async void ViewAircraftDetail_Click(object? sender, RoutedEventArgs e)
    {
        // Takes the aircraft from the sender, while ViewAircraftDetailMenu_Click below uses
        // _selectedAircraft.
        var aircraft = GetContextAircraft(sender);
        if (aircraft == null) return;
        try { await ShowAircraftDetailDialogAsync(aircraft); }
        catch (Exception ex) { ShowToast($"打开详情失败: {ex.Message}", "error"); }
    }

    /// <summary>
    /// 初始化"我的机库" - 飞机卡片右键菜单
    /// </summary>
    private void InitAircraftContextMenu()
    {
        var menu = GardeTro.UI.Controls.StandardContextMenu.Create()
            .AddItem("查看详情", "📋", ViewAircraftDetailMenu_Click)
            .AddItem("飞机配置", "⚙️", ViewAircraftConfigMenu_Click)
            .AddItem("导入配置", "📥", ImportLocalConfigMenu_Click)
            .AddSeparator()
            .AddItem("编辑", "✏️", EditAircraftMenu_Click)
            .AddItem("删除", "🗑️", DeleteAircraftMenu_Click, isDanger: true)
            .Build();
        // The menu is registered in the window's Resources under this key, so it is found by name
        // rather than attached here.
        Resources["AircraftContextMenu"] = menu;
    }

    /// <summary>
    /// 初始化黑盒子列表的右键菜单：查看数据 + 编辑 + 删除
    /// </summary>
    private void InitBlackboxContextMenu()
    {
        var menu = GardeTro.UI.Controls.StandardContextMenu.Create()
            .AddItem("查看数据", "📊", ViewBlackboxDataMenu_Click)
            .AddSeparator()
            .AddItem("编辑", "✏️", EditBlackboxMenu_Click)
            .AddItem("删除", "🗑️", DeleteBlackboxMenu_Click, isDanger: true)
            .Build();

        // Stored the same way under its own key.
        Resources["BlackboxContextMenu"] = menu;
    }

    /// <summary>黑盒子列表项 - 记录右键点击的项目（用于上下文菜单事件）</summary>
    private void BlackboxListItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a right press records the item, so the menu handlers act on the card that was
        // right-clicked last.
        if (e.GetCurrentPoint(sender as Control).Properties.IsRightButtonPressed)
        {
            if (sender is Border border)
            {
                var blackbox = border.DataContext as BlackBoxRecord;
                if (blackbox != null)
                    _contextMenuBlackbox = blackbox;
            }
        }
    }

    /// <summary>黑盒子右键菜单: 查看数据（直接打开飞行窗口并选中）</summary>
    private async void ViewBlackboxDataMenu_Click(object? sender, RoutedEventArgs e)
    {
        // Works on the record from the last right click, not on a selection.
        var blackbox = _contextMenuBlackbox;
        if (blackbox == null) { ShowToast("无法获取黑盒子数据", "warning"); return; }
        var localDir = LocalUserContext.GetLocalBlackboxesDir(blackbox.AircraftId);
        // The file is named by the short blackbox id plus its FileFormat as the extension.
        var fileName = LocalUserContext.ToShortId(blackbox.BlackBoxId) + "." + blackbox.FileFormat;
        var path = System.IO.Path.Combine(localDir, fileName);
        if (!File.Exists(path)) { ShowToast($"黑盒文件不存在: {fileName}", "error"); return; }
        // Navigation comes before loading so the file opens in the blackbox view.
        OnNavigationRequested("blackbox");
        await LoadBlackboxFileAsync(path);
    }

    /// <summary>黑盒子右键菜单: 编辑</summary>
    private async void EditBlackboxMenu_Click(object? sender, RoutedEventArgs e)
    {
        var blackbox = _contextMenuBlackbox;
        if (blackbox == null) { ShowToast("无法获取黑盒子数据", "warning"); return; }
        try
        {
            var db = CreateClientDb();
            if (db == null) return;
            // 重新从 DB 获取最新数据
            var freshBlackbox = db.BlackBoxes.FirstOrDefault(b => b.BlackBoxId == blackbox.BlackBoxId);
            if (freshBlackbox == null) { ShowToast("黑盒子记录不存在", "error"); return; }

            var result = await EditBlackboxDialog.ShowAsync(freshBlackbox, this);
            if (result)
            {
                // The dialog's edits and the reset SyncStatus are saved in one call before the
                // push is tried.
                freshBlackbox.SyncStatus = 0;
                db.SaveChanges();

                try
                {
                    var pushClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                    var pushService = new DataSyncService(pushClient);
                    await pushService.SyncOneBlackboxAsync(freshBlackbox.BlackBoxId);
                    ShowToast("黑盒子信息已更新并同步到服务器", "success");
                }
                catch (Exception syncEx)
                {
                    FileLogger.LogException(syncEx, "EditBlackbox.Sync");
                    // The local save stands even if the push throws; the exception is logged and
                    // only a warning is shown.
                    ShowToast("黑盒子信息已保存到本地，但同步失败，稍后将自动重试", "warning");
                }
                // The list is reloaded from the selected config's id. With none selected, the
                // list is not refreshed.
                var configId = _viewModel.SelectedConfigId;
                if (configId != null)
                    LoadConfigBlackboxes(configId);
            }
        }
        catch (Exception ex) { ShowToast($"编辑失败: {ex.Message}", "error"); }
    }

    /// <summary>黑盒子右键菜单: 删除</summary>
    private async void DeleteBlackboxMenu_Click(object? sender, RoutedEventArgs e)
    {
        var blackbox = _contextMenuBlackbox;
        if (blackbox == null) { ShowToast("无法获取黑盒子数据", "warning"); return; }
        var deleteConfirm = await GardeTro.UI.Dialogs.StandardConfirmDialog.ShowDeleteAsync(this,
            "确定要删除此黑盒子记录吗？\n\nID: " + LocalUserContext.ToShortId(blackbox.BlackBoxId) +
            "\n格式: " + blackbox.FileFormat + "\n时长: " + blackbox.DurationMs?.ToString("F0") + "ms" +
            "\n\n此操作不可恢复！",
            "删除黑盒子记录");
        // The file and the record are removed only after the user confirms.
        if (!deleteConfirm) return;
        try
        {
            var db = CreateClientDb();
            if (db == null) return;
            // 删除本地文件
            var localDir = LocalUserContext.GetLocalBlackboxesDir(blackbox.AircraftId);
            var fileName = LocalUserContext.ToShortId(blackbox.BlackBoxId) + "." + blackbox.FileFormat;
            var filePath = System.IO.Path.Combine(localDir, fileName);
            if (File.Exists(filePath))
            {
                // File delete errors are ignored so the record is still removed.
                try { File.Delete(filePath); }
                catch { }
            }
            // 删除数据库记录
            var existing = db.BlackBoxes.Find(blackbox.BlackBoxId);
            // Find may return null if the record is already gone; the list is refreshed either
            // way.
            if (existing != null)
            {
                db.BlackBoxes.Remove(existing);
                db.SaveChanges();
            }
            // 刷新黑盒子列表
            var configId = _viewModel.SelectedConfigId;
            if (configId != null)
                LoadConfigBlackboxes(configId);
            ShowToast("黑盒子记录已删除", "success");
        }
        catch (Exception ex) { ShowToast($"删除失败: {ex.Message}", "error"); }
    }

    /// <summary>右键菜单：查看飞机详情（委托给现有详情弹窗）</summary>
    private async void ViewAircraftDetailMenu_Click(object? sender, RoutedEventArgs e)
    {
        // Uses the selected aircraft, unlike ViewAircraftDetail_Click above.
        var aircraft = _selectedAircraft;
        if (aircraft == null) return;
        try { await ShowAircraftDetailDialogAsync(aircraft); }
        catch (Exception ex) { ShowToast($"打开详情失败: {ex.Message}", "error"); }
    }

    /// <summary>右键菜单：打开飞机配置列表弹窗（委托给现有弹窗方法）</summary>
    private void ViewAircraftConfigMenu_Click(object? sender, RoutedEventArgs e)
    {
        var aircraft = _selectedAircraft;
        if (aircraft == null) return;
        // Opens the dialog without awaiting it; this handler stays synchronous.
        ShowAircraftConfigListDialog(aircraft);
    }

    #endregion
}
