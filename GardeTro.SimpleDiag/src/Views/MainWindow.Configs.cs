/*
 * Builds the panel that lists an aircraft's flight-controller configuration records and wires up
 * what can be done with each record. BuildConfigListContent shows a placeholder when the list is
 * empty. Otherwise it stacks one card per record inside a vertical scroller and hands each card to
 * BuildConfigCardMenu. That menu routes each item to a section detail dialog, blackbox import or
 * download, restore to the flight controller, opening the raw file, editing or deleting. Deleting
 * asks for confirmation, removes the record together with its blackbox rows and files, then
 * reloads the list through LoadAircraftConfigs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GardeTro.Comm.Client.Data;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views {
    public partial class MainWindow : Window {
        /// <summary>
        /// Returns a new StackPanel on every call, holding either the empty-state message or a
        /// scrollable list of cards. The configs list must be non-null, since Count is read first,
        /// and the cards follow the order of the list as given.
        /// </summary>
        private Control BuildConfigListContent(List<BfConfigRecord> configs, AircraftRecord aircraft) {
            var container = new StackPanel { Spacing = 16 };

            // An empty list gets three centred lines (icon, title, hint) instead of a scroller, so
            // the caller never receives an empty list panel.
            if (configs.Count == 0) {
                var center = new StackPanel {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 32, 0, 0),
                    Spacing = 12
                };
                center.Children.Add(new TextBlock { Text = "📭", FontSize = 36,
                    HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#666666")) });
                center.Children.Add(new TextBlock { Text = "暂无飞控配置记录", FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#8b949e")) });
                center.Children.Add(new TextBlock { Text = "新增飞机时自动备份 CLI dump 会生成配置记录", FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#555555")) });
                container.Children.Add(center);
            } else {
                // Horizontal scrolling is disabled, so cards are measured to the available width
                // and the wrapping details line wraps instead of widening the card.
                var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
                var list = new StackPanel { Spacing = 8 };

                foreach (var cfg in configs) {
                    // DataContext carries the record on the card itself. The hand cursor marks the
                    // card as interactive, and its actions come from the menu attached at the end
                    // of the loop.
                    var card = new Border {
                        Background = new SolidColorBrush(Color.Parse("#161b22")),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Padding = new Avalonia.Thickness(16), BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
                        BorderThickness = new Avalonia.Thickness(1),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        DataContext = cfg
                    };
                // Column 0 is Auto-sized for the fixed 36×36 icon, and column 1 takes the
                // remaining width for the text. Three rows are defined, but neither child sets a
                // row, so both sit in row 0.
                var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.RowDefinitions.Add(new RowDefinition());

                    // Icon
                    var iconPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Top };
                    var iconBorder = new Border {
                        Background = new SolidColorBrush(Color.Parse("#1a3a5c")),
                        CornerRadius = new Avalonia.CornerRadius(6),
                        Width = 36, Height = 36
                    };
                    var iconText = new TextBlock {
                        Text = "⚙", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#00d4ff"))
                    };
                    iconBorder.Child = iconText;
                    iconPanel.Children.Add(iconBorder);
                    grid.Children.Add(iconPanel);

                    // Info
                    var info = new StackPanel {
                        Spacing = 6, Margin = new Avalonia.Thickness(10, 0, 0, 0) };
                    info.Children.Add(new TextBlock {
                        Text = $"配置 #{cfg.ConfigId[..Math.Min(8, cfg.ConfigId.Length)]}", FontSize = 14,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#e6edf3"))
                    });

                    var tagsPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
                    // Each tag is added only when its field has visible text, so null, empty or
                    // whitespace-only values leave no gap in the row.
                    if (!string.IsNullOrWhiteSpace(cfg.FirmwareVersion))
                        tagsPanel.Children.Add(new TextBlock { Text = cfg.FirmwareVersion, FontSize = 11,
                            Foreground = new SolidColorBrush(Color.Parse("#00d4ff")) });
                    if (!string.IsNullOrWhiteSpace(cfg.FirmwareType))
                        tagsPanel.Children.Add(new TextBlock { Text = cfg.FirmwareType, FontSize = 11,
                            Foreground = new SolidColorBrush(Color.Parse("#00d4ff")) });
                    if (!string.IsNullOrWhiteSpace(cfg.BoardName))
                        tagsPanel.Children.Add(new TextBlock { Text = cfg.BoardName, FontSize = 11,
                            Foreground = new SolidColorBrush(Color.Parse("#00d4ff")) });
                    if (!string.IsNullOrWhiteSpace(cfg.ImportSource)) {
                        // The three known source codes map to fixed display labels. Any other
                        // non-blank value is shown exactly as stored.
                        var srcLabel = cfg.ImportSource switch {
                            "serial" => "串口备份", "file" => "文件导入", "community" => "社区下载",
                            _ => cfg.ImportSource
                        };
                        var srcBorder = new Border {
                            Background = new SolidColorBrush(Color.Parse("#22223333")),
                            CornerRadius = new Avalonia.CornerRadius(4),
                            Padding = new Avalonia.Thickness(6, 2),
                            Child = new TextBlock { Text = srcLabel, FontSize = 10,
                                Foreground = new SolidColorBrush(Color.Parse("#8b949e")) }
                        };
                        tagsPanel.Children.Add(srcBorder);
                    }
                    info.Children.Add(tagsPanel);

                    // Optional facts are collected first and joined with " | ", so only present
                    // values appear. For example, a name and a size with no notes give "名称: X |
                    // 大小: …". When none are present, the line is omitted entirely.
                    var details = new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(cfg.CraftName)) details.Add($"名称: {cfg.CraftName}");
                    if (cfg.FileSizeBytes.HasValue) details.Add($"大小: {FormatFileSize(cfg.FileSizeBytes.Value)}");
                    if (!string.IsNullOrWhiteSpace(cfg.Notes)) details.Add(cfg.Notes);

                    if (details.Count > 0)
                        info.Children.Add(new TextBlock { Text = string.Join(" | ", details), FontSize = 12,
                            Foreground = new SolidColorBrush(Color.Parse("#8b949e")), TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        });

                    // The upload timestamp is converted to the machine's local time before
                    // formatting, so the shown time depends on the viewer's time zone.
                    info.Children.Add(new TextBlock { Text = $"导入时间: {cfg.UploadedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                        FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#555555")) });

                    grid.Children.Add(info);
                    // Only the info panel needs an explicit column. The icon panel stays in the
                    // default column 0.
                    Grid.SetColumn(info, 1);

                    card.Child = grid;
                    // The menu is attached to the card before the card is added to the list.
                    BuildConfigCardMenu(card, cfg, aircraft);
                    list.Children.Add(card);
                }

                scroll.Content = list;
                container.Children.Add(scroll);
            }
            return container;
        }

        /// <summary>
        /// Creates a fresh menu for one card. Every handler closes over this card's cfg and
        /// aircraft, so each card acts only on its own record.
        /// </summary>
        public void BuildConfigCardMenu(Border cardBorder, GardeTro.Comm.Client.Data.BfConfigRecord cfg, GardeTro.Comm.Client.Data.AircraftRecord aircraft) {
            // The connection flag is read once here and passed to the download and restore items.
            // Those items therefore reflect the state when the menu was built, not when it is
            // later opened or clicked.
            var isConnected = _viewModel.IsConnected;
            var menu = GardeTro.UI.Controls.StandardContextMenu.Create()
                .AddItem("遥控控制", "🎮", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.AuxChannels))
                .AddItem("PID详情", "📊", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.PID))
                .AddItem("RATE详情", "📈", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.Rate))
                .AddItem("滤波器", "🎛\uFE0F", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.Filter))
                .AddItem("接收机", "📡", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.Receiver))
                .AddItem("OSD设置", "📺", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.OSD))
                .AddItem("失控保护", "🛡\uFE0F", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.Failsafe))
                .AddItem("基础设置", "🔧", (_, _) => ShowConfigDetailDialog(cfg, aircraft, ConfigSectionType.Master))
                .AddSeparator()
                .AddItem("导入黑盒子", "📥", async (_, _) => await ImportBlackboxForConfigAsync(cfg, aircraft))
                .AddItem("下载黑盒子", "⬇\uFE0F", async (_, _) => await DownloadBlackboxForConfigAsync(cfg, aircraft), false, isConnected, null)
                .AddItem("恢复配置", "🔄", async (_, _) => await RestoreConfigToFcAsync(cfg, aircraft), false, isConnected, null)
                .AddSeparator()
                .AddItem("打开原文件", "📄", (_, _) => OpenConfigOriginalFile(cfg, aircraft))
                .AddItem("编辑", "✏\uFE0F", async (_, _) => await EditConfigAsync(cfg, aircraft))
                .AddItem("删除", "🗑\uFE0F", (_, _) => DeleteConfig_Click(cfg, aircraft), true, true, null);

            // Binds the built menu to the card, so all the actions above are reached from the
            // card.
            menu.AttachTo(cardBorder);
        }

        /// <summary>
        /// Declared async void because it is called from a menu handler that does not await it. All
        /// work after the dialog sits inside try/catch, so failures surface as an error toast.
        /// </summary>
        public async void DeleteConfig_Click(GardeTro.Comm.Client.Data.BfConfigRecord cfg, GardeTro.Comm.Client.Data.AircraftRecord aircraft) {
            // Only a null CraftName falls back to the creation time in "yyyy-MM-dd HH:mm" form. An
            // empty name is shown as it is.
            var configDisplay = cfg.CraftName ?? cfg.CreatedAt.ToString("yyyy-MM-dd HH:mm");
            var confirmed = await StandardConfirmDialog.ShowDeleteAsync(this, $"确定要删除配置「{configDisplay}」吗？\n\n这将同时删除关联的黑盒子数据文件。\n\n此操作不可恢复！", "删除确认");
            if (!confirmed) return;
            try {
                var db = CreateClientDb();
                // If no database context can be created, the method returns without a toast or any
                // deletion.
                if (db == null) return;
                // The query is materialised with ToList before any Remove, so the tracked set is
                // not changed while it is being enumerated. Logs are matched on BfConfigId equal
                // to this ConfigId, and they are removed in the same SaveChanges as the config, so
                // the config and its logs are written together. Their files go after the save.
                var files = new List<string> { Path.Combine(GardeTro.Comm.Client.LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId), GardeTro.Comm.Client.LocalUserContext.ToShortId(cfg.ConfigId) + ".txt") };
                foreach (var bb in db.BlackBoxes.Where(b => b.BfConfigId == cfg.ConfigId).ToList())
                {
                    db.BlackBoxes.Remove(bb);
                    // Each blackbox file path uses that blackbox's own AircraftId and its stored
                    // FileFormat as the extension, for example "<shortId>.bbl" when FileFormat is
                    // "bbl".
                    files.Add(Path.Combine(GardeTro.Comm.Client.LocalUserContext.GetLocalBlackboxesDir(bb.AircraftId), GardeTro.Comm.Client.LocalUserContext.ToShortId(bb.BlackBoxId) + "." + bb.FileFormat));
                }
                db.BfConfigs.Remove(cfg);
                ((Microsoft.EntityFrameworkCore.DbContext)db).SaveChanges();
                // Files are removed only after the save succeeds. The existence check skips paths
                // that are already gone, so missing files are not treated as errors.
                foreach (var file in files)
                    if (File.Exists(file)) File.Delete(file);
                // Reloads the list from the database so the deleted card disappears, then confirms
                // the deletion with a success toast.
                LoadAircraftConfigs(aircraft.AircraftId);
                ShowToast($"配置「{configDisplay}」已删除", "success");
            } catch (Exception ex) { ShowToast($"删除失败: {ex.Message}", "error"); }
        }
    }
}
