/*
 * Builds the read-only detail view for one configuration section of a parsed flight-controller CLI
 * dump, as a scrollable stack of Avalonia controls created in code. BuildConfigDetailContent adds
 * its parts top to bottom: a firmware and board line, an optional profile dropdown from
 * BuildProfileSelector, a two-column key/value grid filled from GetConfigFields, an OSD element
 * listing for the OSD section only, and a read-only box of CLI commands. A double-tap on that box
 * copies its text to the clipboard. BuildProfileSelector returns a ComboBox only for the PID and
 * Rate sections, and its out value simply echoes the index passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using GardeTro.Comm;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow
{
    /// <summary>
    /// 构建单个配置分区的详情内容（含可复制 CLI 命令）。
    /// </summary>
    private Control BuildConfigDetailContent(
        ConfigSectionType section,
        FlightCliConfig cli,
        string cliCommands,
        bool isConnected)
    {
        // The outer ScrollViewer wraps the whole stack and is what the method returns; its
        // vertical bar appears only when the content overflows.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var content = new StackPanel { Margin = new Thickness(20, 16), Spacing = 16 };

        // ── 固件版本信息 ──
        var versionPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        // Firmware type and version are joined with a space; string interpolation turns a null
        // part into empty text rather than failing.
        versionPanel.Children.Add(new TextBlock
        {
            Text = $"{cli.FirmwareType} {cli.FirmwareVersion}",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#00d4ff"))
        });
        // A missing board name is shown as "--" so the row keeps its layout.
        versionPanel.Children.Add(new TextBlock
        {
            Text = cli.BoardName ?? "--",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e"))
        });
        content.Children.Add(versionPanel);

        // ── 分隔线 ──
        content.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#22ffffff")) });

        // ── 核心字段 ──
        var fields = GetConfigFields(section, cli);

        // ── Profile 选择器（PID / Rate 分区额外显示）─────────────────
        int activeProfileIndex = section == ConfigSectionType.PID
            ? cli.ActiveProfileIndex
            : cli.ActiveRateProfileIndex;

        // The selector only displays the profiles: the out selection is discarded and no selection
        // handler is attached, so picking another entry does not change the fields shown below.
        // For sections other than PID and Rate it returns null and no profile row is added.
        var profileSelector = BuildProfileSelector(section, cli, activeProfileIndex, out _);
        if (profileSelector != null)
        {
            // The selector sits in its own horizontal row, after a "当前使用:" caption, with a bottom
            // margin that separates it from the field grid.
            var profilePanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 0, 0, 8)
            };
            profilePanel.Children.Add(new TextBlock
            {
                Text = "当前使用:",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            profilePanel.Children.Add(profileSelector);
            content.Children.Add(profilePanel);
        }

        // The grid is built only when there are fields. It gets one Auto row per field, so three
        // fields produce the row string "Auto,Auto,Auto".
        if (fields.Count > 0)
        {
            var grid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
                RowDefinitions = RowDefinitions.Parse(string.Join(",", Enumerable.Repeat("Auto", fields.Count))),
                ColumnSpacing = 12,
                RowSpacing = 8,
                Name = "FieldsGrid"
            };

            for (int i = 0; i < fields.Count; i++)
            {
                // Each field is a label, a value and an optional accent colour; a null accent
                // falls back to the default value colour #c9d1d9.
                var (key, val, accent) = fields[i];
                var label = new TextBlock
                {
                    Text = key,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                // Labels go in the Auto column, which sizes to the widest label, and values take
                // the remaining star column of the same row.
                Grid.SetRow(label, i);
                Grid.SetColumn(label, 0);

                var value = new TextBlock
                {
                    Text = val,
                    FontSize = 12,
                    FontWeight = FontWeight.Medium,
                    Foreground = new SolidColorBrush(accent ?? Color.Parse("#c9d1d9")),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);

                grid.Children.Add(label);
                grid.Children.Add(value);
            }

            content.Children.Add(grid);
        }

        // ── OSD 元素专项展示 ──
        if (section == ConfigSectionType.OSD && cli.OsdElements.Count > 0)
        {
            content.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#22ffffff")) });
            // The heading counts visible elements against all elements; for example, 12 elements
            // with 5 visible read "(5/12 可见)".
            content.Children.Add(new TextBlock
            {
                Text = $"OSD 画面元素 ({cli.OsdElements.Count(e => e.IsVisible)}/{cli.OsdElements.Count} 可见)",
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#00d4ff"))
            });

            // MaxHeight 300 keeps a long OSD list scrolling inside its own box instead of
            // stretching the whole page.
            var osdScroll = new ScrollViewer
            {
                MaxHeight = 300,
                Padding = new Thickness(0)
            };

            var osdList = new StackPanel { Spacing = 4 };

            // 按分组展示
            var groups = cli.OsdElements
                .GroupBy(e => e.Group)
                .OrderBy(g => g.Key);

            // Groups are visited in ascending key order, and each gets a display name from
            // OsdElementGroupNames.
            foreach (var group in groups)
            {
                var groupName = OsdElementGroupNames.GetName(group.Key);
                var visible = group.Where(e => e.IsVisible).ToList();
                var hidden = group.Where(e => !e.IsVisible).ToList();

                if (visible.Count == 0 && hidden.Count == 0) continue;

                // 分组标题
                var groupHeader = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 2) };
                groupHeader.Children.Add(new TextBlock
                {
                    Text = $"▸ {groupName}",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.Parse("#e0a030"))
                });
                // The group caption shows its visible count against the group's total, e.g.
                // "3可见/7项".
                groupHeader.Children.Add(new TextBlock
                {
                    Text = $"{visible.Count}可见/{group.Count()}项",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#555"))
                });
                osdList.Children.Add(groupHeader);

                // 可见元素行
                foreach (var elem in visible.OrderBy(e => e.Y * 100 + e.X))
                {
                    // Visible elements are ordered by Y * 100 + X, which is row-major order (top
                    // to bottom, then left to right) as long as X stays below 100. For example,
                    // (5,2) gives 205 and comes before (1,3), which gives 301.
                    var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };

                    // 位置 badge
                    var posBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#1a4a2a")),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(6, 1),
                        Child = new TextBlock
                        {
                            Text = $"({elem.X},{elem.Y})",
                            FontSize = 10,
                            FontFamily = new FontFamily("Consolas"),
                            Foreground = new SolidColorBrush(Color.Parse("#3dcca8"))
                        }
                    };
                    // The position badge shows the element's raw (X,Y) coordinates in a monospaced
                    // font.
                    row.Children.Add(posBadge);

                    // 中文名 + 英文内部名
                    row.Children.Add(new TextBlock
                    {
                        Text = elem.ChineseName,
                        FontSize = 11.5,
                        FontWeight = FontWeight.Medium,
                        Foreground = new SolidColorBrush(Color.Parse("#c9d1d9")),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    });
                    // The internal display name follows the Chinese name in a smaller, dimmer
                    // style.
                    row.Children.Add(new TextBlock
                    {
                        Text = elem.DisplayName,
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.Parse("#666")),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    });

                    var rowBorder = new Border
                    {
                        Padding = new Thickness(8, 3, 0, 3),
                        Background = new SolidColorBrush(Color.Parse("#0a1525")),
                        CornerRadius = new CornerRadius(3),
                        Child = row
                    };
                    osdList.Children.Add(rowBorder);
                }

                // 隐藏元素（折叠展示）
                if (hidden.Count > 0)
                {
                    // Hidden elements get no rows of their own; their Chinese names are joined
                    // with two spaces into one dim line under the group.
                    var hiddenNames = string.Join("  ", hidden.Select(e => e.ChineseName));
                    var hiddenText = new TextBlock
                    {
                        Text = $"  ⊘ 隐藏: {hiddenNames}",
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.Parse("#444")),
                        Opacity = 0.7,
                        Margin = new Thickness(4, 0, 0, 0)
                    };
                    osdList.Children.Add(hiddenText);
                }
            }

            osdScroll.Content = osdList;
            content.Children.Add(osdScroll);
        }
        else if (section == ConfigSectionType.OSD && cli.OsdElements.Count == 0)
        {
            // An OSD section whose config holds no element data shows an explanatory note instead
            // of the list.
            content.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#22ffffff")) });
            content.Children.Add(new TextBlock
            {
                Text = "OSD 画面元素：该配置未包含元素数据（需重新导入配置以获取）",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#666")),
                Margin = new Thickness(0, 4),
                FontStyle = FontStyle.Italic
            });
        }

        // ── 分隔线 ──
        content.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#22ffffff")) });

        // ── CLI 命令区（可复制）──
        content.Children.Add(new TextBlock
        {
            Text = "CLI 命令（可复制）:",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e"))
        });

        // TrimEnd removes trailing whitespace and newlines so the box does not end in blank lines.
        // AcceptsReturn lets the multi-line text display, and NoWrap keeps each command on a
        // single line. With ContextFlyout set to null there is no context menu, so the double-tap
        // handler below is the built-in copy path.
        var cliBox = new TextBox
        {
            Name = "CliBox",
            Text = cliCommands.TrimEnd(),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 11,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MaxHeight = 220,
            MinHeight = 100,
            Padding = new Thickness(12, 10),
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            BorderBrush = new SolidColorBrush(Color.Parse("#30363d")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Foreground = new SolidColorBrush(Color.Parse("#7ee787")),
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top,
            ContextFlyout = null
        };
        // 双击复制全部 CLI 命令到剪贴板
        cliBox.DoubleTapped += async (_, _) =>
        {
            // Any exception from the clipboard is swallowed, so a failed copy simply shows no
            // toast.
            try
            {
                // The clipboard is reached through this window's TopLevel. Nothing happens when
                // there is no clipboard or the box text is blank.
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Clipboard is { } clipboard && !string.IsNullOrWhiteSpace(cliBox.Text))
                {
                    await clipboard.SetTextAsync(cliBox.Text);
                    // The success toast is shown only after the clipboard write has completed.
                    ShowToast("CLI 命令已复制到剪贴板", "success");
                }
            }
            catch { }
        };
        content.Children.Add(cliBox);

        scroll.Content = content;
        return scroll;
    }

    /// <summary>
    /// 构建 Profile/RateProfile 切换下拉框。
    /// 显示所有 4 套预设的名称，预填充当前激活的预设。
    /// </summary>
    private static ComboBox? BuildProfileSelector(
        ConfigSectionType section,
        FlightCliConfig cli,
        int activeProfileIndex,
        out int selectedProfileIndex)
    {
        // The out parameter is assigned before the early return because C# requires it on every
        // path; it carries the incoming active index unchanged.
        selectedProfileIndex = activeProfileIndex;

        // 只在 PID 和 Rate 分区显示 Profile 切换器
        if (section != ConfigSectionType.PID && section != ConfigSectionType.Rate)
            return null;

        bool isRate = section == ConfigSectionType.Rate;

        // 从每套预设中提取 profile_name
        var items = new List<string>();
        // There are always exactly four slots, so RatedSettings and ProfiledSettings must each be
        // indexable from 0 to 3.
        for (int i = 0; i < 4; i++)
        {
            // A name is chosen in this order: the slot's own setting, then the global RawSettings
            // value (the same for every slot), then ProfileName for PID slot 0 only. An empty
            // value or "-" counts as no name, and "--" is used when nothing matches. For example,
            // if only RawSettings holds profile_name "race", all four entries read "Profile N:
            // race".
            string name = "--";
            if (isRate && cli.RatedSettings[i] != null &&
                cli.RatedSettings[i].TryGetValue("rateprofile_name", out var rn) &&
                !string.IsNullOrEmpty(rn) && rn != "-")
                name = rn;
            else if (!isRate && cli.ProfiledSettings[i] != null &&
                     cli.ProfiledSettings[i].TryGetValue("profile_name", out var n) &&
                     !string.IsNullOrEmpty(n) && n != "-")
                name = n;
            else if (cli.RawSettings.TryGetValue(isRate ? "rateprofile_name" : "profile_name", out var gvalue) &&
                     !string.IsNullOrEmpty(gvalue) && gvalue != "-")
            {
                // 固件只输出当前活动预设的 get，以其作为回退名称
                name = gvalue;
            }
            else if (i == 0 && !isRate && !string.IsNullOrEmpty(cli.ProfileName) && cli.ProfileName != "-")
            {
                // This branch is reached only for the first PID slot, after the per-slot and
                // global lookups have both found nothing.
                name = cli.ProfileName;
            }
            // Item labels are numbered from 1 while list positions start at 0; for example, slot
            // index 1 with no name becomes "RateProfile 2: --".
            items.Add($"{(isRate ? "RateProfile" : "Profile")} {i + 1}: {name}");
        }

        // SelectedIndex preselects the active profile, relying on list position i matching profile
        // index i.
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = activeProfileIndex,
            FontSize = 12,
            MinWidth = 200,
            Padding = new Thickness(10, 6),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#161b22")),
            Foreground = new SolidColorBrush(Color.Parse("#c9d1d9")),
            BorderBrush = new SolidColorBrush(Color.Parse("#30363d"))
        };

        // The combo is returned with no event handlers, so the caller decides what to do with it.
        return combo;
    }
}
