/*
 * Supplies the helpers behind the main window: small predicates and sort keys for navigation
 * items, plugins and OSD elements, plus handler objects that carry their own state between events.
 * The two CLI collectors take lines from a line-received event, stamp the time of each one and
 * signal a TaskCompletionSource once their end condition is met. The profile editor context
 * rebuilds the field grid and the CLI text for a chosen PID or rate profile. The copy,
 * import-progress, pilot-name and login contexts each hold the owner window and the controls one
 * handler needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    // ── 导航 / 插件 / OSD 筛选与排序 ──────────────

    private static bool IsPluginSidebarItem(NavMenuItem i) => i.Id.StartsWith("plugin-sidebar:");

    private static bool IsRootNavItem(NavItemInfo i) => string.IsNullOrEmpty(i.ParentId);

    private static int GetNavOrder(NavItemInfo i) => i.Order;

    private static bool IsChildNavItem(NavItemInfo i) => !string.IsNullOrEmpty(i.ParentId);

    private static bool IsPluginsMenuItem(NavMenuItem i) => i.Id == "plugins";

    private static int GetPluginKeyLength(LoadedPluginInfo p) => p.PluginKey.Length;

    private static bool IsChildOf(NavItemInfo c, NavItemInfo root) => c.ParentId == root.Id;

    /// <summary>
    /// The trailing dot keeps prefixes apart: key "osd" matches "osd.layout" but not "osdx.layout".
    /// </summary>
    private static bool BelongsToPlugin(NavItemInfo i, string pluginKey) => i.Id.StartsWith(pluginKey + ".");

    private static bool HasPluginKey(LoadedPluginInfo p, string pluginKey) => p.PluginKey == pluginKey;

    private static bool IsAssemblyNamed(Assembly a, string asmName) => a.GetName().Name == asmName;

    private static bool IsOsdElementVisible(OsdElement e) => e.IsVisible;

    private static bool IsOsdElementHidden(OsdElement e) => !e.IsVisible;

    private static OsdElementGroup GetOsdGroup(OsdElement e) => e.Group;

    /// <summary>
    /// Groups sort by the enum's underlying integer value, not by name.
    /// </summary>
    private static int GetOsdGroupOrder(IGrouping<OsdElementGroup, OsdElement> g) => (int)g.Key;

    /// <summary>
    /// Sorts row by row while X stays below 100: Y=2,X=5 gives 205 and comes before Y=3,X=0, which
    /// gives 300.
    /// </summary>
    private static int GetOsdPositionKey(OsdElement e) => e.Y * 100 + e.X;

    private static string GetOsdChineseName(OsdElement e) => e.ChineseName;

    // ── CLI dump 行收集 ──────────────

    private sealed class CliDumpCollector
    {
        /// <summary>
        /// Set on every line, blank ones included, so it marks the last time any output arrived.
        /// </summary>
        public DateTime lastLineTime;
        /// <summary>
        /// Becomes true after the first kept line; from then on a bare prompt ends the dump instead
        /// of being skipped.
        /// </summary>
        public bool dumpReceived;
        public MainWindow owner;
        public TaskCompletionSource<bool> tcs;
        public List<string> dumpLines;

        /// <summary>
        /// Keeps dump lines in arrival order and completes tcs with true when a prompt line follows
        /// the dump's data.
        /// </summary>
        internal void OnLineReceived(object s, string line)
        {
            lastLineTime = DateTime.UtcNow;
            var trimmed = line.Trim();
            if (trimmed.Length == 0) return;

            if (dumpReceived && (trimmed == "#" || trimmed == "# "))
            {
                owner.Log("[CLI] dump 结束标志检测到");
                tcs.TrySetResult(true);
                return;
            }

            // Drops "#" lines that are not followed by a space, such as a bare "#" at the start of
            // the line, while keeping "# " comment lines.
            if (line.StartsWith("#") && !line.StartsWith("# ")) return;

            // Prompt lines that get past the check above, for example indented ones, are ignored
            // until data has started.
            if (!dumpReceived && (trimmed == "#" || trimmed == "# ")) return;

            dumpLines.Add(line);
            if (!dumpReceived && dumpLines.Count > 0)
                dumpReceived = true;
        }
    }

    // ── CLI 响应行收集 ──────────────

    private sealed class CliResponseCollector
    {
        public DateTime lastLineTime;
        public List<string> lines;
        public bool gotResponse;
        public TaskCompletionSource<bool> doneTcs;

        /// <summary>
        /// Finishes after four kept lines, so later lines are still added but TrySetResult has no
        /// further effect.
        /// </summary>
        internal void OnLineReceived(object s, string line)
        {
            lastLineTime = DateTime.UtcNow;
            // A lone "#" prompt is neither counted nor stored.
            if (line.StartsWith("#") && line.Trim() == "#") return;
            if (string.IsNullOrWhiteSpace(line)) return;

            lines.Add(line);
            if (lines.Count >= 4)
            {
                gotResponse = true;
                doneTcs.TrySetResult(true);
            }
        }
    }

    // ── PID / Rate Profile 切换 ──────────────

    private sealed class ProfileEditorContext
    {
        public MainWindow owner;
        public FlightCliConfig cliConfig;
        public TextBox cliBox;
        public ComboBox profileCombo;
        public bool isRate;
        public Grid fieldsGrid;
        public int activeProfile;

        internal void RefreshForProfile(int profileIdx)
        {
            // Any index outside 0..3, such as -1 when nothing is selected, falls back to profile
            // 0.
            if (profileIdx < 0 || profileIdx > 3) profileIdx = 0;
            try
            {
                if (fieldsGrid != null)
                {
                    List<(string, string, Color?)> fields = isRate
                        ? GetProfileRateFields(cliConfig, profileIdx)
                        : GetProfilePidFields(cliConfig, profileIdx);
                    // An empty field list leaves the grid's previous contents in place.
                    if (fields.Count > 0)
                        RebuildFieldsGrid(fieldsGrid, fields);
                }
                if (cliBox != null)
                {
                    var commands = isRate
                        ? CliConfigParser.BuildRateConfig(cliConfig, profileIdx).ToCliCommands()
                        : CliConfigParser.BuildPidConfig(cliConfig, profileIdx).ToCliCommands();
                    // Whitespace-only output empties the box. Only the settings the dump holds are
                    // kept, after a "profile N" line that selects the shown profile, and a last
                    // line selects the board's active one again (as BuildAllProfileCliCommands).
                    var word = isRate ? "rateprofile" : "profile";
                    cliBox.Text = !string.IsNullOrWhiteSpace(commands) ? $"{word} {profileIdx}\n{FilterSetLinesByRawSettings(commands, cliConfig.RawSettings).TrimEnd()}\n{word} {activeProfile}" : "";
                }
            }
            catch (Exception ex)
            {
                owner.Log($"[Profile] RefreshForProfile({profileIdx}) 异常: {ex.Message}");
            }
        }

        internal void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var idx = profileCombo.SelectedIndex;
                owner.Log($"[Profile] SelectionChanged → idx={idx}");
                RefreshForProfile(idx);
            }
            catch (Exception ex)
            {
                owner.Log("[Profile] SelectionChanged 异常: " + ex.Message);
            }
        }
    }

    // ── 复制 CLI 命令 ──────────────

    private sealed class CliCopyContext
    {
        public MainWindow owner;
        public TextBox cliBox;

        /// <summary>
        /// Because this is async void, the empty catch is the only place clipboard errors end up,
        /// and when one occurs no toast is shown.
        /// </summary>
        internal async void OnCopyTapped(object sender, TappedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(owner);
                // Nothing is copied and no toast is shown when there is no clipboard or the box is
                // blank.
                if (topLevel?.Clipboard == null || string.IsNullOrWhiteSpace(cliBox.Text)) return;
                await topLevel.Clipboard.SetTextAsync(cliBox.Text);
                owner.ShowToast("CLI 命令已复制到剪贴板", "success");
            }
            catch { }
        }
    }

    // ── 导入进度 ──────────────

    private sealed class ImportProgressContext
    {
        public MainWindow owner;
        public string sectionName;
        public List<string> allCommands;

        internal void ReportProgress(int sent)
        {
            owner._viewModel.WriteProgressText = $"正在导入{sectionName}… {sent}/{allCommands.Count}";
            // The cast to double avoids integer division: 15 of 60 sent gives 25.
            owner._viewModel.WriteProgressPercent = (double)sent / allCommands.Count * 100d;
        }
    }

    // ── 读取飞手名称 ──────────────

    private sealed class PilotNameReader
    {
        public MainWindow owner;
        public string receivedName;

        /// <summary>
        /// Later matching lines overwrite earlier ones, so the last "pilot_name" line wins.
        /// </summary>
        internal void OnLineReceived(object s, string line)
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("pilot_name", StringComparison.OrdinalIgnoreCase)) return;

            // eq > 0 requires at least one character before '=': "pilot_name = Ace" yields "Ace".
            var eq = trimmed.IndexOf('=');
            if (eq > 0)
            {
                receivedName = trimmed.Substring(eq + 1).Trim();
                return;
            }

            // Without '=', the text after the first space or tab becomes the name: "pilot_name Ace
            // Two" yields "Ace Two". A bare "pilot_name" leaves receivedName unchanged.
            var parts = trimmed.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                receivedName = parts[1].Trim();
        }

        internal void ApplyPilotName()
        {
            // Stores null when no matching line was seen.
            owner._viewModel.PilotName = receivedName;
        }
    }

    // ── 登录 / 注册对话框 ──────────────

    private sealed partial class LoginDialogContext
    {
        public MainWindow owner;
        public bool isLoginMode;
        public StackPanel displayNameField;
        public StackPanel passwordConfirmField;
        public Border tipsBorder;
        public StandardFormDialog dialog;
        public TextBlock errorBlock;
        public TextBox usernameBox;
        public TextBox passwordBox;
        public TextBox displayNameBox;
        public TextBox passwordConfirmBox;
        public ServiceApiClient api;
        public CheckBox rememberMeCheck;
        public Button modeToggleBtn;

        /// <summary>
        /// Register mode shows the display-name and confirm-password fields and hides the tips.
        /// Login mode does the reverse. Both clear any earlier error.
        /// </summary>
        internal void ToggleMode(object sender, RoutedEventArgs e)
        {
            isLoginMode = !isLoginMode;
            displayNameField.IsVisible = !isLoginMode;
            passwordConfirmField.IsVisible = !isLoginMode;
            tipsBorder.IsVisible = isLoginMode;
            modeToggleBtn.Content = isLoginMode ? "没有账号？立即注册" : "已有账号？返回登录";
            dialog.WithConfirmText(isLoginMode ? "登 录" : "注 册");
            errorBlock.Text = "";
            errorBlock.IsVisible = false;
        }
    }
}
