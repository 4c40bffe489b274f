/*
 * Code-behind for the flight-controller connection page. Each handler looks up the enclosing
 * MainWindow and either forwards to it (navigation, connect) or to its MainWindowViewModel (bind
 * receiver, erase blackbox, refresh device info). Editing names shows a form, builds CLI set
 * commands chosen by the firmware version, sends them through main.Msp, then updates the view
 * model, waits and re-reads device info. Copying the hardware id writes it to the clipboard and
 * briefly changes the button label.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class ConnectionPage : UserControl
{
    public ConnectionPage()
    {
        InitializeComponent();

        // Index 0 is the auto-detect option and the rest are fixed baud rates as strings, so
        // callers must treat index 0 differently from a numeric entry.
        BaudRateComboBox.ItemsSource = new[]
        {
            "自动检测", "115200", "57600", "38400", "230400", "250000", "9600"
        };
        BaudRateComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// These expose the named combo boxes so code outside the XAML can read the selected port and
    /// baud rate.
    /// </summary>
    public ComboBox BaudRate => BaudRateComboBox;
    public ComboBox Port => PortComboBox;

    private void GoToDashboard(object? sender, PointerPressedEventArgs e) => NavigateMain("dashboard");
    private void GoToConfig(object? sender, PointerPressedEventArgs e) => NavigateMain("config");
    private void GoToBlackbox(object? sender, PointerPressedEventArgs e) => NavigateMain("blackbox");
    private void GoToDiagnosis(object? sender, PointerPressedEventArgs e) => NavigateMain("diagnosis");

    private void NavigateMain(string page)
    {
        // Walk up to find MainWindow
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        // If the page is not hosted inside a MainWindow, the lookup yields null and the click does
        // nothing.
        mainWindow?.OnNavigationRequested(page);
    }

    private async void ConnectButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        if (mainWindow is null) return;
        await mainWindow.ConnectFlightControllerAsync();
    }

    private async void BindReceiver_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        var vm = mainWindow?.DataContext as MainWindowViewModel;
        if (vm is null) return;
        await vm.BindReceiverAsync();
    }

    private async void EraseBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        var vm = mainWindow?.DataContext as MainWindowViewModel;
        // Both are needed: the window owns the confirm dialog and the view model performs the
        // erase.
        if (vm is null || mainWindow is null) return;

        var confirmed = await StandardConfirmDialog.ShowAsync(
            mainWindow,
            "确定要擦除飞控闪存中的所有黑盒子记录吗？\n" +
            "此操作不可逆，与官方 Betaflight Configurator 的「擦除闪存」功能一致。",
            "清空黑盒子",
            "擦除闪存",
            iconText: "🗑",
            confirmColor: "#ff4757");
        // The flash erase runs only after the user explicitly confirms; cancelling leaves the log
        // untouched.
        if (!confirmed) return;

        await vm.EraseBlackboxAsync();
    }

    private async void RefreshDeviceInfo_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        var vm = mainWindow?.DataContext as MainWindowViewModel;
        if (vm is null) return;
        await vm.RefreshDeviceInfoAsync();
    }

    /// <summary>
    /// 修改飞机 / 飞行员名称 — 使用 set + save 命令写入飞控
    /// </summary>
    private async void EditNames_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        if (main is null) return;
        if (main.Msp is null || !main.Msp.IsConnected)
        {
            main.ShowToast("请先连接飞控", "warning");
            return;
        }

        var vm = main.DataContext as MainWindowViewModel;
        var currentCraft = vm?.CraftName ?? "";
        var currentPilot = vm?.PilotName ?? "";
        // A pilot name of "--" is treated as empty, so the dialog opens with a blank field instead
        // of that text.
        if (currentPilot == "--") currentPilot = "";

        // 弹出标准化表单对话框
        var (newCraft, newPilot, confirmed) = await ShowEditNamesDialogAsync(main, currentCraft, currentPilot);
        // Cancelling or closing the dialog leaves confirmed false and nothing is written.
        if (!confirmed) return;

        // Carriage returns and line feeds are removed so each value stays inside a single CLI
        // command line.
        newCraft = StripLineBreaks(newCraft);
        newPilot = StripLineBreaks(newPilot);

        try
        {
            // 根据实际固件版本判断是否支持 craft_name / pilot_name
            // craft_name 与 pilot_name 均需要 4.4+
            var supportsCraftName = IsFirmwareAtLeast(vm?.FirmwareVersion, "4.4.0");
            var supportsPilotName = IsFirmwareAtLeast(vm?.FirmwareVersion, "4.4.0");

            main.Log($"[CLI写入] 固件版本={vm?.FirmwareVersion}, 支持craft_name={supportsCraftName}, 支持pilot_name={supportsPilotName}");

            main.Log($"[CLI写入] 正在更新名称: craft_name={newCraft}, pilot_name={newPilot}");

            var cmds = new List<string>();
            // A blank field is skipped, so that setting is left unchanged on the controller. Craft
            // name falls back to the older "name" key. Pilot name has no fallback and only raises
            // a warning toast.
            if (!string.IsNullOrWhiteSpace(newCraft))
            {
                if (supportsCraftName)
                    cmds.Add($"set craft_name = {newCraft}");
                else
                    cmds.Add($"set name = {newCraft}");
            }
            if (!string.IsNullOrWhiteSpace(newPilot))
            {
                if (supportsPilotName)
                    cmds.Add($"set pilot_name = {newPilot}");
                else
                    main.ShowToast("当前固件版本不支持 pilot_name，仅更新了飞机名称", "warning");
            }
            // "save" is always appended, even when both names were blank and no set command was
            // added.
            cmds.Add("save");

            var (sent, total) = await main.Msp.WriteCliConfigAsync(cmds, save: true);
            // Success is judged only by at least one command having been sent, so a partial send
            // still counts as success.
            if (sent > 0)
            {
                main.ShowToast($"名称已更新并保存（{sent} 条命令，FC 重启中...）", "success");
                // 更新 UI 中的值
                if (!string.IsNullOrWhiteSpace(newCraft)) vm!.CraftName = newCraft;
                if (!string.IsNullOrWhiteSpace(newPilot)) vm!.PilotName = newPilot;
                // 等几秒让飞控写完并重启，再重读
                await System.Threading.Tasks.Task.Delay(3500);
                await vm!.RefreshDeviceInfoAsync();
            }
            else
            {
                main.ShowToast($"更新失败：{total} 条命令未发送", "error");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the CLI write shows a short toast and logs the full exception.
            main.ShowToast($"写入失败: {ex.Message}", "error");
            main.Log($"[CLI写入] 修改名称失败: {ex}");
        }
    }

    /// <summary>
    /// Example: "Quad\r\nOne" becomes "QuadOne".
    /// </summary>
    private static string StripLineBreaks(string value) => value.Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// 从 CLI diff 行中提取指定 key 的值
    /// 例如 "   set craft_name = MyQuad" → 取 key="craft_name" → "MyQuad"
    /// </summary>
    private static string ExtractCliValue(string line, string key)
    {
        // The key is matched case-insensitively as a substring, then the value is whatever follows
        // the first '=' after it, trimmed. Example: "set pilot_name = Ace " with key "pilot_name"
        // gives "Ace". A missing key or '=' gives "".
        var idx = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        var eqIdx = line.IndexOf('=', idx);
        if (eqIdx < 0) return "";
        return line.Substring(eqIdx + 1).Trim();
    }

    /// <summary>
    /// 判断固件版本号（主版本号.次版本号.补丁号）是否不低于目标版本
    /// 例如 "4.5.2" vs "4.0.0" → 返回 true
    /// </summary>
    private static bool IsFirmwareAtLeast(string? fwVersion, string targetVersion)
    {
        if (string.IsNullOrWhiteSpace(fwVersion)) return false;
        try
        {
            // 处理带 v 前缀或带构建信息的版本号，如 "4.5.2 (xxx)" 或 "v4.0.0-rc3"
            var raw = fwVersion.Trim();
            // Trace: "v4.5.2-rc1" drops the v, has no '#' or space, and is cut at '-' to "4.5.2",
            // which is at least 4.4.0, so true. "BTFL 4.3.0" keeps "4.3.0" after the last space,
            // so false against 4.4.0.
            if (raw.Length > 0 && (raw[0] == 'v' || raw[0] == 'V'))
                raw = raw.Substring(1);

            // 去掉 # 及其之前的前缀
            var hashIdx = raw.IndexOf('#');
            if (hashIdx >= 0)
                raw = raw.Substring(hashIdx + 1).Trim();

            // 取最后一个空白之后的部分作为版本号
            var spaceIdx = raw.LastIndexOf(' ');
            if (spaceIdx >= 0)
                raw = raw.Substring(spaceIdx + 1).Trim();

            // 取第一部分（如果包含 - 或 _）
            var dashIdx = raw.IndexOfAny(new[] { '-', '_' });
            if (dashIdx >= 0)
                raw = raw.Substring(0, dashIdx);

            // Version needs at least major.minor, so a bare "4" throws and ends up returning true.
            // Missing components compare lower, so "4.4" counts as below "4.4.0" and returns
            // false.
            var current = new Version(raw);
            var target = new Version(targetVersion);
            return current >= target;
        }
        catch
        {
            // 解析失败时保守处理：返回 true（让用户选）
            return true;
        }
    }

    private static async System.Threading.Tasks.Task<(string craft, string pilot, bool confirmed)> ShowEditNamesDialogAsync(
        Window owner, string currentCraft, string currentPilot)
    {
        // The tuple stays ("", "", false) unless the confirm validator runs, so closing the dialog
        // any other way reports not confirmed.
        var result = ("", "", false);

        var craftBox = new TextBox
        {
            Text = currentCraft,
            Watermark = "飞机名称 (set craft_name)",
            FontSize = 14
        };
        var pilotBox = new TextBox
        {
            Text = currentPilot,
            Watermark = "飞行员名称 (set pilot_name)",
            FontSize = 14
        };

        await StandardFormDialog.Create("修改飞机 / 飞行员名称", owner, "✎")
            .AddField("飞机名称（set craft_name）", craftBox)
            .AddField("飞行员名称（set pilot_name）", pilotBox)
            .WithConfirmText("提交")
            .WithConfirmValidator(() =>
            {
                // The text boxes are read at confirm time, trimmed, with null text turned into "".
                result = (craftBox.Text?.Trim() ?? "", pilotBox.Text?.Trim() ?? "", true);
                return System.Threading.Tasks.Task.FromResult(true);
            })
            .ShowAsync();

        return result;
    }

    private async void CopyHardwareId_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = this.FindAncestorOfType<MainWindow>();
        var vm = mainWindow?.DataContext as MainWindowViewModel;
        var hwId = vm?.HardwareIdDisplay;
        // Nothing is copied when the view model or hardware id is missing or empty.
        if (string.IsNullOrEmpty(hwId)) return;

        // The clipboard comes from the control's top level; if there is none, the click has no
        // effect.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(hwId);
            if (sender is Button btn)
            {
                // The original button content is kept and restored after 1.5 seconds, so the
                // confirmation label is only temporary.
                var originalContent = btn.Content;
                btn.Content = "✅ 已复制";
                await System.Threading.Tasks.Task.Delay(1500);
                btn.Content = originalContent;
            }
        }
    }
}
