/*
 * Lets the user edit a stored flight-controller configuration record, push CLI command batches to
 * the flight controller, and import blackbox logs into the local client database. Config editing
 * reads the record and the scene, feature-tag and subjective-tag option lists, turns each stored
 * JSON array of codes into checked boxes, and on save serializes the checked codes back before
 * marking the record for sync. CLI writes, from the toolbox delegate or a preset card, set the
 * shared _isPaused flag for the whole transfer and clear it in finally. Blackbox import hashes
 * each picked file, skips per-aircraft duplicates and logs under 30 s, copies the file into the
 * aircraft's local folder, inserts a BlackBoxRecord and notifies DataSyncService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-reads the config by ConfigId from a new client DB context so the dialog edits the stored
    /// values, not the cfg instance passed in; cfg supplies only the id and aircraft only the id
    /// whose config list is reloaded. Any exception while loading or saving ends in an error toast.
    /// </summary>
    private async Task EditConfigAsync(BfConfigRecord cfg, AircraftRecord aircraft)
    {
        try
        {
            var db = CreateClientDb();
            // When no client DB context can be created the method returns silently, without a
            // toast.
            if (db == null) return;
            var fresh = db.BfConfigs.FirstOrDefault(c => c.ConfigId == cfg.ConfigId);
            if (fresh == null) { ShowToast("配置记录不存在", "warning"); return; }

            var sceneOptions = new List<FlightSceneItem>();
            var tagOptions = new List<FeatureTagItem>();
            var subjectiveOptions = new List<SubjectiveTagItem>();
            // Option lists come from the service's cached getters; any failure is swallowed and
            // leaves the lists not yet filled empty, so the dialog still opens and those sections
            // show the no-options placeholder.
            try
            {
                var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var scResult = await apiClient.GetScenesCachedAsync();
                var ftResult = await apiClient.GetFeatureTagsCachedAsync();
                var stResult = await apiClient.GetSubjectiveTagsCachedAsync();
                if (scResult?.Data != null) sceneOptions = scResult.Data;
                if (ftResult?.Data != null) tagOptions = ftResult.Data;
                if (stResult?.Data != null) subjectiveOptions = stResult.Data;
            }
            catch { }

            // Each set holds the byte codes the record already has; an entry stored as a GUID
            // contributes code 0.
            var selectedScenes = ParseSelectedCodes(fresh.ScenesJson);
            var selectedTags = ParseSelectedCodes(fresh.FeatureTagsJson);
            var selectedSubjective = ParseSelectedCodes(fresh.SubjectiveTagsJson);

            var craftNameBox = new TextBox { Text = fresh.CraftName ?? "", MinHeight = 32 };
            var notesBox = new TextBox { Text = fresh.Notes ?? "", AcceptsReturn = true, MaxHeight = 80, MinHeight = 40 };
            var scoreLabel = new TextBlock { Text = fresh.UserScore.ToString(), FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, MinWidth = 24 };
            var scoreSlider = new Slider { Value = fresh.UserScore, Minimum = 0, Maximum = 10, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 200 };
            // The slider snaps to whole ticks 0–10, and the label is refreshed only on Value
            // changes, rounding the same way the save step does.
            scoreSlider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) scoreLabel.Text = ((int)Math.Round(scoreSlider.Value)).ToString(); };
            var scorePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { scoreSlider, scoreLabel } };

            // Each option becomes a checkbox carrying its byte CodeID; the last selector supplies
            // the item's id string.
            var scenesPanel = BuildCheckBoxPanel(sceneOptions, selectedScenes, s => s.CodeID, s => s.DisplayName, s => s.FlightSceneId);
            var scenesScroll = new ScrollViewer { Content = scenesPanel, MaxHeight = 120, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

            var tagsPanel = BuildCheckBoxPanel(tagOptions, selectedTags, t => t.CodeID, t => t.DisplayName, t => t.FeatureTagId);
            var tagsScroll = new ScrollViewer { Content = tagsPanel, MaxHeight = 120, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

            var subjectivePanel = BuildCheckBoxPanel(subjectiveOptions, selectedSubjective, t => t.CodeID, t => t.DisplayName, t => t.SubjectiveID);
            var subjectiveScroll = new ScrollViewer { Content = subjectivePanel, MaxHeight = 120, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

            var dialog = StandardFormDialog.Create("编辑配置信息", this, "✏\uFE0F");
            bool saved = await dialog
                .AddField("飞机名称", craftNameBox)
                .AddField("评分 (0-10)", scorePanel)
                .AddField("使用场景", scenesScroll)
                .AddField("功能标签", tagsScroll)
                .AddField("主观标签", subjectiveScroll)
                .AddField("备注", notesBox)
                .WithConfirmText("保存")
                .ShowAsync();
            // Cancelling the dialog returns without touching the record or the database.
            if (!saved) return;
            // Blank or whitespace-only text is stored as null; other text is trimmed, e.g. "  Quad
            // 5 " becomes "Quad 5".
            fresh.CraftName = string.IsNullOrWhiteSpace(craftNameBox.Text) ? null : craftNameBox.Text.Trim();
            fresh.Notes = string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim();
            fresh.UserScore = (int)Math.Round(scoreSlider.Value);
            // A section with nothing checked is stored as null rather than "[]", which
            // ParseSelectedCodes reads back as an empty set; code-0 entries are not written back.
            fresh.ScenesJson = CollectCheckedCodes(scenesPanel);
            fresh.FeatureTagsJson = CollectCheckedCodes(tagsPanel);
            fresh.SubjectiveTagsJson = CollectCheckedCodes(subjectivePanel);
            db.BfConfigs.Update(fresh);
            // SyncStatus is reset to 0 on the tracked entity before SaveChanges, so the flag is
            // written in the same save; DataSyncService is then notified with this config id.
            fresh.SyncStatus = 0;
            db.SaveChanges();
            DataSyncService.FireSyncConfig(fresh.ConfigId);
            // Reloads the aircraft's config list so the edited values are displayed.
            LoadAircraftConfigs(aircraft.AircraftId);
            ShowToast("配置信息已更新", "success");
        }
        catch (Exception ex) { ShowToast("修改失败: " + ex.Message, "error"); }
    }

    /// <summary>
    /// Converts a JSON string array into byte codes. Example: ["3","7","x","300"] gives {3, 7}; a
    /// GUID string adds 0; null, whitespace, non-array or malformed JSON gives an empty set because
    /// the exception is swallowed.
    /// </summary>
    private static HashSet<byte> ParseSelectedCodes(string? json)
    {
        var result = new HashSet<byte>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            var arr = System.Text.Json.JsonSerializer.Deserialize<string[]>(json);
            if (arr != null) foreach (var s in arr) { if (byte.TryParse(s, out var b)) result.Add(b); else if (Guid.TryParse(s, out _)) result.Add(0); }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Builds one horizontally wrapping checkbox per item, in list order; a box starts checked when
    /// its code is in selectedCodes. An empty list yields only a dimmed placeholder text, which
    /// CollectCheckedCodes ignores because it reads only CheckBox children.
    /// </summary>
    private static Avalonia.Controls.WrapPanel BuildCheckBoxPanel<T>(List<T> items, HashSet<byte> selectedCodes, Func<T, byte> codeSelector, Func<T, string> nameSelector, Func<T, string> idSelector)
    {
        var panel = new Avalonia.Controls.WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var item in items)
        {
            var code = codeSelector(item);
            var name = nameSelector(item);
            var idKey = idSelector(item);
            bool isChecked = selectedCodes.Contains(code) || (code == 0 && idKey != null && selectedCodes.Contains(0) && JsonContainsId(idKey, null));
            var cb = new Avalonia.Controls.CheckBox { Content = name, IsChecked = isChecked, Margin = new Avalonia.Thickness(0, 2, 8, 2) };
            // The tag must stay a boxed byte: CollectCheckedCodes matches it with "is byte" and
            // skips anything else.
            cb.Tag = code;
            panel.Children.Add(cb);
        }
        if (items.Count == 0) panel.Children.Add(new Avalonia.Controls.TextBlock { Text = "(暂无选项)", Opacity = 0.5 });
        return panel;
    }

    /// <summary>
    /// Returns whether targetId appears in a JSON string array; an empty targetId, a null json
    /// (read as "[]") or unparsable JSON all give false.
    /// </summary>
    private static bool JsonContainsId(string targetId, string? json)
    {
        if (string.IsNullOrEmpty(targetId)) return false;
        try { var arr = System.Text.Json.JsonSerializer.Deserialize<string[]>(json ?? "[]"); return arr?.Contains(targetId) == true; }
        catch { return false; }
    }

    /// <summary>
    /// Reverses ParseSelectedCodes for the checked boxes: with codes 3 and 7 checked it returns
    /// ["3","7"] in panel order; code 0 is never written, and when nothing qualifies it returns
    /// null.
    /// </summary>
    private static string? CollectCheckedCodes(Avalonia.Controls.WrapPanel panel)
    {
        var codes = panel.Children.OfType<Avalonia.Controls.CheckBox>()
            .Where(cb => cb.IsChecked == true && cb.Tag is byte b && b > 0)
            .Select(cb => ((byte)cb.Tag).ToString()).ToList();
        if (codes.Count == 0) return null;
        return System.Text.Json.JsonSerializer.Serialize(codes);
    }
    #region CLI 工具箱

    /// <summary>
    /// 初始化 CLI 工具箱和预设管理器
    /// </summary>
    private void InitCliToolBox()
    {
        // The toolbox view model starts with the current connection state; later changes arrive
        // through the PropertyChanged handler below.
        var cliToolBoxVM = new GardeTro.SimpleDiag.ViewModels.CliToolBoxViewModel
        {
            IsConnected = _viewModel.IsConnected
        };

        // ── 写入 FC 委托 ──
        cliToolBoxVM.WriteToFcFunc = async (commands, save) =>
        {
            // Without an open MSP connection nothing is sent and every command is reported failed,
            // e.g. 5 commands give (0, 5).
            if (_msp == null || !_msp.IsConnected) return (0, commands.Count);

            // 批量写入期间暂停，避免抢占串口
            _isPaused = true;
            try
            {
                // Progress is reported only for batches of more than two commands; with 8 commands
                // and 2 sent the bar reads 25.
                if (commands.Count > 2)
                {
                    // Progress<int> posts each report to the synchronization context current when
                    // it is created, not to the sending thread.
                    var progress = new Progress<int>(sent =>
                    {
                        cliToolBoxVM.WriteProgressText = $"正在写入… {sent}/{commands.Count}";
                        cliToolBoxVM.WriteProgress = (double)sent / commands.Count * 100;
                    });
                    return await _msp.WriteCliConfigAsync(commands, save, progress);
                }
                else
                {
                    return await _msp.WriteCliConfigAsync(commands, save);
                }
            }
            catch (OperationCanceledException)
            {
                // Both catch blocks call ForceExitCliMode and rethrow, so the caller still sees
                // the original exception; finally clears _isPaused on every path.
                _msp.ForceExitCliMode();
                throw;
            }
            catch (Exception)
            {
                _msp.ForceExitCliMode();
                throw;
            }
            finally
            {
                _isPaused = false;
            }
        };

        // ── IsConnected 同步（单向: VM -> CliVM）──
        _viewModel.PropertyChanged += (s, e) =>
        {
            // Only IsConnected is forwarded, and only from the main view model to the toolbox one.
            if (e.PropertyName == nameof(_viewModel.IsConnected))
                cliToolBoxVM.IsConnected = _viewModel.IsConnected;
        };

        // 绑定到 MainWindowViewModel 和 AXAML 占位 UserControl
        _viewModel.CliToolBoxVM = cliToolBoxVM;

        // ★★★ 由 AXAML InitializeComponent 创建的占位实例，仅设 DataContext（子树自动继承）
        CliToolBoxPageView.DataContext = cliToolBoxVM;
    }

    /// <summary>
    /// 写入单条预设到飞控（来自预设管理卡片）
    /// </summary>
    private async Task WriteCliToFcAsync(string cliCommands)
    {
        // Both the view-model connection flag and an MSP instance are required; otherwise an error
        // toast is shown and nothing is written.
        if (!_viewModel.IsConnected || _msp == null)
        {
            ShowToast("未连接飞控", "error");
            return;
        }

        // Splits on '\n' and trims, which also strips the '\r' of CRLF text; blank lines and lines
        // starting with '#' are dropped. Example: "# header\r\nset a = 1\r\n\r\nsave" keeps "set a
        // = 1" and "save".
        var lines = cliCommands.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var validCmds = lines.Select(l => l.Trim()).Where(c => !string.IsNullOrEmpty(c) && !c.StartsWith("#")).ToList();
        if (validCmds.Count == 0)
        {
            ShowToast("没有可用的 CLI 命令", "warning");
            return;
        }

        // As in the toolbox delegate, the progress bar appears only for more than two commands;
        // for smaller batches progress is null.
        bool showProgress = validCmds.Count > 2;
        if (showProgress)
        {
            _viewModel.IsWriting = true;
            _viewModel.WriteProgressText = $"正在写入… 0/{validCmds.Count}";
            _viewModel.WriteProgressPercent = 0;
        }

        // Commands containing both "osd_" and "_pos =" are counted only for logging; all valid
        // commands are still sent.
        var osdCommands = validCmds.Where(c => c.Contains("osd_") && c.Contains("_pos =")).ToList();
        Log($"[OSD写入] 准备发送 {validCmds.Count} 条命令 (其中 OSD 元素位置 {osdCommands.Count} 条)");
        if (osdCommands.Count > 0) Log($"[OSD写入] 示例: {osdCommands[0]}");

        // 写入期间串口被 CLI 占用，先暂停
        _isPaused = true;
        try
        {
            IProgress<int> progress = showProgress ? new Progress<int>(sent =>
            {
                _viewModel.WriteProgressText = $"正在写入… {sent}/{validCmds.Count}";
                _viewModel.WriteProgressPercent = (double)sent / validCmds.Count * 100;
            }) : null;

            // save: true is always passed here; the call returns sent and failed counts.
            var (sent, failed) = await _msp.WriteCliConfigAsync(validCmds, save: true, progress: progress);

            if (showProgress)
            {
                _viewModel.WriteProgressText = "正在保存配置…";
                _viewModel.WriteProgressPercent = 100;
            }

            // Zero sent counts as failure whatever failed holds; a partial write still reports
            // success with the failure count appended, e.g. 10 sent and 2 failed.
            if (sent > 0)
                ShowToast($"已发送 {sent} 条命令并保存{(failed > 0 ? $"（{failed} 条失败）" : "")}", "success");
            else
                ShowToast("写入失败：串口断开", "error");
        }
        catch (Exception ex)
        {
            // On an exception the controller is forced out of CLI mode and the error goes to a
            // toast instead of propagating.
            _msp.ForceExitCliMode();
            ShowToast("写入失败: " + ex.Message, "error");
        }
        finally
        {
            // Runs on success and failure alike; progress state is reset only if it was shown.
            _isPaused = false;
            if (showProgress)
            {
                _viewModel.IsWriting = false;
                _viewModel.WriteProgressText = "";
            }
        }
    }

    #endregion

    #region 配置黑盒导入

    /// <summary>
    /// 批量导入黑盒日志到指定配置下（文件选择器可多选）
    /// 保存到本地缓存目录
    /// </summary>
    private async Task ImportBlackboxForConfigAsync(BfConfigRecord cfg, AircraftRecord aircraft)
    {
        // Any failure outside the per-file loop, including in the picker, ends in an error toast
        // and a log line.
        try
        {
            var provider = StorageProvider;
            var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "为「" + (cfg.CraftName ?? cfg.ConfigId[..8]) + "」选择黑盒日志文件（可多选）",
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("黑盒日志文件")
                    {
                        // These filters only guide the picker; the "*" filter lets any file
                        // through, and ImportBlackboxFileAsync decides what is accepted.
                        Patterns = new[] { "*.txt", "*.log", "*.bbl", "*.csv", "*.blackbox" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("所有文件")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            };

            var result = await provider.OpenFilePickerAsync(options);
            // Cancelling the picker returns with no toast and no list reload.
            if (result.Count == 0) return;

            var aircraftId = aircraft.AircraftId;
            var configId = cfg.ConfigId;

            int imported = 0;
            int skipped = 0;

            // Files are imported one at a time; a null result or an exception counts that file as
            // skipped and the loop continues, so one bad file does not stop the batch.
            for (int fileIdx = 0; fileIdx < result.Count; fileIdx++)
            {
                var file = result[fileIdx];
                var sourcePath = file.Path.LocalPath;
                var fileName = Path.GetFileName(file.Name);

                try
                {
                    if (await ImportBlackboxFileAsync(sourcePath, fileName, aircraftId, configId) == null) { skipped++; continue; }

                    imported++;
                }
                catch (Exception ex)
                {
                    Log($"[导入黑盒] 处理 {fileName} 出错: {ex.Message}");
                    skipped++;
                }
            }

            // The blackbox list is reloaded once after the loop, even if nothing was imported.
            LoadConfigBlackboxes(configId);

            // Shows a warning instead of success when every file was skipped, e.g. 0 imported and
            // 3 skipped.
            if (imported > 0 || skipped > 0)
            {
                ShowToast(
                    $"导入完成：成功 {imported} 个" + (skipped > 0 ? $"，跳过 {skipped} 个" : ""),
                    imported > 0 ? "success" : "warning");
            }
            Log($"[导入黑盒] 配置[{configId}] 导入结果: 成功{imported}, 跳过{skipped}");
        }
        catch (Exception ex)
        {
            ShowToast("导入失败: " + ex.Message, "error");
            Log("[导入黑盒] 异常: " + ex.Message);
        }
    }

    /// <summary>
    /// Imports one blackbox log into an aircraft (and config): the file is stored under the aircraft's
    /// bf_blackboxs folder and recorded in client_data.db. Returns the stored file's path, or null
    /// when the log is skipped (missing, already stored, unreadable or shorter than 30 s).
    /// </summary>
    internal static async Task<string?> ImportBlackboxFileAsync(string sourcePath, string fileName, string aircraftId, string? configId)
    {
        // 计算 SHA256 hash
        string fileHash;
        // A missing source returns null before any hashing.
        if (!File.Exists(sourcePath)) return null;

        // The hash is SHA-256 of the file content as lowercase hex, so the same log under another
        // name or path still counts as a duplicate.
        using (var sha256 = SHA256.Create())
        using (var stream = File.OpenRead(sourcePath))
        {
            var hashBytes = await sha256.ComputeHashAsync(stream);
            fileHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        // 检查是否已导入（Hash 去重）
        var db = CreateClientDb();
        // Duplicates are checked per aircraft: the same hash under a different aircraft is
        // imported again. With no DB context the check passes; the context is disposed before
        // parsing starts.
        bool exists = db != null && db.BlackBoxes.Any(b => b.AircraftId == aircraftId && b.FileHash == fileHash);
        if (db != null) db.Dispose();
        if (exists) return null;

        // 解析黑盒统计
        var analyzer = new BlackBoxAnalyzer();
        var loadResult = await analyzer.LoadFileAsync(sourcePath);
        // A log the analyzer fails to load is skipped before any file is copied or row written.
        if (!loadResult) return null;

        var duration = analyzer.Statistics.Duration;
        if (duration < 30) return null; // < 30s 跳过

        var stats = analyzer.Statistics;
        var summary = analyzer.Summary;

        // Maps the extension to a stored format: .csv gives "csv", .log or .txt give "log", and
        // everything else, including .bbl, .blackbox or no extension, gives "bbl". The same value
        // becomes the cached file's extension.
        var ext = Path.GetExtension(fileName)?.TrimStart('.').ToLowerInvariant() ?? "bbl";
        var fileFormat = ext switch
        {
            "csv" => "csv",
            "log" or "txt" => "log",
            _ => "bbl"
        };

        var blackBoxId = Guid.NewGuid().ToString();
        // Speeds are multiplied by 3.6 (m/s to km/h), so 10 becomes 36; Duration is multiplied by
        // 1000 for DurationMs; HasGPS falls back to sampling frames when the summary reports none.
        var record = new BlackBoxRecord
        {
            BlackBoxId = blackBoxId,
            AircraftId = aircraftId,
            BfConfigId = configId,
            FileSizeBytes = new FileInfo(sourcePath).Length,
            FileHash = fileHash,
            FileFormat = fileFormat,
            SampleRate = summary.SampleRate,
            HasGPS = summary.HasGPS || CheckFramesForGPS(analyzer.Frames),
            TotalDataPoints = analyzer.FrameCount,
            DurationMs = duration * 1000,
            MaxSpeed = stats.MaxSpeed * 3.6, // m/s -> km/h
            AvgSpeed = stats.AvgSpeed * 3.6,
            MaxG = stats.MaxG,
            AvgG = stats.AvgG,
            UploadedAt = DateTime.UtcNow
        };

        // 复制文件到本地缓存目录
        var blackboxesDir = LocalUserContext.GetLocalBlackboxesDir(aircraftId);
        Directory.CreateDirectory(blackboxesDir);
        var fileExt = record.FileFormat ?? "bbl";
        // The copy is named ShortId(BlackBoxId) plus the format extension; overwrite: false makes
        // File.Copy throw if that name exists, and the exception reaches the caller.
        var localPath = Path.Combine(blackboxesDir,
            LocalUserContext.ToShortId(blackBoxId) + "." + fileExt);
        File.Copy(sourcePath, localPath, overwrite: false);

        // 存入本地 DB
        var saveDb = CreateClientDb();
        if (saveDb != null)
        {
            saveDb.BlackBoxes.Add(record);
            // SaveChanges runs on a thread-pool thread so the awaiting caller is not blocked; the
            // record is added only when a context can be created.
            await Task.Run(() => saveDb.SaveChanges());
            saveDb.Dispose();
        }

        // 同步到服务器（独立重试队列）
        DataSyncService.FireSyncBlackbox(record.BlackBoxId);
        // Returns the cached copy's path, after DataSyncService has been notified with the new
        // BlackBoxId.
        return localPath;
    }

    /// <summary>
    /// Samples evenly spaced frames with step = max(1, Count / 200): 1000 frames are checked at
    /// indices 0, 5, …, 995, while 150 frames are all checked.
    /// </summary>
    private static bool CheckFramesForGPS(IReadOnlyList<BlackBoxFrame> frames)
    {
        if (frames == null || frames.Count == 0) return false;
        int gpsCount = 0, checked_ = 0;
        int step = Math.Max(1, frames.Count / 200);
        for (int i = 0; i < frames.Count; i += step)
        {
            var f = frames[i];
            checked_++;
            // A frame counts as having GPS when latitude, longitude or altitude is nonzero, or
            // speed or satellite count is positive.
            if (f.GPSLat != 0 || f.GPSLon != 0 || f.GPSSpeed > 0 || f.GPSAlt != 0 || f.GPSNumSats > 0) gpsCount++;
            // After 10 samples, reaching a tenth of them (integer division, so 1 of 10–19, 2 of
            // 20–29) returns early; since the final return is true for any GPS sample, this exit
            // only saves work.
            if (checked_ >= 10 && gpsCount >= checked_ / 10) return true;
        }
        // Null or empty frame lists give false; otherwise true when any sampled frame had GPS.
        return checked_ > 0 && gpsCount > 0;
    }
    #endregion
}
