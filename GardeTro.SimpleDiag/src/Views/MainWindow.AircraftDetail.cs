/*
 * Handles the aircraft side of the main window. It imports CLI dump text files as config records
 * for the selected aircraft, and it fills the selected-aircraft panel through the view model. It
 * also builds the aircraft detail dialog and the config list dialog in code. On import, each file
 * is parsed, rejected if it has no firmware version, and checked for duplicates by SHA-256 within
 * that aircraft. Each accepted file is then copied into the aircraft's local config folder, saved
 * as a record and handed to the sync service. The detail dialog reloads the aircraft from the
 * local database, fetches lookup lists through the service client, counts the aircraft's configs
 * and then builds its controls; if any of these steps fails, it falls back to the passed aircraft,
 * empty lists or a count of zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Dialogs;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>导入本地配置文件</summary>
    private async void ImportLocalConfigMenu_Click(object? sender, RoutedEventArgs e)
    {
        // The selection is copied into a local, so every file in the loop and the later refresh
        // use the same aircraft even if _selectedAircraft changes during the awaits.
        var aircraft = _selectedAircraft;
        if (aircraft is null)
        {
            ShowToast("请先选择一架飞机", "warning");
            return;
        }

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "选择飞控配置文件（CLI dump）",
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("CLI 配置文件") { Patterns = new[] { "*.txt" } },
                    new Avalonia.Platform.Storage.FilePickerFileType("所有文件") { Patterns = new[] { "*" } }
                }
            });

            // When the picker is cancelled it returns an empty list, so the method ends here with
            // no toast.
            if (files.Count == 0) return;

            int successCount = 0;
            int skipCount = 0;
            BfConfigRecord? lastImportedConfig = null;

            foreach (var file in files)
            {
                try
                {
                    // A new parser is made for each file; any exception from parsing or copying is
                    // caught by the inner catch and counted as a skip, so one bad file does not
                    // stop the others.
                    var parser = new CliConfigParser();
                    var parsed = parser.Parse(file.Path.LocalPath);

                    // A blank firmware version is the only validity check on the parsed content;
                    // such files are skipped with a visible warning rather than just a log line.
                    if (string.IsNullOrWhiteSpace(parsed.FirmwareVersion))
                    {
                        ShowToast($"跳过无效配置: {file.Name}（无法识别固件版本）", "warning");
                        skipCount++;
                        continue;
                    }

                    // SHA-256 去重
                    var fileHash = ComputeSha256(file.Path.LocalPath);
                    // When CreateClientDb returns null, the file is counted neither as a success
                    // nor as a skip, so it silently drops out of both totals.
                    var db = CreateClientDb();
                    if (db != null)
                    {
                        // Duplicates are matched by aircraft and hash together, so the same file
                        // can still be imported for a different aircraft.
                        var existing = db.BfConfigs.FirstOrDefault(c => c.AircraftId == aircraft.AircraftId && c.FileHash == fileHash);
                        if (existing != null)
                        {
                            Log($"[导入配置] 跳过重复: {file.Name}");
                            skipCount++;
                            continue;
                        }

                        // FirmwareType falls back to "Betaflight" when the parser leaves it null;
                        // the file size is read from the source path, not from the copy.
                        var record = new BfConfigRecord
                        {
                            AircraftId = aircraft.AircraftId,
                            CraftName = parsed.CraftName,
                            PilotName = parsed.PilotName,
                            FirmwareVersion = parsed.FirmwareVersion,
                            FirmwareType = parsed.FirmwareType ?? "Betaflight",
                            BoardName = parsed.BoardName,
                            ImportSource = "file",
                            UploadedAt = DateTime.UtcNow,
                            FileSizeBytes = new FileInfo(file.Path.LocalPath).Length,
                            FileHash = fileHash
                        };

                        // 复制文件到飞机目录
                        var dir = LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId);
                        // CreateDirectory does nothing if the folder already exists, so it is safe
                        // to call for every file.
                        Directory.CreateDirectory(dir);
                        // The destination name is built from record.ConfigId before the record is
                        // saved, so the file name uses the id the record holds once it is
                        // constructed.
                        var destPath = Path.Combine(dir, LocalUserContext.ToShortId(record.ConfigId) + ".txt");
                        // The copy uses overwrite mode, so an existing file with the same short id
                        // is replaced instead of throwing.
                        File.Copy(file.Path.LocalPath, destPath, true);

                        // The steps run in order: copy the file, save the record, then fire the
                        // sync with the record's id.
                        db.BfConfigs.Add(record);
                        db.SaveChanges();
                        DataSyncService.FireSyncConfig(record.ConfigId);

                        // Only the last successful record is kept; it is the one the guide dialog
                        // offers to edit when several files are imported.
                        lastImportedConfig = record;
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    Log($"[导入配置] 处理失败 {file.Name}: {ex.Message}");
                    skipCount++;
                }
            }

            // The hangar list and the config list are refreshed only when at least one file was
            // saved.
            if (successCount > 0)
            {
                RefreshHangarList();
                LoadAircraftConfigs(aircraft.AircraftId);

                // 弹出引导对话框
                if (lastImportedConfig is not null)
                {
                    var guideResult = await StandardConfirmDialog.ShowAsync(
                        this,
                        "配置已经导入，请继续给配置打分，并为配置设置好标签，以利于后续的模型训练！\n\n没有评分的配置，无法用于模型训练。",
                        "导入成功",
                        "确定",
                        "稍后再说",
                        "✅",
                        "#00d4ff");

                    // Choosing the confirm button opens the editor for the last imported config
                    // and returns, so the summary toast is not shown on that path.
                    if (guideResult && lastImportedConfig is not null)
                    {
                        await EditConfigAsync(lastImportedConfig, aircraft);
                        return;
                    }
                }

                // For example, three files with two saved and one duplicate give "导入完成：成功 2 个，跳过 1
                // 个"; with no skips the second part is left out.
                ShowToast($"导入完成：成功 {successCount} 个{(skipCount > 0 ? $"，跳过 {skipCount} 个" : "")}", "success");
            }
            else if (skipCount > 0)
            {
                // If nothing was saved or skipped, for example because the database was
                // unavailable for every file, no toast is shown at all.
                ShowToast($"未导入任何配置，跳过 {skipCount} 个", "warning");
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers picker failures and errors from the refresh or the dialogs;
            // errors inside a single file are handled by the inner catch.
            ShowToast("导入配置失败: " + ex.Message, "error");
            Log("[导入配置] 异常: " + ex.Message);
        }
    }

    // ==================== 机库显示 ====================

    public void UpdateSelectedAircraftDisplay()
    {
        // With no selection, every section is hidden and both collections are cleared, so stale
        // configs and blackboxes do not remain on screen.
        var aircraft = _selectedAircraft;
        if (aircraft is null)
        {
            _viewModel.IsSelectedAircraftVisible = false;
            _viewModel.IsConfigSectionsVisible = false;
            _viewModel.IsBlackboxSectionsVisible = false;
            _viewModel.SelectedAircraftConfigs.Clear();
            _viewModel.SelectedConfigBlackboxes.Clear();
            return;
        }

        _viewModel.IsSelectedAircraftVisible = true;
        _viewModel.SelectedAircraftName = aircraft.DisplayName;
        _viewModel.SelectedAircraftHardwareId = aircraft.HardwareIdDisplay;
        // Example: a null type with version "4.4.2" gives "-- 4.4.2"; the Trim removes the
        // trailing space when the version is null, leaving "--".
        _viewModel.SelectedAircraftFirmware = ((aircraft.FirmwareType ?? "--") + " " + aircraft.FirmwareVersion).Trim();
        _viewModel.SelectedAircraftBoard = aircraft.BoardName ?? "--";
        _viewModel.SelectedAircraftFrameName = aircraft.FrameNameSlug ?? "--";
        _viewModel.SelectedAircraftNotes = string.IsNullOrWhiteSpace(aircraft.Notes) ? "暂无备注" : aircraft.Notes;

        // 检查是否已连接（硬件ID匹配）
        _viewModel.IsSelectedAircraftConnected = _viewModel.IsConnected && aircraft.HardwareId == _viewModel.HardwareId;

        // 加载该飞机的飞控配置
        LoadAircraftConfigs(aircraft.AircraftId);
    }

    // ==================== 对话框 ====================

    /// <summary>从 sender 反查 Border.DataContext</summary>
    private static AircraftRecord? GetContextAircraft(object? sender)
    {
        // Only a Border whose DataContext is an AircraftRecord resolves; any other sender yields
        // null.
        if (sender is Border border && border.DataContext is AircraftRecord a) return a;
        return null;
    }

    /// <summary>显示飞机完整信息详情弹窗</summary>
    public async Task ShowAircraftDetailDialogAsync(AircraftRecord aircraft)
    {
        try
        {
            // 从数据库重新加载最新数据
            try
            {
                // A fresh, non-deleted row replaces the passed instance; if the row is missing or
                // deleted, or the query throws, the dialog shows the instance it was given.
                var db = CreateClientDb();
                if (db != null)
                {
                    var fresh = db.Aircrafts.FirstOrDefault(a => a.AircraftId == aircraft.AircraftId && !a.IsDeleted);
                    if (fresh != null)
                    {
                        aircraft = fresh;
                    }
                }
            }
            catch { }

            // -- 查询机架字段名 --
            var frameTypes = new List<FrameTypeItem>();
            var frameStructures = new List<FrameStructureItem>();
            var propSizes = new List<PropSizeItem>();
            var scenes = new List<FlightSceneItem>();

            try
            {
                // The four cached lookups are awaited one after another and assigned only after
                // all four finish, so any exception leaves all four lists empty rather than partly
                // filled.
                var plugin = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());

                var ftResult = await plugin.GetFrameTypesCachedAsync();
                var fsResult = await plugin.GetFrameStructuresCachedAsync();
                var psResult = await plugin.GetPropSizesCachedAsync();
                var scResult = await plugin.GetScenesCachedAsync();

                if (ftResult?.Data is not null) frameTypes = ftResult.Data;
                if (fsResult?.Data is not null) frameStructures = fsResult.Data;
                if (psResult?.Data is not null) propSizes = psResult.Data;
                if (scResult?.Data is not null) scenes = scResult.Data;
            }
            catch { }

            // 飞控配置数量
            int configCount = 0;
            try
            {
                // If the count query fails or the database is null, the dialog shows zero configs.
                var db = CreateClientDb();
                if (db != null)
                    configCount = db.BfConfigs.Count(c => c.AircraftId == aircraft.AircraftId);
            }
            catch { }

            // -- 构建内容区 --
            var content = BuildAircraftDetailContent(
                aircraft: aircraft,
                frameTypes: frameTypes,
                frameStructures: frameStructures,
                propSizes: propSizes,
                scenes: scenes,
                configCount: configCount
            );

            var dlg = StandardDetailDialog.Create(
                "飞机详情",
                this,
                "✈",
                560,
                600);

            // The content is set before the dialog is shown, and showing it is awaited so any
            // exception during display reaches the catch below.
            dlg.WithContent(content);
            dlg.SetCloseOnly();

            await dlg.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowToast($"打开详情失败: {ex.Message}", "error");
        }
    }

    /// <summary>构建飞机详情内容控件</summary>
    private Control BuildAircraftDetailContent(
        AircraftRecord aircraft,
        List<FrameTypeItem> frameTypes,
        List<FrameStructureItem> frameStructures,
        List<PropSizeItem> propSizes,
        List<FlightSceneItem> scenes,
        int configCount)
    {
        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20),
            Spacing = 16
        };

        // 飞机名 + 连接状态
        var titleRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12
        };
        titleRow.Children.Add(new TextBlock
        {
            Text = aircraft.DisplayName,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00ff88")),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });

        // The same rule as in UpdateSelectedAircraftDisplay: the aircraft counts as connected only
        // when a device is connected and its hardware id matches this aircraft.
        bool isConnected = _viewModel.IsConnected && aircraft.HardwareId == _viewModel.HardwareId;
        if (isConnected)
        {
            titleRow.Children.Add(new Avalonia.Controls.Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3fb95020")),
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(8, 3),
                Child = new TextBlock
                {
                    Text = "已连接",
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3fb950")),
                    FontSize = 11,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                }
            });
        }
        else
        {
            titleRow.Children.Add(new Avalonia.Controls.Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333333")),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(6, 2),
                Child = new TextBlock
                {
                    Text = "离线",
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8b949e")),
                    FontSize = 11
                }
            });
        }
        panel.Children.Add(titleRow);

        // 分隔线
        panel.Children.Add(new Avalonia.Controls.Border
        {
            Height = 1,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22ffffff"))
        });

        // 信息网格
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("Auto,*"),
            ColumnSpacing = 16,
            RowSpacing = 12
        };

        // A null Color makes the value use the default light text color, so only the hardware id
        // row is highlighted; the firmware row shows an empty string, not "--", when both parts
        // are null.
        var infoItems = new List<(string Label, string Value, string? Color)>
        {
            ("硬件ID", aircraft.HardwareIdDisplay ?? "--", "#ffa500"),
            ("飞控板", aircraft.BoardName ?? "--", null),
            ("固件", ((aircraft.FirmwareType ?? "") + " " + (aircraft.FirmwareVersion ?? "").Trim()).Trim(), null),
            ("机架型号", aircraft.FrameNameSlug ?? "--", null),
            ("机架类型", LookupDisplayName(frameTypes, aircraft.FrameTypeCodeID), null),
            ("机架结构", LookupDisplayName(frameStructures, aircraft.FrameStructureCodeID), null),
            ("桨尺寸", LookupDisplayName(propSizes, aircraft.PropSizeCodeID), null),
            ("飞行场景", LookupSceneName(scenes, aircraft.FlightScenes), null),
        };

        // One Auto row is made for each item, so the eight entries give "Auto,Auto,…" with eight
        // parts and row i lines up with item i.
        grid.RowDefinitions = Avalonia.Controls.RowDefinitions.Parse(
            string.Join(",", Enumerable.Repeat("Auto", infoItems.Count)));

        // For each item, the label goes in column 0 and the value in column 1 of row i.
        for (int i = 0; i < infoItems.Count; i++)
        {
            var item = infoItems[i];

            var labelTb = new TextBlock
            {
                Text = item.Label + ":",
                FontSize = 13,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8b949e")),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Avalonia.Controls.Grid.SetRow(labelTb, i);
            Avalonia.Controls.Grid.SetColumn(labelTb, 0);
            grid.Children.Add(labelTb);

            var valueTb = new TextBlock
            {
                Text = item.Value,
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Medium,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            if (item.Color != null)
                valueTb.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(item.Color));
            else
                valueTb.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#c9d1d9"));

            Avalonia.Controls.Grid.SetRow(valueTb, i);
            Avalonia.Controls.Grid.SetColumn(valueTb, 1);
            grid.Children.Add(valueTb);
        }

        panel.Children.Add(grid);

        // 备注
        if (!string.IsNullOrWhiteSpace(aircraft.Notes))
        {
            // The notes block, with its separator, appears only when the notes are not blank;
            // empty notes add nothing here, unlike the side panel, which shows "暂无备注".
            panel.Children.Add(new Avalonia.Controls.Border
            {
                Height = 1,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22ffffff"))
            });
            panel.Children.Add(new TextBlock
            {
                Text = "备注:",
                FontSize = 13,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8b949e")),
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = aircraft.Notes,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#c9d1d9"))
            });
        }

        // 底部: 飞控配置数量提示
        panel.Children.Add(new Avalonia.Controls.Border
        {
            Height = 1,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22ffffff"))
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"📋 飞控配置: {configCount} 条记录",
            FontSize = 13,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00d4ff"))
        });

        // The panel is wrapped in a ScrollViewer so long notes scroll inside the dialog's fixed
        // size.
        var scroll = new ScrollViewer
        {
            Content = panel
        };

        return scroll;
    }

    /// <summary>通用查找 ID → 显示名称</summary>
    private static string LookupDisplayName<T>(List<T> items, byte? codeId) where T : class
    {
        // A null code gives "--"; a code with no matching item falls through to its number as
        // text, for example 7 gives "7".
        if (codeId is null) return "--";
        // The match uses runtime type checks because T is only constrained to class; an item of
        // any other type never matches, so such lists always give the number text.
        var match = items.FirstOrDefault(x =>
        {
            if (x is FrameTypeItem ft) return ft.CodeID == codeId;
            if (x is FrameStructureItem fs) return fs.CodeID == codeId;
            if (x is PropSizeItem ps) return ps.CodeID == codeId;
            return false;
        });
        if (match is FrameTypeItem ft2) return ft2.DisplayName;
        if (match is FrameStructureItem fs2) return fs2.DisplayName;
        if (match is PropSizeItem ps2) return ps2.DisplayName;
        return codeId.ToString()!;
    }

    private static string LookupSceneName(List<FlightSceneItem> scenes, string? scenesJson)
    {
        // The stored value is expected to be a JSON array of byte ids, for example "[1,3]", which
        // gives the two display names joined with "、"; an unknown id shows as its number.
        if (string.IsNullOrWhiteSpace(scenesJson)) return "--";
        try
        {
            // If the JSON cannot be read as a byte list, the catch returns the raw stored string
            // instead of failing the dialog.
            var ids = System.Text.Json.JsonSerializer.Deserialize<List<byte>>(scenesJson);
            if (ids == null || ids.Count == 0) return "--";
            var names = ids.Select(id => scenes.FirstOrDefault(s => s.CodeID == id)?.DisplayName ?? id.ToString())
                .Where(n => n != null);
            return string.Join("、", names);
        }
        catch { return scenesJson; }
    }

    /// <summary>弹出飞控配置清单列表对话框</summary>
    private async void ShowAircraftConfigListDialog(AircraftRecord aircraft)
    {
        // Configs are listed newest first by UploadedAt.
        var configs = new List<BfConfigRecord>();
        try
        {
            var db = CreateClientDb();
            if (db != null)
            {
                configs = db.BfConfigs
                    .Where(c => c.AircraftId == aircraft.AircraftId)
                    .OrderByDescending(c => c.UploadedAt)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            // If loading fails, a toast is shown and no dialog opens; a null database instead
            // opens the dialog with an empty list.
            ShowToast("加载配置列表失败: " + ex.Message, "error");
            return;
        }

        // The content is built before the dialog is created, so the dialog only receives finished
        // controls and shows them with only a close action.
        var content = BuildConfigListContent(configs, aircraft);

        var dlg = StandardDetailDialog.Create(
            $"{aircraft.DisplayName} - 飞控配置清单",
            this,
            "📋",
            700,
            520);

        dlg.HideContentFrame();
        dlg.WithContent(content);
        dlg.SetCloseOnly();

        await dlg.ShowAsync();
    }
}
