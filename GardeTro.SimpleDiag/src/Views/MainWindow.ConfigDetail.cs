/*
 * Shows one section of a saved aircraft configuration as editable CLI text in a dialog, and can
 * send the edited text to a connected flight controller. ShowConfigDetailDialog loads and parses
 * the stored .txt dump through LoadCliConfig. When connected it may first fill in OSD elements and
 * refresh the active PID/rate profile over MSP. It then builds the section text through
 * BuildCliCommands, which calls a per-section builder and drops unknown set lines through
 * FilterSetLinesByRawSettings. GetCliTextFromContent reads the text back from the last TextBox of
 * the content's StackPanel, which is also the box handed to the profile editor. The cached fields
 * _activePidProfile and _activeRateProfile are shared with the rest of the window and are
 * overwritten here when a refresh succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    #region 万能配置详情弹窗（CLI 风格 — 可编辑文本框）

    /// <summary>
    /// 按配置段展示完整 CLI 格式原始命令（可编辑文本框）。
    /// PID/Rate 显示全部 Profile (0-3)，已连接时可通过下拉选择目标 Profile。
    /// </summary>
    private async void ShowConfigDetailDialog(
        BfConfigRecord cfg, AircraftRecord aircraft,
        ConfigSectionType section)
    {
        // Because the method is async void, this catch is the only place its failures surface,
        // including exceptions from the awaited MSP calls; they all end in an error toast.
        try
        {
            // ── 1. 加载配置文件 ──
            var (rawContent, cliConfig) = LoadCliConfig(aircraft.AircraftId, cfg.ConfigId);
            // LoadCliConfig returns both values as null when the file is missing or reading or
            // parsing throws, so either null ends the dialog before anything is built.
            if (rawContent is null || cliConfig is null)
            {
                ShowToast("配置文件不存在或解析失败", "error");
                return;
            }

            // ── 1.5 OSD 飞控实时补获 ──
            // 连接状态下如果存档无 OSD 数据，尝试从飞控补获。
            if (section == ConfigSectionType.OSD && cliConfig.OsdElements.Count == 0
                && _viewModel.IsConnected && _msp is not null)
            {
                try
                {
                    // This live fetch runs only for the OSD section, only when the archive holds
                    // no OSD elements, and only while connected with an MSP client. A null or
                    // empty reply leaves the archived empty list in place.
                    var osdPayload = await _msp.RequestMspDataAsync(216, 2000);
                    if (osdPayload is not null && osdPayload.Length > 0)
                    {
                        var liveElements = OsdElement.ParseFromMspPayload(osdPayload);
                        if (liveElements.Count > 0)
                        {
                            // Replacing the in-memory list means BuildCliCommands below works from
                            // the live elements rather than the empty archive.
                            cliConfig.OsdElements = liveElements;
                            Log($"[OSD] 实时补获 {liveElements.Count} 个元素, " +
                                $"{liveElements.Count(e => e.IsVisible)} 个可见");

                            // 回写文件，下次就不需要补获了
                            try
                            {
                                // The path is built exactly as in LoadCliConfig, so the write-back
                                // lands in the file that was just parsed.
                                var filePath = Path.Combine(
                                    LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId),
                                    LocalUserContext.ToShortId(cfg.ConfigId) + ".txt");
                                if (File.Exists(filePath))
                                {
                                    // The file is rewritten only if it still exists. Old block
                                    // lines are removed first so repeated captures do not pile up.
                                    // A blank separator is added only when the last line is not a
                                    // comment; for an empty file LastOrDefault gives null, and
                                    // null == false is false, so no blank line is added.
                                    var lines = File.ReadAllLines(filePath).ToList();
                                    // 去掉旧的 OSD 解析结果注释（如果有）
                                    lines.RemoveAll(l => l.StartsWith("# OSDL ")
                                        || l.StartsWith("# === GARDETRO OSD ELEMENTS"));
                                    // 追加新的
                                    if (lines.LastOrDefault()?.StartsWith("#") == false)
                                        lines.Add("");
                                    lines.Add("# === GARDETRO OSD ELEMENTS (MSP_OSD) ===");
                                    // Each element becomes a comment line with a three-digit
                                    // zero-padded id and coordinates; for example, id 7 at X 2, Y
                                    // 10 gives "# OSDL 007 002 010 " followed by its display name.
                                    foreach (var el in liveElements)
                                        lines.Add($"# OSDL {el.ItemId:D3} {el.X:D3} {el.Y:D3} {el.DisplayName}");
                                    File.WriteAllLines(filePath, lines);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed write-back is only logged; the live elements stay in
                                // use for this dialog.
                                Log($"[OSD] 回写文件失败: {ex.Message}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If the capture fails the dialog still opens with the archived, empty OSD
                    // list, which can lead to the no-data warning further down.
                    Log($"[OSD] 补获失败（非致命）: {ex.Message}");
                }
            }

            // ── 2. 构建 CLI 命令 ──
            var sectionTitle = section switch
            {
                ConfigSectionType.AuxChannels => "遥控控制",
                ConfigSectionType.PID => "PID 详情",
                ConfigSectionType.Rate => "RATE 详情",
                ConfigSectionType.Filter => "滤波器",
                ConfigSectionType.Master => "基础设置",
                ConfigSectionType.OSD => "OSD 设置",
                ConfigSectionType.Failsafe => "失控保护",
                ConfigSectionType.Receiver => "接收机",
                _ => "配置",
            };

            // The icon is placed in front of the title in the dialog header.
            var sectionIcon = section switch
            {
                ConfigSectionType.AuxChannels => "🎮",
                ConfigSectionType.PID => "📊",
                ConfigSectionType.Rate => "📈",
                ConfigSectionType.Filter => "🎛️",
                ConfigSectionType.Master => "🔧",
                ConfigSectionType.OSD => "📺",
                ConfigSectionType.Failsafe => "🛡️",
                ConfigSectionType.Receiver => "📡",
                _ => "⚙",
            };

            // ── 2.5 活跃 Profile 确认：从飞控读取当前 PID/Rate Profile ──
            // 使用局部变量而非覆盖字段，避免两次连续开弹窗时值被覆盖
            bool isConnectedForProfile = _viewModel.IsConnected;
            // While connected the window's cached profile indices are used. Offline, the values
            // stored on the config record are used, and a missing value counts as 0.
            var activePidProfile = isConnectedForProfile ? _activePidProfile : (cfg.ActivePidProfile ?? 0);
            var activeRateProfile = isConnectedForProfile ? _activeRateProfile : (cfg.ActiveRateProfile ?? 0);
            // Out-of-range indices fall back to profile 0, so a stored value of 5 becomes 0.
            if (activePidProfile < 0 || activePidProfile > 3) activePidProfile = 0;
            if (activeRateProfile < 0 || activeRateProfile > 3) activeRateProfile = 0;

            // 对连接状态：PID/Rate 弹窗前强制刷新一次 MSP_STATUS_EX
            if (isConnectedForProfile && (section == ConfigSectionType.PID || section == ConfigSectionType.Rate))
            {
                if (_msp is not null)
                {
                    try
                    {
                        // The reply must have at least 15 bytes so that index 14 is valid. A
                        // shorter or null reply leaves the values taken from the cache.
                        var statusRaw = await _msp.RequestMspDataAsync(150, 1000);
                        if (statusRaw != null && statusRaw.Length >= 15)
                        {
                            var freshPidByte = statusRaw[10];
                            var freshRateByte = statusRaw[14];
                            // Only the low four bits of bytes 10 and 14 are kept as the PID and
                            // rate profile indices; for example, a byte of 0x12 gives 2.
                            var freshPid = freshPidByte & 0x0F;
                            var freshRate = freshRateByte & 0x0F;
                            // 直接更新缓存
                            if (freshPid <= 3) _activePidProfile = freshPid;
                            // A decoded value above 3 leaves the cache unchanged, and the locals
                            // then take that unchanged cached value.
                            if (freshRate <= 3) _activeRateProfile = freshRate;
                            Log($"[Profile] 强制刷新 MSP_STATUS_EX: pidByte=0x{freshPidByte:X2} rateByte=0x{freshRateByte:X2} " +
                                $"→ PID={_activePidProfile} Rate={_activeRateProfile}");
                            activePidProfile = _activePidProfile;
                            activeRateProfile = _activeRateProfile;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the locals keep the values chosen before the refresh.
                        Log($"[Profile] MSP_STATUS_EX 强制刷新失败: {ex.Message}，使用缓存值");
                    }
                }
            }

            // The profile indices affect only the PID and Rate sections, where they choose the
            // trailing "profile N" or "rateprofile N" line.
            var cliText = BuildCliCommands(cliConfig, section, activePidProfile, activeRateProfile);

            if (string.IsNullOrWhiteSpace(cliText))
            {
                ShowToast($"该配置无「{sectionTitle}」数据", "warning");
                return;
            }

            // ── OSD 诊断 ──
            if (section == ConfigSectionType.OSD)
            {
                // This block only writes log lines. It counts the output lines that contain both
                // "osd_" and "_pos =".
                var elementCount = cliConfig.OsdElements.Count;
                var visibleCount = cliConfig.OsdElements.Count(e => e.IsVisible);
                var cliLines = cliText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var osdPosLines = cliLines.Where(l => l.Contains("osd_") && l.Contains("_pos =")).ToList();
                Log($"[OSD诊断] 元素总数={elementCount}, 可见={visibleCount}, " +
                    $"CLI命令={cliLines.Length}条, OSD元素位置={osdPosLines.Count}条");
                if (osdPosLines.Count > 0)
                {
                    Log($"[OSD诊断] 第一条: {osdPosLines[0].Trim()}");
                    // The index ^1 takes the last matching line; it is reached only when the list
                    // is non-empty.
                    Log($"[OSD诊断] 最后一条: {osdPosLines[^1].Trim()}");
                }
                else
                {
                    Log($"[OSD诊断] ⚠️ 警告：未生成任何 OSD 元素位置命令！");
                }
            }

            // ── 3. 构建 UI（重新获取连接状态） ──
            bool isConnected = _viewModel.IsConnected;
            // The connection state is read again because the awaits above may have taken time.
            // This value decides both whether the write button appears and whether the final write
            // happens.
            var content = BuildConfigDetailContent(section, cliConfig, cliText, isConnected);

            // ── 3.5 PID/Rate：插入 Profile 选择器 ──
            ComboBox? profileCombo = null;
            int displayProfile;
            TextBox? cliBox = null;
            Grid? fieldsGrid = null;

            if (section == ConfigSectionType.PID || section == ConfigSectionType.Rate)
            {
                // 默认选飞控当前活跃 profile
                displayProfile = section == ConfigSectionType.Rate ? activeRateProfile : activePidProfile;
                if (displayProfile < 0 || displayProfile > 3) displayProfile = 0;

                // 需要直接操作 content 内部的控件
                var isRate = section == ConfigSectionType.Rate;
                Log($"[Profile] 飞控当前活跃{(isRate ? "RateProfile" : "Profile")}: {displayProfile + 1} " +
                    $"(PID={_activePidProfile}, Rate={_activeRateProfile}, Connected={isConnected}, " +
                    $"CfgPidProfile={cfg.ActivePidProfile}, CfgRateProfile={cfg.ActiveRateProfile})");

                // The selector is added only when the content is a ScrollViewer around a
                // StackPanel and BuildProfileSelector returns a combo. Otherwise no selector is
                // shown, and the write path treats the null combo as profile 0.
                if (content is ScrollViewer sv && sv.Content is StackPanel sp)
                {
                    // The first Grid becomes the field grid and the last TextBox the CLI box. That
                    // box is the one GetCliTextFromContent reads, so text the profile editor puts
                    // there is what gets written.
                    fieldsGrid = sp.Children.OfType<Grid>().FirstOrDefault();
                    cliBox = sp.Children.OfType<TextBox>().LastOrDefault();

                    // 创建 Profile 选择器（传入飞控当前活跃 profile）
                    profileCombo = BuildProfileSelector(section, cliConfig, displayProfile, out _);

                    if (profileCombo is not null)
                    {
                        // The context holds references to the controls and the parsed config.
                        // After subscription, the combo's SelectionChanged handler keeps it alive
                        // for the dialog's lifetime.
                        var profileEditor = new ProfileEditorContext
                        {
                            owner = this, cliConfig = cliConfig, cliBox = cliBox,
                            profileCombo = profileCombo, isRate = isRate, fieldsGrid = fieldsGrid,
                            activeProfile = displayProfile
                        };
                        // 把当前视觉数据切到活跃 profile
                        profileEditor.RefreshForProfile(displayProfile);

                        // The handler is attached after the first RefreshForProfile call, so the
                        // initial view does not depend on a selection event firing.
                        profileCombo.SelectionChanged += profileEditor.OnProfileSelectionChanged;

                        // 插入到顶部
                        var profileRow = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        profileRow.Children.Add(new TextBlock
                        {
                            Text = "目标 Profile:",
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.Parse("#00d4ff")),
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center,
                        });
                        profileRow.Children.Add(profileCombo);
                        // Inserting the row at index 0 places it above the fields. Because the row
                        // is a StackPanel, it does not change which Grid or TextBox was picked up
                        // above.
                        sp.Children.Insert(0, profileRow);

                        // ⚠️ 加入视觉树后再显式设 SelectedIndex，确保 ComboBox 内部状态同步
                        profileCombo.SelectedIndex = displayProfile;
                        Log($"[Profile] ComboBox 加入视觉树后 SelectedIndex={displayProfile}, ItemCount={profileCombo.Items.Count}");
                    }
                }
            }

            // ── 4. 构建标准弹窗 ──
            bool canWriteFc = isConnected && !string.IsNullOrWhiteSpace(cliText);

            // The title joins the icon and the section name. A write button is offered only when
            // connected and the text is non-blank.
            var dialog = StandardDetailDialog
                .Create($"{sectionIcon} {sectionTitle}", this, null, 640, 720)
                .WithContent(content);

            // The dialog's result is used as a flag below, and the write goes ahead only when it
            // is true.
            if (canWriteFc)
                dialog.SetButtons(("写入飞控", primary: false, danger: false, success: true), ("关闭", primary: true, danger: false, success: false));
            else
                dialog.SetCloseOnly();

            var idx = await dialog.ShowAsync();
            // The text is read after the dialog closes, so any edits the user made are included.
            // It is null when the content does not have the expected ScrollViewer/StackPanel
            // shape.
            var editedCli = GetCliTextFromContent(content);

            // 写入飞控（如果用户点击确认）
            if (idx && isConnected && !string.IsNullOrWhiteSpace(editedCli))
            {
                // PID/Rate Profile 切换：按当前选的 Profile 写
                if (section == ConfigSectionType.PID || section == ConfigSectionType.Rate)
                {
                    // A null combo or an out-of-range index falls back to profile 0. The commands
                    // written are the edited text as it stands, which RefreshForProfile starts with
                    // the selected profile's "profile N" line.
                    var selectedProfile = profileCombo?.SelectedIndex ?? 0;
                    if (selectedProfile < 0 || selectedProfile > 3) selectedProfile = 0;
                    var isRate = section == ConfigSectionType.Rate;
                    Log($"[写入飞控] 目标: 用户选择{(isRate ? "Rate" : "PID")}Profile {selectedProfile + 1} " +
                        $"(飞控当前活跃PID={_activePidProfile}, Rate={_activeRateProfile})");
                    ShowToast($"正在写入配置到 Profile {selectedProfile + 1}...", "info");
                }

                // For every section the edited text is sent as it stands. The PID/Rate branch
                // above only logs and shows a notice.
                await WriteCliToFcAsync(editedCli);
            }
        }
        catch (Exception ex)
        {
            ShowToast($"打开配置详情失败: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// Returns the text of the last TextBox in the StackPanel. It returns null when the content has
    /// another shape or holds no TextBox.
    /// </summary>
    private static string? GetCliTextFromContent(Control content)
    {
        if (content is ScrollViewer sv && sv.Content is StackPanel sp)
        {
            var tb = sp.Children.OfType<TextBox>().LastOrDefault();
            return tb?.Text;
        }
        return null;
    }

    /// <summary>
    /// The file is "&lt;short id&gt;.txt" in the aircraft's local configs directory. A missing file
    /// or any exception yields (null, null). Otherwise the raw text is returned together with the
    /// parsed config.
    /// </summary>
    private static (string? raw, FlightCliConfig? cliConfig) LoadCliConfig(string aircraftId, string configId)
    {
        try
        {
            var shortId = LocalUserContext.ToShortId(configId);
            var filePath = Path.Combine(LocalUserContext.GetLocalConfigsDir(aircraftId), shortId + ".txt");
            if (!File.Exists(filePath)) return (null, null);

            var raw = File.ReadAllText(filePath);
            var parser = new CliConfigParser();
            var config = parser.ParseContent(raw);
            return (raw, config);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Each section maps to its own builder, and Failsafe uses the GPS rescue builder. An unknown
    /// section produces "", which the caller reports as having no data.
    /// </summary>
    private static string BuildCliCommands(FlightCliConfig cli, ConfigSectionType section, int activePidProfile = 0, int activeRateProfile = 0)
    {
        var cliOutput = section switch
        {
            ConfigSectionType.AuxChannels => CliConfigParser.BuildAuxChannelsConfig(cli).ToCliCommands(),
            ConfigSectionType.PID => BuildAllProfileCliCommands(cli, activePidProfile),
            ConfigSectionType.Rate => BuildAllRateProfileCliCommands(cli, activeRateProfile),
            ConfigSectionType.Filter => CliConfigParser.ParseFilterConfig(cli).ToCliCommands(),
            ConfigSectionType.Master => CliConfigParser.BuildMasterConfig(cli).ToCliCommands(),
            ConfigSectionType.OSD => CliConfigParser.BuildOsdConfig(cli).ToCliCommands(),
            ConfigSectionType.Failsafe => CliConfigParser.BuildGPSRescueConfig(cli).ToCliCommands(),
            ConfigSectionType.Receiver => CliConfigParser.BuildReceiverConfig(cli).ToCliCommands(),
            _ => "",
        };

        // Normalises whitespace-only output to "", and keeps only the settings the dump holds.
        return string.IsNullOrWhiteSpace(cliOutput) ? "" : FilterSetLinesByRawSettings(cliOutput, cli.RawSettings);
    }

    /// <summary>
    /// 构建 PID 全 Profile CLI 命令
    /// 从配置文件读取全部 Profile (0-3) 的 PID 命令，
    /// 最后追加活跃 profile 切换命令（profile N + save）
    /// </summary>
    private static string BuildAllProfileCliCommands(FlightCliConfig cli, int activeProfile)
    {
        var sb = new System.Text.StringBuilder();
        bool anyData = false;

        // Profiles 0–3 are visited in order, and a profile with no commands gets no header. For
        // example, with data only in profiles 0 and 2 and active profile 1, the output is "profile
        // 0", its commands, "profile 2", its commands, then "profile 1" and "save".
        for (int p = 0; p < 4; p++)
        {
            var cmds = CliConfigParser.BuildPidConfig(cli, p).ToCliCommands();
            if (string.IsNullOrWhiteSpace(cmds)) continue;

            anyData = true;

            sb.AppendLine($"profile {p}");
            sb.AppendLine(cmds);
        }

        // Without this check the output would be just a profile switch and "save". That text is
        // not blank, so it would get past the caller's empty check.
        if (!anyData) return "";

        // 最后追加 profile 切换命令（恢复活跃 profile）
        sb.AppendLine($"profile {activeProfile}");
        sb.AppendLine("save");

        return sb.ToString();
    }

    /// <summary>
    /// 构建 Rate 全 Profile CLI 命令
    /// 从配置文件读取全部 RateProfile (0-3) 的命令，
    /// 最后追加活跃 rateprofile 切换命令（rateprofile N + save）
    /// </summary>
    private static string BuildAllRateProfileCliCommands(FlightCliConfig cli, int activeProfile)
    {
        var sb = new System.Text.StringBuilder();
        bool anyData = false;

        // This follows the same layout as the PID builder, using rate data and "rateprofile"
        // headers.
        for (int p = 0; p < 4; p++)
        {
            var cmds = CliConfigParser.BuildRateConfig(cli, p).ToCliCommands();
            if (string.IsNullOrWhiteSpace(cmds)) continue;

            anyData = true;

            sb.AppendLine($"rateprofile {p}");
            sb.AppendLine(cmds);
        }

        if (!anyData) return "";

        sb.AppendLine($"rateprofile {activeProfile}");
        sb.AppendLine("save");

        return sb.ToString();
    }

    /// <summary>
    /// 只保留与已知 CLI setting 名称匹配的 set NAME = VALUE 行
    /// 匹配规则：输出行中的 setting 名称（= 前面部分）必须精确匹配 RawSettings 中的某个 key
    /// 这样 "acro_plus_level" 和 "acro_plus_level_threshold" 会被正确区分
    /// </summary>
    private static string FilterSetLinesByRawSettings(string cliOutput, Dictionary<string, string> rawSettings)
    {
        // With no known settings the output is returned untouched, without the per-line trimming
        // done below.
        if (rawSettings.Count == 0) return cliOutput; // 无已知配置时返回完整输出
        var sb = new System.Text.StringBuilder();
        // Splitting keeps empty lines. Each line is trimmed, which also strips a trailing '\r',
        // and AppendLine then adds the platform's own line ending.
        foreach (var line in cliOutput.Split('\n', StringSplitOptions.None))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("set "))
            {
                // 提取 setting 名称部分：set NAME = VALUE
                var eqIdx = trimmed.IndexOf(" = ", 4);
                // The index must be above 4 so the name is non-empty. For "set acro_plus_level =
                // 80", " = " starts at 19, so Substring(4, 15) gives "acro_plus_level", which must
                // be a key as written. A longer name such as "acro_plus_level_threshold" will not
                // match it.
                if (eqIdx > 4)
                {
                    var settingName = trimmed.Substring(4, eqIdx - 4).Trim();
                    if (rawSettings.ContainsKey(settingName))
                    {
                        sb.AppendLine(trimmed);
                    }
                    // else: 跳过不匹配的行
                }
                else
                {
                    // A set line without " = " after the name cannot be split, so it is kept.
                    sb.AppendLine(trimmed); // 无法解析，放行
                }
            }
            else
            {
                sb.AppendLine(trimmed); // 非 set 行（profile/rateprofile/save 等）放行
            }
        }
        // Trailing line breaks are removed, so the result does not end with blank lines.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    #endregion

}
