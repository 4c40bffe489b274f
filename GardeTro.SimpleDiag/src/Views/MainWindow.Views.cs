/*
 * Handles the main window's link to the flight controller: it rescans serial ports every two
 * seconds, notices when the connected port disappears, and reconnects automatically when a lost
 * port returns. After a connection it queries the API version, identity, board, UID, analog and
 * receiver data. Every MSP reply is turned into view-model text on the UI thread. The timers and
 * every MSP event handler here post their work through Dispatcher.UIThread.Post before touching
 * _viewModel. The file also restores a saved CLI configuration file to the controller and reads
 * the pilot name in a short CLI session guarded by _cliOperationLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.Models;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.SimpleDiag.Views
{
    public partial class MainWindow : Window
    {
        #region 配置页面方法

        /// <summary>
        /// Restores a saved configuration by replaying its CLI lines into the connected controller
        /// and saving. It gives up early with a toast when there is no link, when the file is
        /// missing, or when the file has no usable commands.
        /// </summary>
        public async Task RestoreConfigToFcAsync(GardeTro.Comm.Client.Data.BfConfigRecord cfg, GardeTro.Comm.Client.Data.AircraftRecord aircraft)
        {
            if (_msp == null || !_msp.IsConnected)
            {
                ShowToast("飞控未连接", "warning");
                return;
            }

            var fcHardwareId = _viewModel.HardwareId;
            // The aircraft check runs only when both hardware IDs are known, and it ignores case.
            // If either ID is empty, the restore goes ahead without asking.
            if (!string.IsNullOrEmpty(fcHardwareId) && !string.IsNullOrEmpty(aircraft.HardwareId)
                && !string.Equals(fcHardwareId, aircraft.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                // When CraftName is null, the creation time labels the config, e.g. "2024-03-01
                // 14:05".
                var configName = cfg.CraftName ?? cfg.CreatedAt.ToString("yyyy-MM-dd HH:mm");
                var confirm = await GardeTro.UI.Dialogs.StandardConfirmDialog.ShowAsync(
                    this,
                    $"当前连接的飞机与配置「{configName}」所属飞机不是同一架。\n\n" +
                    $"连接飞机: {_viewModel.CraftName}\n" +
                    $"配置所属: {aircraft.DisplayName}\n\n" +
                    "强制恢复可能导致参数不匹配，确定要继续吗？",
                    "恢复配置确认");
                // If the user declines the dialog, nothing is written and no UI state has been
                // changed yet.
                if (!confirm) return;
            }
            var aircraftId = aircraft.AircraftId;

            // 确定配置文件路径：飞机目录/configs/{configId短ID}.txt
            var configShortId = LocalUserContext.ToShortId(cfg.ConfigId);
            // The file is looked up under the aircraft's own configs folder, named by the short
            // form of the config ID plus ".txt".
            var cfgDir = LocalUserContext.GetLocalConfigsDir(aircraftId);
            var configPath = System.IO.Path.Combine(cfgDir, configShortId + ".txt");
            if (!System.IO.File.Exists(configPath))
            {
                ShowToast("配置文件不存在", "error");
                return;
            }

            // 读取配置文件中所有 set 命令
            var lines = System.IO.File.ReadAllLines(configPath);
            var allCommands = new List<string>();
            // The lines keep their order in the file, so a "profile 1" line still comes before the
            // set lines that belong to that profile. Blank lines, "#" comments and all other
            // commands (for example "save" or "defaults") are dropped.
            foreach (var raw in lines)
            {
                var cmd = raw.Trim();
                if (string.IsNullOrEmpty(cmd) || cmd.StartsWith("#")) continue;
                // 只处理 set / aux / rxfail 命令（飞控参数），以及按原顺序切换的 profile / rateprofile
                if (cmd.StartsWith("set ") || cmd.StartsWith("aux ") || cmd.StartsWith("rxfail ")
                    || cmd.StartsWith("profile ") || cmd.StartsWith("rateprofile "))
                {
                    allCommands.Add(cmd);
                }
            }
            // If only comments or unsupported commands remain, the restore stops before CLI mode
            // is touched.
            if (allCommands.Count == 0)
            {
                ShowToast("无可恢复的配置命令", "warning");
                return;
            }

            // 短配置（≤2 条）跳过进度条，直接状态文字提示
            var showProgress = allCommands.Count > 2;
            // With three or more commands, the progress panel shows the count and percentage. With
            // one or two, only the status line changes.
            if (showProgress)
            {
                _viewModel.IsWriting = true;
                _viewModel.WriteProgressText = $"正在恢复配置… 0/{allCommands.Count}";
                _viewModel.WriteProgressPercent = 0;
            }
            else
            {
                _viewModel.StatusText = $"正在恢复配置… 0/{allCommands.Count}";
            }
            // _isPaused stays raised for the whole write. The finally block clears it whatever the
            // outcome, including cancellation and errors.
            _isPaused = true;

            try
            {
                // Reports the number of commands sent so far. For example, 45 of 180 gives
                // "45/180" and 25%. On the status-line path, text updates only on multiples of ten
                // or on the final count.
                var progress = new Progress<int>(sent =>
                {
                    if (showProgress)
                    {
                        _viewModel.WriteProgressText = $"正在恢复配置… {sent}/{allCommands.Count}";
                        _viewModel.WriteProgressPercent = (double)sent / allCommands.Count * 100;
                    }
                    else if (sent % 10 == 0 || sent == allCommands.Count)
                    {
                        _viewModel.StatusText = $"正在恢复配置… {sent}/{allCommands.Count}";
                    }
                });

                // WriteCliConfigAsync 逐条写入后 save 保存（它不加载 defaults）
                var (success, failedCount) = await _msp.WriteCliConfigAsync(
                    allCommands, save: true, progress: progress);

                // The panel switches to 100% and the saving text once WriteCliConfigAsync returns.
                // Just after that, StatusText is set to the finished message.
                if (showProgress)
                {
                    _viewModel.WriteProgressText = "正在保存配置…";
                    _viewModel.WriteProgressPercent = 100;
                }
                else
                {
                    _viewModel.StatusText = "正在保存…";
                }

                _viewModel.StatusText = "配置已恢复";
                // The toast adds the failure count only when some commands failed. For example,
                // 178 successes and 2 failures give "成功恢复 178 条配置并保存到飞控（2 条失败）".
                ShowToast($"成功恢复 {success} 条配置并保存到飞控" +
                    (failedCount > 0 ? $"（{failedCount} 条失败）" : ""),
                    "success");
                // The success text stays for three seconds. After that it is reset to "已连接" only
                // if the link is still up, so a disconnect message that arrived meanwhile is not
                // overwritten.
                await Task.Delay(3000);  // 等待消息可见后重置
                if (_viewModel.IsConnected) _viewModel.StatusText = "已连接";
            }
            catch (OperationCanceledException)
            {
                _viewModel.StatusText = "配置恢复已取消";
                // Both failure paths force the client out of CLI mode, so later MSP traffic is not
                // treated as CLI text.
                _msp.ForceExitCliMode();
            }
            catch (Exception ex)
            {
                _viewModel.StatusText = "配置恢复失败";
                _msp.ForceExitCliMode();
                ShowToast($"恢复配置失败: {ex.Message}", "error");
            }
            finally
            {
                _isPaused = false;
                if (showProgress)
                {
                    _viewModel.IsWriting = false;
                    _viewModel.WriteProgressText = "";
                }
            }
        }

        /// <summary>
        /// Decides whether a CLI line belongs to a named group of settings. The setting name is the
        /// text before "=" when "=" is not at index 0, otherwise the whole line, lower-cased. The
        /// key is the first word of that name. For example, "set gyro_lpf1_static_hz = 250" gives
        /// the name "set gyro_lpf1_static_hz" and the key "set". That line matches both Filter (it
        /// contains gyro_) and Basic (it starts with "set gyro").
        /// </summary>
        private static bool MatchesSection(string line, string section)
        {
            if (section == "All") return true;
            var nameLower = line.Substring(0, Math.Min(line.Length, line.IndexOf('=') > 0 ? line.IndexOf('=') : line.Length))
                .TrimEnd().ToLowerInvariant().TrimEnd();
            var key = nameLower.Split(' ')[0].Trim();

            // OSD is the only group that does not require a set command, and it leaves out
            // osd_position lines. "All" and any unknown section name match every line.
            return section switch
            {
                "PID" => key == "set" && nameLower.Contains("pid"),
                "Rate" => key == "set" && nameLower.Contains("rate"),
                "Filter" => key == "set" && (nameLower.Contains("filter") || nameLower.Contains("dyn_") || nameLower.Contains("gyro_")),
                "OSD" => nameLower.Contains("osd_") && !nameLower.Contains("osd_position"),
                "Basic" => key == "set" && (nameLower.StartsWith("set name") || nameLower.StartsWith("set craft_name")
                    || nameLower.StartsWith("set vbat") || nameLower.StartsWith("set min_voltage")
                    || nameLower.StartsWith("set motor") || nameLower.StartsWith("set battery")
                    || nameLower.StartsWith("set current_") || nameLower.StartsWith("set gyro")
                    || nameLower.StartsWith("set acc_") || nameLower.StartsWith("set align_board")
                    || nameLower.StartsWith("set yaw_motors") || nameLower.StartsWith("set led")),
                _ => true,
            };
        }
        #endregion

        /// <summary>
        /// Uses binary units with one decimal place. For example, 1023 gives "1023 B", 1536 gives
        /// "1.5 KB", and 5,242,880 gives "5.0 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1024.0 / 1024.0:F1} MB";
        }

        /// <summary>
        /// Opens the local SQLite client database, creating the user's data folder first. Any
        /// failure, in the folder or in building the context, returns null, so callers must check
        /// for null. The caller owns and disposes the returned context.
        /// </summary>
        public static GardeTro.Comm.Client.Data.ClientDbContext? CreateClientDb()
        {
            try
            {
                Directory.CreateDirectory(LocalUserContext.CurrentDataDir);
                var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<GardeTro.Comm.Client.Data.ClientDbContext>()
                    .UseSqlite($"Data Source={LocalUserContext.ClientDbPath}")
                    .Options;
                return new GardeTro.Comm.Client.Data.ClientDbContext(options);
            }
            catch { return null; }
        }

        #region 通信方法

        /// <summary>
        /// Rebuilds the bound port list from the client's current scan. When no port is selected,
        /// the first port is picked. When the selected port has vanished, the first remaining port
        /// or null is picked.
        /// </summary>
        private void RefreshPorts()
        {
            if (_msp == null) return;
            var ports = _msp.GetAvailablePorts();
            // The old list is copied before the collection is replaced, so the change check below
            // compares with the previous scan.
            var oldPorts = _viewModel.AvailablePorts?.ToList() ?? new List<string>();
            _viewModel.AvailablePorts = new System.Collections.ObjectModel.ObservableCollection<string>(ports);
            // 自动选中第一个串口
            if (ports.Length > 0 && _viewModel.SelectedPort == null)
                _viewModel.SelectedPort = ports[0];
            // 如果当前选中的串口已消失，重置
            else if (_viewModel.SelectedPort != null && !ports.Contains(_viewModel.SelectedPort))
                _viewModel.SelectedPort = ports.Length > 0 ? ports[0] : null;

            // 仅当串口列表变化时才写日志，避免每 2s 刷屏
            if (!oldPorts.SequenceEqual(ports))
            {
                Log($"串口列表已更新: {ports.Length} 个串口" +
                    (ports.Length > 0 ? " [" + string.Join(", ", ports) + "]" : ""));
            }
        }

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so each tick's whole body
        /// is posted to the UI thread.
        /// </summary>
        private void StartPortScanTimer()
        {
            _portScanTimer = new System.Timers.Timer(2000); // 每 2 秒扫描一次
            _portScanTimer.Elapsed += (s, e) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // 检查当前连接的端口是否消失（数据线被拔出）
                    if (_viewModel.IsConnected && _msp != null)
                    {
                        var removedReason = (string?)null;
                        bool port_missing = false;

                        if (_viewModel.SelectedPort != null)
                        {
                            var availablePorts = _msp.GetAvailablePorts();
                            if (!availablePorts.Contains(_viewModel.SelectedPort))
                            {
                                removedReason = $"串口 {_viewModel.SelectedPort} 已从系统消失（数据线被拔出）";
                                port_missing = true;
                            }
                        }

                        if (port_missing)
                        {
                            Log($"检测到断开: {removedReason}");
                            // This teardown follows the same steps as Msp_UnexpectedDisconnected:
                            // mark the link down, stop telemetry and the connection clock, clear
                            // registration, notify the user and refresh the hangar list.
                            _msp.ForceDisconnect();
                            UpdateConnectionStatus(false);
                            StopTelemetry();
                            _connectionTimer?.Stop();
                            _viewModel.IsCurrentAircraftRegistered = false;
                            ShowToast(removedReason ?? "数据线已断开", "warning");
                            RefreshHangarList();
                        }
                    }

                    // The ports are rescanned before the reconnect check, so the check sees this
                    // tick's list rather than the one from two seconds ago.
                    RefreshPorts();

                    // 自动重连: the link was lost without the user's 断开 and its port is back.
                    if (_viewModel.AutoReconnect && !_viewModel.IsConnected && _reconnectPort != null
                        && _viewModel.AvailablePorts.Contains(_reconnectPort))
                    {
                        _viewModel.SelectedPort = _reconnectPort;
                        _ = ConnectFlightControllerAsync();
                    }
                });
            };
            _portScanTimer.Start();
        }

        /// <summary>
        /// Keeps the button text, status text and colour in step with the link state. A disconnect
        /// also resets the receiver fields, so stale details from the previous controller are not
        /// shown.
        /// </summary>
        public void UpdateConnectionStatus(bool connected)
        {
            _viewModel.IsConnected = connected;
            _viewModel.ConnectButtonText = connected ? "断开" : "连接";

            if (connected)
            {
                _viewModel.ConnectionStatus = "已连接: " + _viewModel.SelectedPort;
                _viewModel.StatusColor = new SolidColorBrush(Color.Parse("#00ff88"));
            }
            else
            {
                _viewModel.ConnectionStatus = "未连接";
                _viewModel.StatusColor = new SolidColorBrush(Color.Parse("#ff4757"));
                _viewModel.ReceiverModeDisplay = "未检测";
                _viewModel.ReceiverProtocolDisplay = "未检测";
                _viewModel.ReceiverProtocolSummary = "";
            }
        }

        private async void ConnectionStatusButton_Click(object? sender, RoutedEventArgs e)
        {
            await ConnectFlightControllerAsync();
        }

        /// <summary>
        /// Reads the receiver setup through the CLI and shows its mode, protocol and summary. An
        /// unidentified or null result shows "未配置". An exception is only logged and leaves the
        /// current display unchanged.
        /// </summary>
        private async Task AutoDetectReceiverInfoAsync()
        {
            if (_msp == null || !_msp.IsConnected) return;
            try
            {
                Log("[RX] 自动检测接收机配置...");
                var cliInfo = await ReadReceiverConfigFromCliAsync();

                if (cliInfo != null && cliInfo.IsIdentified)
                {
                    _viewModel.ReceiverModeDisplay = cliInfo.ModeDisplayName;
                    _viewModel.ReceiverProtocolDisplay = cliInfo.ProtocolDisplayName;
                    _viewModel.ReceiverProtocolSummary = cliInfo.ShortSummary;
                    Log($"[RX] 检测到接收机: {cliInfo.ShortSummary}");
                }
                else
                {
                    _viewModel.ReceiverModeDisplay = "未配置";
                    _viewModel.ReceiverProtocolDisplay = "--";
                    _viewModel.ReceiverProtocolSummary = "";
                    Log("[RX] 飞控未配置接收机（rx_provider 为空）");
                }
            }
            catch (Exception ex)
            {
                Log($"[RX] 自动检测失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs after connecting. The API version is awaited first and stored only when at least
        /// three bytes come back.
        /// </summary>
        public async Task FetchFlightControllerInfoAsync()
        {
            if (_msp == null || !_msp.IsConnected) return;
            try
            {
                // 连接后第一步：询问 API 协议版本
                var apiResult = await _msp.RequestMspDataAsync(1, 2000); // MSP_API_VERSION
                if (apiResult != null && apiResult.Length >= 3)
                {
                    _mspApiVersion = new System.Version(apiResult[0], apiResult[1], apiResult[2]);
                    Log($"[MSP] 协议版本: {_mspApiVersion}");
                }

                // 请求所有连接初始化需要的数据
                _msp.SendMspCommand(2);  // FC_VARIANT
                _msp.SendMspCommand(3);  // FC_VERSION
                _msp.SendMspCommand(4);  // BOARD_INFO
                _msp.SendMspCommand(5);  // BUILD_INFO
                _msp.SendMspCommand(160); // UID
                _msp.SendMspCommand(110); // ANALOG (VBat/Current)
                _msp.SendMspCommand(150); // STATUS_EX (CycleTime/CPU/ACTIVE PID)
                _msp.SendMspCommand(10); // NAME

                // 读取接收机配置 MSP_RX_CONFIG
                var rxConfig = await _msp.RequestMspDataAsync(44, 1000);
                // An empty or null reply leaves the receiver fields as they were and only logs the
                // miss.
                if (rxConfig != null && rxConfig.Length > 0)
                    ParseRxConfig(rxConfig);
                else
                    Log("[RX] MSP_RX_CONFIG 无响应");

                // 连接成功后标记时间
                await Task.Delay(500);
                // The connection clock starts half a second after the requests go out.
                _connectionStartTime = DateTime.Now;

                // 启动连接计时器，每秒更新 (the previous read's timer is stopped first)
                _connectionTimer?.Dispose();
                _connectionTimer = new System.Timers.Timer(1000);
                _connectionTimer.Elapsed += (s, ev) =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        var elapsed = DateTime.Now - _connectionStartTime;
                        // Each tick overwrites StatusText with the elapsed time, e.g. "连接时间:
                        // 00:12:07".
                        _viewModel.StatusText = $"连接时间: {elapsed:hh\\:mm\\:ss}";
                    });
                };
                _connectionTimer.Start();
            }
            catch (Exception ex)
            {
                Log($"读取飞控信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Decodes the receiver type from the MSP_RX_CONFIG reply. A non-zero SPI protocol byte
        /// takes precedence over the serial provider byte. If the payload has 16 bytes or fewer,
        /// the SPI byte counts as 0.
        /// </summary>
        private void ParseRxConfig(byte[] payload)
        {
            // MSP_RX_CONFIG payload:
            // [0] rxProvider       (byte) = ReceiverType 枚举
            // [16] rxSpiProtocol   (u8)   = SPI 子枚举
            byte providerByte = payload[0];
            byte spiProto = payload.Length > 16 ? payload[16] : (byte)0;

            string mode, proto;

            if (spiProto > 0)
            {
                mode = "SPI 总线";
                // iNav SPI 子协议 (rx_serial.h: rxSpiProtocol)
                proto = spiProto switch
                {
                    0 => "NRF24_V202_250K",   // RX_SPI_NRF24_V202_250K
                    1 => "NRF24_V202_1M",     // RX_SPI_NRF24_V202_1M
                    2 => "NRF24_SYMA_X",      // RX_SPI_NRF24_SYMA_X
                    3 => "NRF24_SYMA_X5C",    // RX_SPI_NRF24_SYMA_X5C
                    4 => "NRF24_CX10",        // RX_SPI_NRF24_CX10
                    5 => "CX10A",             // RX_SPI_CX10A
                    6 => "NRF24_H8_3D",       // RX_SPI_NRF24_H8_3D
                    7 => "NRF24_INAV",        // RX_SPI_NRF24_INAV
                    8 => "FRSKY_D",           // RX_SPI_FRSKY_D (bind)
                    9 => "FRSKY_X",           // RX_SPI_FRSKY_X (bind)
                    10 => "A7105_FLYSKY",     // RX_SPI_A7105_FLYSKY (bind)
                    11 => "A7105_FLYSKY_2A",  // RX_SPI_A7105_FLYSKY_2A (bind)
                    12 => "NRF24_KN",         // RX_SPI_NRF24_KN (bind)
                    13 => "SFHSS",            // RX_SPI_SFHSS (bind)
                    14 => "SPEKTRUM",         // RX_SPI_SPEKTRUM (bind)
                    15 => "FRSKY_X_LBT",      // RX_SPI_FRSKY_X_LBT (bind)
                    16 => "REDPINE",          // RX_SPI_REDPINE (bind)
                    17 => "FRSKY_X_V2",       // RX_SPI_FRSKY_X_V2 (bind)
                    18 => "FRSKY_X_LBT_V2",   // RX_SPI_FRSKY_X_LBT_V2 (bind)
                    19 => "EXPRESSLRS",       // RX_SPI_EXPRESSLRS (bind)
                    _  => $"SPI_{spiProto}"
                };
            }
            else if (providerByte > 0)
            {
                // Serial provider codes are mapped to protocol names, and unknown codes keep their
                // number. For example, payload[0] = 9 with no SPI byte gives the summary "串口 ·
                // CRSF".
                mode = "串口";
                proto = providerByte switch
                {
                    1 => "SPEKTRUM2048",
                    2 => "SBUS",
                    3 => "SUMD",
                    4 => "SUMH",
                    5 => "XBUS_MODE_B",
                    6 => "XBUS_MODE_B_RJ01",
                    7 => "IBUS",
                    8 => "JETIEXBUS",
                    9 => "CRSF",
                    10 => "SRXL",
                    11 => "CUSTOM",
                    12 => "FPort",
                    13 => "SRXL2",
                    14 => "GHST",
                    15 => "MAVLINK",
                    _  => $"PROVIDER_{providerByte}"
                };
            }
            else
            {
                // Both bytes zero means no receiver is configured.
                mode = "未配置";
                proto = "--";
            }

            _viewModel.ReceiverModeDisplay = mode;
            _viewModel.ReceiverProtocolDisplay = proto;
            _viewModel.ReceiverProtocolSummary = $"{mode} · {proto}";
            Log($"[RX] MSP_RX_CONFIG 解析: mode={mode}, proto={proto} (rawProvider={providerByte}, spi={spiProto})");
        }

        /// <summary>
        /// Runs on the client's receive path and posts the whole decode to the UI thread. Each case
        /// first checks the payload length, so a short reply is ignored instead of throwing.
        /// </summary>
        private void Msp_MessageReceived(object? sender, MspMessage e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                switch (e.Function)
                {
                    case 1: // MSP_API_VERSION
                        if (e.Payload.Length >= 3)
                            _mspApiVersion = new System.Version(e.Payload[0], e.Payload[1], e.Payload[2]);
                        break;
                    case 2: // FC_VARIANT (0x02) - 识别名
                        if (e.Payload.Length >= 4)
                        {
                            // The variant is the first four ASCII bytes, trimmed.
                            _viewModel.FirmwareVariant = Encoding.ASCII.GetString(e.Payload, 0, 4).Trim();
                            _viewModel.FirmwareVariantDisplay = "识别名：" + _viewModel.FirmwareVariant;
                        }
                        break;

                    case 3: // FC_VERSION (0x03) - 版本号
                        if (e.Payload.Length >= 3)
                        {
                            byte maj = e.Payload[0];
                            // A first byte below 10 is shown as "vMAJ.MIN.PATCH", e.g. {4,5,1}
                            // gives "v4.5.1". Otherwise, byte 3 gives the length of a text
                            // version, which is used only if it fits inside the payload.
                            if (maj < 10)
                            {
                                // 数字格式: MAJ.MIN.PATCH（通用格式）
                                _viewModel.FirmwareVersion = $"v{maj}.{e.Payload[1]}.{e.Payload[2]}";
                            }
                            else if (e.Payload.Length >= 4)
                            {
                                // 日历格式: MAJ.MIN.PATCH + 字符串（日历版本或自定义名）
                                int pos = 3;
                                int len = e.Payload[pos]; pos++;
                                if (pos + len <= e.Payload.Length)
                                {
                                    var verStr = Encoding.ASCII.GetString(e.Payload, pos, len);
                                    _viewModel.FirmwareVersion = verStr;
                                    Log($"[MSP] FC 版本（日历格式）: {verStr}");
                                }
                            }
                        }
                        break;

                    case 4: // BOARD_INFO (0x04)
                        // 布局: [0-3]boardIdentifier [4-5]hwRevision [6]targetCapabilities ...
                        _viewModel.BoardName = e.Payload.Length >= 4
                            ? Encoding.ASCII.GetString(e.Payload, 0, 4).Trim() : "--";
                        if (e.Payload.Length >= 6)
                        {
                            // BitConverter reads in the host's byte order.
                            var hwRev = BitConverter.ToUInt16(e.Payload, 4);
                            _viewModel.BoardVersion = hwRev.ToString();
                        }

                        // 根据 capabilities 判断格式（capabilities ≤3 → 新格式，否则旧格式）
                        bool isNewFmt = e.Payload.Length > 6 && e.Payload[6] <= 3;

                        string targetName = "", boardName = "", mcuBus = "";
                        if (isNewFmt)
                        {
                            // 新格式: 从 [8] 起依次为 targetName、boardName、mcu
                            if (e.Payload.Length > 8)
                            {
                                var pos = 8;
                                targetName = ReadString(e.Payload, ref pos);
                                boardName = ReadString(e.Payload, ref pos);
                                mcuBus = ReadString(e.Payload, ref pos);
                            }
                        }
                        else
                        {
                            // 旧格式: 从 [6] 起为 targetName、boardName(4字节固定)、mcuBus
                            if (e.Payload.Length > 6)
                            {
                                var pos = 6;
                                targetName = ReadCString(e.Payload, ref pos);
                                // boardName: 4 字节固定
                                if (pos + 4 <= e.Payload.Length)
                                {
                                    boardName = Encoding.ASCII.GetString(e.Payload, pos, 4).Trim();
                                    pos += 4;
                                }
                                mcuBus = ReadCString(e.Payload, ref pos);
                            }
                        }
                        _viewModel.FullBoardName = targetName;
                        _viewModel.McuType = mcuBus;
                        // BoardInfoDisplay: 格式化为 "主板名(MCU类型), 版本: x"
                        var parts = new List<string>();
                        // The summary prefers "board/target", falls back to the target and then to
                        // the four-character BoardName, and appends the MCU in brackets. For
                        // example, "ABCD/TARGET(F405), 版本: 2".
                        if (!string.IsNullOrEmpty(boardName)) parts.Add(boardName + "/" + targetName);
                        else if (!string.IsNullOrEmpty(targetName)) parts.Add(targetName);
                        else parts.Add(_viewModel.BoardName);
                        if (!string.IsNullOrEmpty(mcuBus)) parts[0] += "(" + mcuBus + ")";
                        parts.Add("版本: " + _viewModel.BoardVersion);
                        _viewModel.BoardInfoDisplay = string.Join(", ", parts);
                        break;

                    case 5: // BUILD_INFO
                        // payload: "Nov 30 2025 09:50:02 (120c40b34)"（去除末尾 null）
                        if (e.Payload.Length > 0)
                        {
                            // The whole payload is decoded and NUL padding is trimmed from both
                            // ends. An all-NUL reply leaves the old BuildInfo in place.
                            var ts = Encoding.ASCII.GetString(e.Payload).Trim('\0');
                            if (!string.IsNullOrEmpty(ts))
                            {
                                _viewModel.BuildInfo = ts;
                            }
                        }
                        break;

                    case 110: // ANALOG - VBat/Current/mAhDrawn/RSSI
                        // Seven bytes reach the amperage at [5-6]; [1-2] is mAhDrawn.
                        if (e.Payload.Length >= 7)
                        {
                            // Voltage is byte 0 in tenths of a volt, e.g. 168 gives "16.8V".
                            // Current is a signed 16-bit value in hundredths of an amp, e.g. 1234
                            // gives "12.3A".
                            var voltage = e.Payload[0] / 10.0;
                            var current = BitConverter.ToInt16(e.Payload, 5) / 100.0;
                            _viewModel.Voltage = $"{voltage:F1}V";
                            _viewModel.Current = $"{current:F1}A";
                        }
                        break;

                    case 101: // STATUS (0x65) - cycleTime, pidProfileIndex
                        if (e.Payload.Length >= 11)
                        {
                            var cycleTime = BitConverter.ToInt16(e.Payload, 0);
                            _viewModel.CycleTime = $"{cycleTime}μs";
                            // pidProfileIndex 在 byte 10 低 4 位
                            var pp = e.Payload[10];
                            // Only the low four bits count, and values above 3 are ignored. The
                            // field is written, and a line logged, only when the profile actually
                            // changes.
                            int profileOld = pp & 0x0F;
                            if (profileOld <= 3 && _activePidProfile != profileOld)
                            {
                                _activePidProfile = profileOld;
                                Log($"[MSP_STATUS(旧)] profileByte=0x{pp:X2} → PID={_activePidProfile}");
                            }
                        }
                        break;

                    case 150: // STATUS_EX (0x96) - cycleTime, CPU load, pidProfileIndex, rateProfileIndex
                        if (e.Payload.Length >= 15)
                        {
                            var cycleTime = BitConverter.ToInt16(e.Payload, 0);
                            // CPU load is read as an unsigned 16-bit value from bytes 11 and 12.
                            // Byte 13 appears only in the log.
                            var cpuLoad = BitConverter.ToUInt16(e.Payload, 11);
                            _viewModel.CycleTime = $"{cycleTime}μs";
                            _viewModel.CpuLoad = $"{cpuLoad}%";
                            // pidProfileIndex 在 byte 10 低 4 位，rateProfileIndex 在 byte 14 低 4 位
                            var pp = e.Payload[10];
                            int exPidProf = pp & 0x0F;
                            var rateProfile = e.Payload[14];
                            int exRateProf = rateProfile & 0x0F;
                            // PID and rate profiles are checked separately. A single log line
                            // covers either change, and a repeated STATUS_EX with the same values
                            // stays silent.
                            bool changed = false;
                            // ★ 只在值变化时写日志，过滤无效值 (>3)
                            if (exPidProf <= 3 && _activePidProfile != exPidProf)
                            {
                                _activePidProfile = exPidProf;
                                changed = true;
                            }
                            if (exRateProf <= 3 && _activeRateProfile != exRateProf)
                            {
                                _activeRateProfile = exRateProf;
                                changed = true;
                            }
                            if (changed)
                            {
                                Log($"[MSP_STATUS_EX] PID={_activePidProfile} Rate={_activeRateProfile} " +
                                    $"(pidByte=0x{pp:X2} rateByte=0x{rateProfile:X2} " +
                                    $"numProfiles={e.Payload[13]})");
                            }
                        }
                        break;

                    case 104: // MOTOR
                        if (e.Payload.Length >= 8)
                        {
                            _viewModel.Motor1 = BitConverter.ToInt16(e.Payload, 0).ToString();
                            _viewModel.Motor2 = BitConverter.ToInt16(e.Payload, 2).ToString();
                            _viewModel.Motor3 = BitConverter.ToInt16(e.Payload, 4).ToString();
                            _viewModel.Motor4 = BitConverter.ToInt16(e.Payload, 6).ToString();
                            // 计算电机百分比 (1000-2000 → 0-100)
                            _viewModel.Motor1Pct = Math.Min(100, Math.Max(0, (BitConverter.ToInt16(e.Payload, 0) - 1000) / 10.0));
                            _viewModel.Motor2Pct = Math.Min(100, Math.Max(0, (BitConverter.ToInt16(e.Payload, 2) - 1000) / 10.0));
                            _viewModel.Motor3Pct = Math.Min(100, Math.Max(0, (BitConverter.ToInt16(e.Payload, 4) - 1000) / 10.0));
                            _viewModel.Motor4Pct = Math.Min(100, Math.Max(0, (BitConverter.ToInt16(e.Payload, 6) - 1000) / 10.0));
                            // 原始 PWM 值
                            _viewModel.Motor1Int = BitConverter.ToInt16(e.Payload, 0);
                            _viewModel.Motor2Int = BitConverter.ToInt16(e.Payload, 2);
                            _viewModel.Motor3Int = BitConverter.ToInt16(e.Payload, 4);
                            _viewModel.Motor4Int = BitConverter.ToInt16(e.Payload, 6);
                        }
                        break;

                    case 105: // RC - 前四通道为 Betaflight 的 AETR 顺序
                        if (e.Payload.Length >= 8)
                        {
                            // Channels are read in the order roll, pitch, throttle, yaw, each as
                            // an unsigned 16-bit value.
                            _viewModel.RcRoll = BitConverter.ToUInt16(e.Payload, 0);
                            _viewModel.RcPitch = BitConverter.ToUInt16(e.Payload, 2);
                            _viewModel.RcThrottle = BitConverter.ToUInt16(e.Payload, 4);
                            _viewModel.RcYaw = BitConverter.ToUInt16(e.Payload, 6);
                        }
                        break;

                    case 108: // ATTITUDE - 飞控传感器姿态
                        if (e.Payload.Length >= 6)
                        {
                            // roll(i16 int16, 单位 0.1°), pitch(i16), yaw(i16)
                            double roll = BitConverter.ToInt16(e.Payload, 0) / 10.0;
                            double pitch = BitConverter.ToInt16(e.Payload, 2) / 10.0;
                            double yaw = BitConverter.ToInt16(e.Payload, 4);
                            _viewModel.BbRollAngle = roll;
                            _viewModel.BbPitchAngle = pitch;
                            _viewModel.BbYawAngle = yaw;
                        }
                        break;

                    case 10: // NAME (0x0a) - 飞机名称（仅用作 CraftName，飞手信息从 CLI 读取 pilot_name）
                        // An empty name leaves CraftName unchanged. Each NAME reply also starts a
                        // pilot-name CLI read without awaiting it.
                        var nameStr = Encoding.ASCII.GetString(e.Payload).Trim('\0');
                        if (!string.IsNullOrEmpty(nameStr))
                        {
                            _viewModel.CraftName = nameStr;
                        }
                        // 飞行手名称改从 CLI get pilot_name 读取
                        ReadPilotNameViaCliAsync();
                        break;

                    case 160: // MSP_UID (0xA0)
                        // 飞控 UID（96-bit 唯一 ID）: [0-3]=UID0, [4-7]=UID1, [8-11]=UID2
                        if (e.Payload.Length >= 12)
                        {
                            // The three 32-bit words are printed as eight hex digits each,
                            // lower-cased, and the leading zeros of the joined string are dropped.
                            // For example, words 0x00001234, 0x0A0B0C0D and 0x00000001 give
                            // "0x12340a0b0c0d00000001".
                            var u1 = BitConverter.ToUInt32(e.Payload, 0);
                            var u2 = BitConverter.ToUInt32(e.Payload, 4);
                            var u3 = BitConverter.ToUInt32(e.Payload, 8);
                            var fullHex = ($"{u1:X8}{u2:X8}{u3:X8}").ToLowerInvariant();
                            _viewModel.HardwareId = "0x" + fullHex.TrimStart('0');
                            _viewModel.HardwareIdDisplay = _viewModel.HardwareId;
                            // The registration check and the identity step both need HardwareId,
                            // so they run only after it has been set. The identity step is not
                            // awaited.
                            CheckCurrentAircraftRegistration();
                            // ★ 飞控身份确认 —— 旧飞控自动升级/新飞控自动备份
                            _ = EnsureFlightControllerOnConnectAsync();
                        }
                        break;
                }
                // The firmware line is rebuilt after every message, not just after version
                // replies, so it always shows the latest variant and version together.
                _viewModel.FirmwareInfo = "固件: " + _viewModel.FirmwareVariant + " " + _viewModel.FirmwareVersion;
            });
        }

        /// <summary>
        /// Reduces a firmware string to a bare version before comparing. A leading v is dropped,
        /// then everything up to "#", then everything up to the last space, then any "-" or "_"
        /// suffix. For example, "BTFL 4.5.1-rc2" becomes 4.5.1, which is below 4.5.4. A blank
        /// string gives false. A string that still fails to parse gives true.
        /// </summary>
        private static bool IsFirmwareAtLeast(string? fwVersion, string targetVersion)
        {
            if (string.IsNullOrWhiteSpace(fwVersion)) return false;
            try
            {
                var version = fwVersion.Trim();
                if (version.Length > 0 && (version[0] == 'v' || version[0] == 'V'))
                    version = version.Substring(1);
                // 去掉 "#" 前的前缀
                var hashIndex = version.IndexOf('#');
                if (hashIndex >= 0) version = version.Substring(hashIndex + 1).Trim();
                // 只取最后一个空格后的部分
                var spaceIndex = version.LastIndexOf(' ');
                if (spaceIndex >= 0) version = version.Substring(spaceIndex + 1).Trim();
                // 去掉 "-" / "_" 后缀
                var suffixIndex = version.IndexOfAny(new[] { '-', '_' });
                if (suffixIndex >= 0) version = version.Substring(0, suffixIndex);
                return new Version(version) >= new Version(targetVersion);
            }
            catch
            {
                return true;
            }
        }

        private bool SupportsExitNoReboot()
        {
            // This decides whether the CLI is left with "exit noreboot" or a plain "exit".
            return IsFirmwareAtLeast(_viewModel.FirmwareVersion, "4.5.4");
        }

        /// <summary>
        /// 通过 CLI "get pilot_name" 读取飞手名称（PilotNameReader 收集回复行）。
        /// Shares _cliOperationLock with the dump, so the two never use the CLI at once.
        /// </summary>
        private async Task ReadPilotNameViaCliAsync()
        {
            if (_msp == null || !_msp.IsConnected) return;
            // If the lock is not free within five seconds, the read is dropped without a message.
            if (!await _cliOperationLock.WaitAsync(TimeSpan.FromSeconds(5))) return;
            var reader = new PilotNameReader { owner = this };
            // The reader subscribes before CLI mode is entered, so no reply line is missed, and
            // the finally block always unsubscribes it.
            _msp.CliTextReceived += reader.OnLineReceived;
            try
            {
                // Telemetry is stopped so its MSP polling does not mix with CLI text. The
                // one-second pauses give the controller time to enter the CLI and to answer.
                StopTelemetry();
                _msp.EnterCliMode();
                await Task.Delay(1000);
                _msp.ResetCliBuffer();
                _msp.WriteRaw(Encoding.ASCII.GetBytes("get pilot_name\n"));
                await Task.Delay(1000);
                var exitCmd = SupportsExitNoReboot() ? "exit noreboot" : "exit";
                _msp.WriteRaw(Encoding.ASCII.GetBytes(exitCmd + "\n"));
                // The client's CLI state is cleared right after the exit command is written, so
                // the client returns to MSP mode without waiting for a reply.
                _msp.ForceExitCliMode();
                await Task.Delay(300);
            }
            finally
            {
                _msp.CliTextReceived -= reader.OnLineReceived;
                _cliOperationLock.Release();
            }
            // The collected name is applied on the UI thread after the lock is released. Telemetry
            // restarts only when the try block finished without an exception.
            Dispatcher.UIThread.Post(reader.ApplyPilotName);
            StartTelemetry();
        }

        /// <summary>
        /// Library log lines may arrive off the UI thread, so they are posted before they reach
        /// Log.
        /// </summary>
        private void Msp_LogReceived(object? sender, string log)
        {
            Dispatcher.UIThread.Post(() => Log(log));
        }

        private void Msp_ConnectionStateChanged(object? sender, string state)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _viewModel.StatusText = "状态: " + state;
            });
        }

        private void Msp_BaudRateDetected(object? sender, int baudRate)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The detected baud rate is selected by its text form, so it must match an item
                // string in the baud-rate list.
                ConnectionPageView.BaudRate.SelectedItem = baudRate.ToString();
            });
        }

        /// <summary>
        /// The library reports a lost link here. The UI is torn down in the same order as the
        /// port-scan unplug check, with a fixed unplugged-cable toast.
        /// </summary>
        private void Msp_UnexpectedDisconnected(object? sender, string reason)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Log("检测到设备意外断开: " + reason);
                UpdateConnectionStatus(false);
                StopTelemetry();
                _connectionTimer?.Stop();
                _viewModel.IsCurrentAircraftRegistered = false;
                ShowToast("设备已断开（数据线被拔出）", "warning");
                RefreshHangarList();
            });
        }

        #endregion
    }
}
