/*
 * Part of the main window that drives the live readouts, the log panel, toasts, server score
 * application, black box display and import, and the close-time data sync, all writing to the
 * shared _viewModel. A 250 ms timer polls the flight controller over _msp while it is connected
 * and fills the readouts with generated values when it is not; _isPaused gates each tick. Log
 * appends to _logBuilder and publishes its text to the view model at most once per 250 ms window.
 * Closing the window by the user hides it, runs a background sync, tears down timers and
 * connections, and only then shuts the application down; _isShuttingDown lets that final close
 * pass through.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Messaging;
using GardeTro.Comm;
using GardeTro.SimpleDiag.ViewModels;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 开始实时数据监控
        /// </summary>
        public void StartTelemetry()
        {
            // A second call while a timer exists does nothing, so polling never runs on two timers
            // at once.
            if (_telemetryTimer != null) return;

            // Cleared here because StopTelemetry and the pause button both leave it set, and every
            // tick returns early while it is true.
            _isPaused = false;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which
            // is why UpdateTelemetry posts its work to the dispatcher.
            _telemetryTimer = new System.Timers.Timer(250);
            // The handler is a lambda, so it cannot be unsubscribed; the timer is disposed and
            // replaced instead.
            _telemetryTimer.Elapsed += (s, ev) => UpdateTelemetry();
            _telemetryTimer.Start();
            Log("开始实时数据监控");
        }

        /// <summary>
        /// 停止实时数据监控
        /// </summary>
        public void StopTelemetry()
        {
            // The flag is set before the timer stops so that a tick already running on a pool
            // thread returns at its pause check. A tick that has already posted its lambda still
            // runs once.
            _isPaused = true;
            _telemetryTimer?.Stop();
            _telemetryTimer?.Dispose();
            _telemetryTimer = null;
        }

        private void UpdateTelemetry()
        {
            // Checked on the timer thread before posting, so a paused tick touches neither the
            // connection nor the view model.
            if (_isPaused) return;

            // All work is marshalled to the UI thread because both the view model properties and
            // the _msp calls are used there elsewhere in this window.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_msp != null && _msp.IsConnected)
                {
                    // Six requests are sent by command number with no payload on every tick, about
                    // 24 per second. No reply is read here.
                    _msp.SendMspCommand(150, null);
                    _msp.SendMspCommand(110, null);
                    _msp.SendMspCommand(102, null);
                    _msp.SendMspCommand(104, null);
                    _msp.SendMspCommand(108, null);
                    _msp.SendMspCommand(105, null);
                }
                else
                {
                    // Without a connection the readouts get generated values so the page keeps
                    // moving: voltage lands in 16.0–17.0 V and current in 5.0–20.0 A.
                    _viewModel.Voltage = $"{16 + _random.NextDouble() * 1.0:F1}V";
                    _viewModel.Current = $"{5 + _random.NextDouble() * 15:F1}A";
                    // Ticks are 100 ns units, so Ticks / 10,000,000 is seconds: roll swings ±30°
                    // over about 6.3 s, and pitch, on a 1.2 s time unit, swings ±25° more slowly.
                    double roll = Math.Sin(DateTime.Now.Ticks / 10000000.0) * 30.0;
                    double pitch = Math.Cos(DateTime.Now.Ticks / 12000000.0) * 25.0;
                    // Ticks / 1,000,000 counts tenths of a second, so yaw steps one degree every
                    // 0.1 s through −180..179 and wraps every 36 s. For example, a count ending in
                    // …395 gives 35 − 180 = −145°.
                    double yaw = DateTime.Now.Ticks / 1000000L % 360L - 180L;
                    _viewModel.Roll = $"{roll:F1}°";
                    _viewModel.Pitch = $"{pitch:F1}°";
                    _viewModel.Yaw = $"{yaw:F0}°";
                    _viewModel.BbRollAngle = roll;
                    _viewModel.BbPitchAngle = pitch;
                    _viewModel.BbYawAngle = yaw;
                    // Random.Next has an exclusive upper bound, so each motor value lies in
                    // 1200–1600 inclusive.
                    _viewModel.Motor1Int = _random.Next(1200, 1601);
                    _viewModel.Motor2Int = _random.Next(1200, 1601);
                    _viewModel.Motor3Int = _random.Next(1200, 1601);
                    _viewModel.Motor4Int = _random.Next(1200, 1601);
                    _viewModel.Motor1 = _viewModel.Motor1Int.ToString();
                    _viewModel.Motor2 = _viewModel.Motor2Int.ToString();
                    _viewModel.Motor3 = _viewModel.Motor3Int.ToString();
                    _viewModel.Motor4 = _viewModel.Motor4Int.ToString();
                    // The stick values follow the generated angles around a 1500 centre: roll at
                    // +30° gives 1800 and at −30° gives 1200. Throttle is 1200–1399.
                    _viewModel.RcRoll = 1500.0 + roll * 10.0;
                    _viewModel.RcPitch = 1500.0 + pitch * 10.0;
                    _viewModel.RcYaw = 1500.0;
                    _viewModel.RcThrottle = 1200 + _random.Next(0, 200);
                }
            });
        }

        #region Telemetry

        private void TogglePause_Click(object? sender, RoutedEventArgs e)
        {
            // Only the flag flips; the timer keeps firing, and each tick returns at once until the
            // flag is cleared again.
            _isPaused = !_isPaused;
            ShowToast(_isPaused ? "数据已暂停" : "数据已恢复", "info");
        }

        private void ResetData_Click(object? sender, RoutedEventArgs e)
        {
            _viewModel.Voltage = "--";
            _viewModel.Current = "--";
            _viewModel.Roll = "0°";
            _viewModel.Pitch = "0°";
            _viewModel.Yaw = "0°";
            // Only these string properties are reset; numeric ones such as the Motor*Int values
            // and the Bb angles keep their last values.
            _viewModel.Motor1 = _viewModel.Motor2 = _viewModel.Motor3 = _viewModel.Motor4 = "1000";
            _viewModel.Throttle = "1000";
            ShowToast("数据已重置", "success");
        }
        #endregion

        private async void ReadConfig_Click(object? sender, RoutedEventArgs e)
        {
            ShowToast("正在读取配置...", "info");
            await Task.Delay(1500);
            ShowToast("配置已读取", "success");
        }

        private async void SaveConfig_Click(object? sender, RoutedEventArgs e)
        {
            ShowToast("正在保存配置...", "info");
            await Task.Delay(1500);
            ShowToast("配置已保存", "success");
        }

        #region Diagnosis

        private void ToggleSymptom(object? sender, PointerPressedEventArgs e)
        {
        }

        private async void StartDiagnosis_Click(object? sender, RoutedEventArgs e)
        {
            ShowToast("正在诊断分析...", "info");
            await Task.Delay(2000);
            ShowToast("诊断完成!", "success");
        }

        #endregion

        internal void ClearLog_Click(object? sender, RoutedEventArgs e)
        {
            // Clearing the builder and the published text together keeps the panel and any later
            // copy in step. The log file written by FileLogger is not touched.
            _logBuilder.Clear();
            _viewModel.LogContent = "";
        }

        private async void CopyLog_Click(object? sender, RoutedEventArgs e)
        {
            // Copies the trimmed in-memory tail, not the full log file.
            var logText = _logBuilder.ToString();
            if (!string.IsNullOrEmpty(logText))
            {
                try
                {
                    // The clipboard comes from the window's top level and can be absent. Any
                    // exception from the copy itself ends in the error toast.
                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel?.Clipboard != null)
                    {
                        await topLevel.Clipboard.SetTextAsync(logText);
                        ShowToast("日志已复制到剪贴板", "success");
                    }
                    else
                    {
                        ShowToast("剪贴板不可用", "error");
                    }
                }
                catch
                {
                    ShowToast("复制失败", "error");
                }
            }
            else
            {
                ShowToast("没有可复制的日志", "warning");
            }
        }
        /// <summary>
        /// Callers include code running on the UI thread through dispatcher posts; the builder is
        /// also read inside the delayed publish below.
        /// </summary>
        public void Log(string message)
        {
            FileLogger.Log(message);
            var time = DateTime.Now.ToString("HH:mm:ss.fff");
            _logBuilder.AppendLine($"[{time}] {message}");
            // The page keeps only a tail of whole lines (the log file keeps everything), and its
            // text, laid out again on each change, is republished at most four times a second:
            // with the board connected dozens of lines arrive every second.
            if (_logBuilder.Length > 20_000)
                _logBuilder.Remove(0, _logBuilder.ToString().LastIndexOf('\n', _logBuilder.Length - 10_000) + 1);
            // Only the first message in a 250 ms window schedules a publish. Later ones are still
            // included, because the posted lambda reads the builder at the moment it runs.
            if (_logPublishPending) return;
            _logPublishPending = true;
            // The delay continuation runs on a pool thread and posts back to the UI thread, where
            // the flag is cleared before the text is copied, so a message arriving after that
            // point schedules the next publish.
            _ = Task.Delay(250).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _logPublishPending = false;
                _viewModel.LogContent = _logBuilder.ToString();
            }));
        }



        #region Score Application
        /// <summary>
        /// Copies server scores onto the hangar aircraft and the selected aircraft's configs,
        /// matching each table by its own key. Afterwards it rebuilds the hangar collection if any
        /// value actually changed.
        /// </summary>
        private void ApplyServerScores(DataSyncService.ServerScoresUpdate update)
        {
            // Stored before the empty-hangar check, so the latest update is kept even when nothing
            // can be applied yet.
            _lastScoreUpdate = update;
            // An empty hangar skips every step, including the config scores, which come from a
            // different list.
            if (_viewModel.HangarAircrafts.Count == 0)
            {
                FileLogger.Log("ScoreApply: HangarAircrafts 为空 跳过");
                return;
            }
            // Set only when a stored value differs from the server's, so an identical repeat
            // update causes no list rebuild. The match counters count hits whether or not anything
            // changed.
            bool anyChanged = false;

            // 详细日志: 检查匹配情况
            int aircraftMatched = 0, droneTypeMatched = 0, frameMatched = 0;
            // These lines only write samples of local and server keys to the log file so
            // mismatched id formats can be seen; they change nothing.
            if (update.AircraftScores != null && _viewModel.HangarAircrafts.Count > 0)
            {
                var sample = _viewModel.HangarAircrafts.First();
                FileLogger.Log($"ScoreApply: 本地前3飞机ID=" + string.Join(",", _viewModel.HangarAircrafts.Take(3).Select(a => a.AircraftId)));
                FileLogger.Log($"ScoreApply: 服务端前3飞机ID=" + string.Join(",", update.AircraftScores.Keys.Take(3)));
                FileLogger.Log($"ScoreApply: 本地DroneTypeId={sample.DroneTypeId}, FrameNameSlug={sample.FrameNameSlug}");
                if (update.DroneTypeScores != null)
                {
                    FileLogger.Log($"ScoreApply: 本地DroneTypeId前3=" + string.Join(",", _viewModel.HangarAircrafts.Where(a => !string.IsNullOrEmpty(a.DroneTypeId)).Take(3).Select(a => a.DroneTypeId)));
                    FileLogger.Log($"ScoreApply: 服务端DroneTypeId前3=" + string.Join(",", update.DroneTypeScores.Keys.Take(3)));
                }
            }

            // 1. 飞机评分 — 按硬件 ID 匹配
            if (update.AircraftHardwareScores != null)
            {
                var hwScores = update.AircraftHardwareScores;
                foreach (var aircraft in _viewModel.HangarAircrafts)
                {
                    if (string.IsNullOrEmpty(aircraft.HardwareId)) continue;
                    // A hardware id found with a null score counts as no match and leaves AvgScore
                    // unchanged.
                    if (hwScores.TryGetValue(aircraft.HardwareId, out var hwScore) && hwScore.HasValue)
                    {
                        aircraftMatched++;
                        if (aircraft.AvgScore != hwScore.Value)
                        {
                            aircraft.AvgScore = hwScore.Value;
                            anyChanged = true;
                        }
                    }
                }
            }

            // 2. 机型评分 — 按机型 ID 匹配
            if (update.DroneTypeScores != null)
            {
                foreach (var aircraft in _viewModel.HangarAircrafts)
                {
                    // Aircraft whose type id is empty or equals the string form of Guid.Empty are
                    // skipped, so they never pick up a type score.
                    if (string.IsNullOrEmpty(aircraft.DroneTypeId) || aircraft.DroneTypeId == Guid.Empty.ToString()) continue;
                    if (update.DroneTypeScores.TryGetValue(aircraft.DroneTypeId, out var score))
                    {
                        droneTypeMatched++;
                        if (aircraft.DroneTypeScore != score)
                        {
                            aircraft.DroneTypeScore = score;
                            anyChanged = true;
                        }
                    }
                }
            }

            // 3. 机架评分
            if (update.FrameNameScores != null)
            {
                foreach (var aircraft in _viewModel.HangarAircrafts)
                {
                    if (string.IsNullOrEmpty(aircraft.FrameNameSlug)) continue;
                    // Frame scores use FrameNameSlug as the key; aircraft without a slug keep
                    // their current value.
                    if (update.FrameNameScores.TryGetValue(aircraft.FrameNameSlug, out var score))
                    {
                        frameMatched++;
                        if (aircraft.FrameNameScore != score)
                        {
                            aircraft.FrameNameScore = score;
                            anyChanged = true;
                        }
                    }
                }
            }

            // 记录匹配统计
            FileLogger.Log($"ScoreApply: 飞机匹配={aircraftMatched}/{_viewModel.HangarAircrafts.Count}, 机型匹配={droneTypeMatched}, 机架匹配={frameMatched}, changed={anyChanged}");

            // 4. 配置评分
            int configMatched = 0;
            // Config scores apply to SelectedAircraftConfigs, matched on ConfigId. A change there
            // also triggers the hangar rebuild below.
            if (update.ConfigScores != null && _viewModel.SelectedAircraftConfigs.Count > 0)
            {
                foreach (var cfg in _viewModel.SelectedAircraftConfigs)
                {
                    if (update.ConfigScores.TryGetValue(cfg.ConfigId, out var sScore))
                    {
                        configMatched++;
                        if (cfg.Score != sScore)
                        {
                            cfg.Score = sScore;
                            anyChanged = true;
                        }
                    }
                }
            }
            FileLogger.Log($"ScoreApply: 配置评分匹配={configMatched}/{_viewModel.SelectedAircraftConfigs.Count}");

            // 强制刷新列表以确保界面更新
            if (anyChanged)
            {
                // The same objects are removed and added back, which makes a bound list recreate
                // its rows even if the items do not raise change notifications. The work is
                // posted, so it runs after this method returns.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var temp = _viewModel.HangarAircrafts.ToList();
                    _viewModel.HangarAircrafts.Clear();
                    foreach (var a in temp) _viewModel.HangarAircrafts.Add(a);
                });
            }
        }
        #endregion


        /// <summary>
        /// Each call replaces any visible toast. The 3 s hide countdown restarts from the latest
        /// call, so rapid toasts leave only the last one showing.
        /// </summary>
        public void ShowToast(string message, string type = "info")
        {
            _viewModel.ToastMessage = message;
            _viewModel.ShowToast = true;
            _viewModel.ToastType = type;
            // Any type other than the three listed, including a misspelled one, gets the info
            // icon. ToastType still stores the string as given.
            _viewModel.ToastIcon = type switch
            {
                "success" => "✓",
                "error" => "✕",
                "warning" => "⚠",
                _ => "ℹ"
            };

            // The earlier timer is stopped and disposed so its Elapsed cannot hide the new toast
            // early.
            _toastTimer?.Stop();
            _toastTimer?.Dispose();
            _toastTimer = new System.Timers.Timer(3000);
            // Elapsed fires on a pool thread, so hiding is posted to the UI thread. AutoReset
            // stays at its default, but only the next ShowToast stops this timer.
            _toastTimer.Elapsed += (s, ev) => Avalonia.Threading.Dispatcher.UIThread.Post(() => _viewModel.ShowToast = false);
            _toastTimer.Start();
        }

        // ---------------- Data Sync on Exit ----------------




        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // 用户关闭窗口时先隐藏并在后台同步，同步结束后再真正退出；其他路径放行正常关闭。
            if (!_isShuttingDown && !App.IsInstallingUpdate
                && e.CloseReason == WindowCloseReason.WindowClosing)
            {
                // Cancelling keeps the process alive while the hidden window syncs. The task is
                // not awaited here; its finally block performs the real close.
                e.Cancel = true;
                Hide();
                _ = RunShutdownSyncAsync();
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Runs the full data sync with a fresh API client. Whether it succeeds or throws, the
        /// finally block disconnects, stops every timer, and then requests shutdown.
        /// </summary>
        private async Task RunShutdownSyncAsync()
        {
            try
            {
                FileLogger.Log("DataSync: 用户关闭窗口，开始后台同步...");
                // The client is created at close time with the application name and version text
                // rather than reusing another instance.
                var http = new global::GardeTro.Comm.Client.ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var dataSync = new DataSyncService(http);
                await dataSync.SyncAllAsync();
                FileLogger.Log("DataSync: 后台同步完成");
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.OnShutdown");
            }
            finally
            {
                // 停止所有服务
                _msp?.Disconnect();
                // Stops telemetry polling after the sync, so polling may still run while the
                // window is hidden and syncing.
                StopTelemetry();
                _toastTimer?.Dispose();
                _connectionTimer?.Dispose();
                _viewModelUpdateTimer?.Stop();
                _viewModelUpdateTimer?.Dispose();
                _blackboxAnalyzer?.Dispose();
                FileLogger.Log("=== 程序退出 ===");
                // 标记为真关闭, OnClosing 不再拦截
                _isShuttingDown = true;
                // 请求框架真正关闭
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Under the classic desktop lifetime the app shuts down with exit code 0.
                    // Because _isShuttingDown is already true, the OnClosing this triggers passes
                    // through to the base class. Other lifetimes end the process directly.
                    if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
                        life.Shutdown(0);
                    else
                        Environment.Exit(0);
                });
            }
        }

        protected override void OnClosed(EventArgs e) => base.OnClosed(e);


        #region BlackBox Core Events
        /// <summary>
        /// Raised by the analyzer possibly off the UI thread, so the panel update is posted.
        /// FileLogger is also called from Log.
        /// </summary>
        private void BlackboxAnalyzer_LogReceived(object? sender, string log)
        {
            FileLogger.Log(log);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Log(log);
            });
        }

        /// <summary>
        /// Fills every readout from one frame, including the cursor time, estimated speed, G force
        /// and GPS fields that BlackboxAnalyzer_FrameUpdated does not set. It assumes
        /// _blackboxAnalyzer is non-null.
        /// </summary>
        private void UpdateViewModelFromFrame(BlackBoxFrame? frame)
        {
            if (frame == null) return;

            // VM: 当前光标时间 (frame.Time = 绝对时间, 减去开始时间得到相对秒)
            double frameSec = _blackboxAnalyzer!.FrameCount > 0 && _blackboxAnalyzer!.TimeOffset > 0
                ? (frame.Time / 1000.0 - _blackboxAnalyzer!.TimeOffset)
                : (frame.Time / 1000.0);
            // frame.Time is divided by 1000 into seconds and, when frames exist and the offset is
            // positive, the log's start offset is subtracted: Time 125,500 with offset 120 gives
            // 5.5 s, shown as "00:05.500". Negative results clamp to zero, and the mm field shows
            // only the minutes part below an hour.
            _viewModel.CurrentCursorTime = TimeSpan.FromSeconds(Math.Max(0, frameSec)).ToString(@"mm\:ss\.fff");
            _viewModel.Roll = $"{frame.Roll:F1}°";
            _viewModel.Pitch = $"{frame.Pitch:F1}°";
            _viewModel.Yaw = $"{frame.Yaw:F1}°";
            _viewModel.BbRollAngle = frame.Roll;
            _viewModel.BbPitchAngle = frame.Pitch;
            _viewModel.BbYawAngle = frame.Yaw;
            _viewModel.Motor1 = frame.Motor1.ToString();
            _viewModel.Motor2 = frame.Motor2.ToString();
            _viewModel.Motor3 = frame.Motor3.ToString();
            _viewModel.Motor4 = frame.Motor4.ToString();
            _viewModel.Motor1Int = frame.Motor1;
            _viewModel.Motor2Int = frame.Motor2;
            _viewModel.Motor3Int = frame.Motor3;
            _viewModel.Motor4Int = frame.Motor4;
            _viewModel.Throttle = frame.Throttle.ToString();
            // Maps a 1000–2000 throttle onto 0–100 %: 1500 gives 50, and values outside the range
            // clamp to 0 or 100.
            _viewModel.ThrottlePct = Math.Min(100, Math.Max(0, (frame.Throttle - 1000) / 10.0));
            _viewModel.RcRoll = frame.RcRoll;
            _viewModel.RcPitch = frame.RcPitch;
            _viewModel.RcYaw = frame.RcYaw;
            _viewModel.RcThrottle = frame.RcThrottle;
            _viewModel.BbVoltage = $"{frame.Voltage:F1}V";
            _viewModel.BbCurrent = $"{frame.Current:F1}A";
            _viewModel.BbRollRate = $"{frame.RollRate:F0}";
            _viewModel.BbPitchRate = $"{frame.PitchRate:F0}";
            _viewModel.BbYawRate = $"{frame.YawRate:F0}";
            _viewModel.BbAccX = $"{frame.AccX:F1}";
            _viewModel.BbAccY = $"{frame.AccY:F1}";
            _viewModel.BbAccZ = $"{frame.AccZ:F1}";
            _viewModel.BbGyroX = $"{frame.GyroX:F1}";
            _viewModel.BbGyroY = $"{frame.GyroY:F1}";
            _viewModel.BbGyroZ = $"{frame.GyroZ:F1}";

            // A positive GPS speed is divided by 100, so 1250 shows 12.5 m/s. Otherwise speed is
            // estimated from the highest motor output: a maximum of 1800 gives (1800 − 1000) / 10
            // = 80.0, and motors at or below 1000 give 0.
            float speed = frame.GPSSpeed > 0
                ? Math.Abs(frame.GPSSpeed) / 100f
                : Math.Max(0f, (Math.Max(Math.Max(frame.Motor1, frame.Motor2), Math.Max(frame.Motor3, frame.Motor4)) - 1000) / 10f); // 估算速度
            _viewModel.BbSpeed = $"{speed:F1} m/s";
            // Total acceleration magnitude; a frame reading (0, 0, 1) gives "1.00 G".
            float accMag = (float)Math.Sqrt(frame.AccX * frame.AccX + frame.AccY * frame.AccY + frame.AccZ * frame.AccZ);
            _viewModel.BbGForce = $"{accMag:F2} G";
            // GPS values are shown only when both latitude and longitude are nonzero; otherwise
            // all three fields read "--".
            if (frame.GPSLat != 0 && frame.GPSLon != 0)
            {
                _viewModel.BbGPSAlt = $"{frame.GPSAlt / 100}m";
                _viewModel.BbGPSLat = $"{frame.GPSLat:F6}";
                _viewModel.BbGPSLon = $"{frame.GPSLon:F6}";
            }
            else
            {
                _viewModel.BbGPSAlt = "--";
                _viewModel.BbGPSLat = "--";
                _viewModel.BbGPSLon = "--";
            }
        }

        /// <summary>
        /// Lighter live update that posts to the UI thread. It leaves cursor time, speed and G
        /// force untouched, and its rate strings carry a °/s suffix that UpdateViewModelFromFrame
        /// omits. The frame is dereferenced without a null check.
        /// </summary>
        private void BlackboxAnalyzer_FrameUpdated(object? sender, BlackBoxFrame? frame)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _viewModel.Roll = $"{frame!.Roll:F1}°";
                _viewModel.Pitch = $"{frame!.Pitch:F1}°";
                _viewModel.Yaw = $"{frame!.Yaw:F1}°";
                _viewModel.BbRollAngle = frame!.Roll;
                _viewModel.BbPitchAngle = frame!.Pitch;
                _viewModel.BbYawAngle = frame!.Yaw;
                _viewModel.Motor1 = frame!.Motor1.ToString();
                _viewModel.Motor2 = frame!.Motor2.ToString();
                _viewModel.Motor3 = frame!.Motor3.ToString();
                _viewModel.Motor4 = frame!.Motor4.ToString();
                _viewModel.Motor1Int = frame!.Motor1;
                _viewModel.Motor2Int = frame!.Motor2;
                _viewModel.Motor3Int = frame!.Motor3;
                _viewModel.Motor4Int = frame!.Motor4;
                _viewModel.Throttle = frame!.Throttle.ToString();
                _viewModel.ThrottlePct = Math.Min(100, Math.Max(0, (frame!.Throttle - 1000) / 10.0));
                _viewModel.RcRoll = frame!.RcRoll;
                _viewModel.RcPitch = frame!.RcPitch;
                _viewModel.RcYaw = frame!.RcYaw;
                _viewModel.RcThrottle = frame!.RcThrottle;
                _viewModel.BbVoltage = $"{frame!.Voltage:F1}V";
                _viewModel.BbCurrent = $"{frame!.Current:F1}A";
                _viewModel.BbRollRate = $"{frame!.RollRate:F0}°/s";
                _viewModel.BbPitchRate = $"{frame!.PitchRate:F0}°/s";
                _viewModel.BbYawRate = $"{frame!.YawRate:F0}°/s";
                _viewModel.BbAccX = $"{frame!.AccX:F1}";
                _viewModel.BbAccY = $"{frame!.AccY:F1}";
                _viewModel.BbAccZ = $"{frame!.AccZ:F1}";
                _viewModel.BbGyroX = $"{frame!.GyroX:F1}";
                _viewModel.BbGyroY = $"{frame!.GyroY:F1}";
                _viewModel.BbGyroZ = $"{frame!.GyroZ:F1}";

                if (frame!.GPSLat != 0 && frame!.GPSLon != 0)
                {
                    _viewModel.BbGPSAlt = $"{frame!.GPSAlt / 100}m";
                    _viewModel.BbGPSLat = $"{frame!.GPSLat:F6}";
                    _viewModel.BbGPSLon = $"{frame!.GPSLon:F6}";
                }
                else
                {
                    _viewModel.BbGPSAlt = "--";
                    _viewModel.BbGPSLat = "--";
                    _viewModel.BbGPSLon = "--";
                }
            });
        }

        /// <summary>
        /// Runs without a dispatcher post and writes the view model and chart from the caller's
        /// thread.
        /// </summary>
        private void BlackboxAnalyzer_DataLoaded(object? sender, bool isLoaded)
        {
            _viewModel.HasBlackboxData = isLoaded;
            if (isLoaded && _blackboxAnalyzer != null)
            {
                var summary = _blackboxAnalyzer.Summary;
                // A null craft name falls back to "Betaflight" and a null firmware version to
                // "--".
                _viewModel.BlackboxCraftName = summary.CraftName ?? "Betaflight";
                _viewModel.BlackboxFirmware = summary.FirmwareVersion ?? "--";
                _viewModel.BlackboxStartTime = summary.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                // Duration and flight time are both formatted from TotalDuration in seconds as
                // minutes, seconds and milliseconds.
                _viewModel.BlackboxDuration = TimeSpan.FromSeconds(_blackboxAnalyzer.TotalDuration).ToString(@"mm\:ss\.fff");
                _viewModel.BlackboxDataCount = _blackboxAnalyzer.FrameCount.ToString();
                var stats = _blackboxAnalyzer.Statistics;
                _viewModel.BlackboxFlightTime = TimeSpan.FromSeconds(_blackboxAnalyzer.TotalDuration).ToString(@"mm\:ss\.fff");
                _viewModel.BlackboxMaxSpeed = $"{stats.MaxSpeed:F1} m/s";
                _viewModel.BlackboxMaxG = $"{stats.MaxG:F1} G";
                // The chart receives the analyzer's whole frame set each time a log loads, without
                // the previous log's markers.
                BlackboxPageView.Chart.ClearMarkers();
                BlackboxPageView.Chart.SetFrames(_blackboxAnalyzer.Frames);
            }
            else
            {
                // On unload only these three fields and the chart frames are reset; duration,
                // counts and the statistics keep their previous text.
                _viewModel.BlackboxCraftName = "--";
                _viewModel.BlackboxFirmware = "--";
                _viewModel.BlackboxStartTime = "--";
                BlackboxPageView.Chart.ClearFrames();
            }
        }
        #endregion


        /// <summary>
        /// 导航到指定页面
        /// </summary>
        public void NavigateTo(string page)
        {
            _viewModel.NavigateTo(page);
        }


        /// <summary>
        /// 导入本地黑盒日志: 选文件 (可多选) -> 按 Dataflash 文件列表打开导入对话框
        /// </summary>
        public async void ImportLocalBlackbox_Click(object? sender, RoutedEventArgs e)
        {
            // The picker allows several files; any failure, including from the import helper, ends
            // in an error toast and a log line.
            try
            {
                var provider = StorageProvider;
                // 多选: 弹出文件选择器
                var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择黑盒日志文件（可多选）",
                    AllowMultiple = true,
                    FileTypeFilter = new[] {
                        new FilePickerFileType("黑盒日志文件") { Patterns = new[] { "*.txt", "*.log", "*.bbl", "*.csv", "*.blackbox" } },
                        new FilePickerFileType("所有文件") { Patterns = new[] { "*" } }
                    }
                });
                // Cancelling the picker returns an empty list, which ends the import quietly.
                if (files.Count == 0) return;
                // Each picked item is converted to its local file system path before import.
                await ImportLocalBlackboxFilesAsync(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(files, f => f.Path.LocalPath)));
            }
            catch (Exception ex)
            {
                ShowToast("导入失败: " + ex.Message, "error");
                Log("[黑盒] 本地导入失败: " + ex.Message);
            }
        }


        /// <summary>
        /// 把选中的本地黑盒文件交给导入对话框；导入完成后把最后导入的一个加载到曲线图
        /// </summary>
        public async Task ImportLocalBlackboxFilesAsync(List<string> paths)
        {
            // 构造伪 Dataflash 文件列表 (SourcePath 指向本地)
            var fileList = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(paths, path => new global::GardeTro.Comm.Client.Dataflash.DataflashFileInfo
            {
                // Each path becomes a file entry whose SourcePath points at the local file.
                // FileInfo.Length throws for a missing file, so the exception reaches the caller.
                FileName = System.IO.Path.GetFileName(path),
                SizeBytes = new System.IO.FileInfo(path).Length,
                SourcePath = path,
            }));
            Log($"[黑盒] 选择了 {fileList.Count} 个本地黑盒文件，打开导入对话框");

            // The file list is set before the aircraft list is loaded, and the dialog is shown
            // modally on this window.
            BlackboxImportDialog dialog = new BlackboxImportDialog();
            dialog.SetFileList(fileList);
            dialog.LoadAircraftList();
            // Both a true dialog result and ImportCompleted are required. Otherwise nothing is
            // shown or loaded, and no toast appears.
            if (await dialog.ShowDialog<bool>(this) && dialog.ImportCompleted)
            {
                ShowToast($"导入完成：成功 {dialog.ImportedCount} 个" + (dialog.SkippedCount > 0 ? $"，跳过 {dialog.SkippedCount} 个" : ""), "success");
                Log($"[黑盒] 本地导入完成: 成功 {dialog.ImportedCount}, 跳过 {dialog.SkippedCount}");
                // Only the last imported file is loaded into the chart, and only if the dialog
                // reports a path.
                if (!string.IsNullOrEmpty(dialog.LastImportedFilePath))
                    await LoadBlackboxFileAsync(dialog.LastImportedFilePath);
            }
        }


        /// <summary>
        /// 打开本地黑盒日志文件
        /// </summary>
        public async void OpenBlackboxFile_Click(object? sender, RoutedEventArgs e)
        {
            // Ignored while a load is running, so a second click cannot start a parallel load.
            if (_viewModel.IsBlackboxLoading) return;
            try
            {
                var provider = StorageProvider;
                var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择黑盒日志文件",
                    AllowMultiple = false,
                    FileTypeFilter = new[] {
                        new FilePickerFileType("黑盒日志文件") { Patterns = new[] { "*.txt", "*.log", "*.bbl", "*.csv", "*.blackbox" } },
                        new FilePickerFileType("所有文件") { Patterns = new[] { "*" } }
                    }
                });

                // Only the first picked file is used; an empty result from a cancelled picker does
                // nothing.
                if (files.Count > 0)
                {
                    var file = files[0];
                    string filePath = file.Path.LocalPath;
                    await LoadBlackboxFileAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                ShowToast("打开文件失败: " + ex.Message, "error");
                Log("[黑盒] 打开文件失败: " + ex.Message);
            }
        }
    }
}
