/*
 * Drives the program's MainWindow headlessly against a FlightControllerStandIn on /dev/ttyACM0 and
 * a running BackendStandIn: connecting, telemetry polling, unplugging, the connection page's
 * buttons, name edits, CLI writes and the settings page. OpenAsync starts the backend, builds and
 * shows the window and plants a desktop lifetime through reflection. Dispose clears that lifetime
 * and stops the window's port scan through Retire. Because connects, reboots and reconnects run on
 * the program's own timers and tasks, tests wait with Until, polling every 100 ms against a
 * deadline. Buttons are found by their visible text in the logical tree and clicked by raising
 * their Click event.
 */
using System.IO.Ports;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.Controls;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.Stubs.FlightController;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GardeTro.Tests.Connection;

/// <summary>
/// The connection page, live data, the CLI toolbox and the settings page, through the program's
/// main window and its own handlers, against the flight-controller stand-in (inside with-fc.sh).
/// </summary>
[Collection(TestUserData.Collection)]
public class ConnectionTests : IDisposable
{
    /// <summary>
    /// Reflection handle on Avalonia's private _applicationLifetime field; if the field were absent
    /// this would be null and OpenAsync would throw at SetValue.
    /// </summary>
    private static readonly FieldInfo Lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// PlugIn waits for this path to be listed, and ConnectAsync waits until the view model has
    /// selected it.
    /// </summary>
    private const string Port = "/dev/ttyACM0";
    // The stand-in's MSP_UID words 0x00390036, 0x31385111, 0x33373938, as the program shows them.
    private const string HardwareId = "0x3900363138511133373938";

    /// <summary>
    /// The window opened by the current test, kept so that Dispose can retire it; null when the
    /// test opened none.
    /// </summary>
    private MainWindow? _w;

    /// <summary>The main window as App makes it (behind the licence check), shown.</summary>
    private async Task<MainWindow> OpenAsync()
    {
        // The backend is awaited before the window exists, so it is already running for anything
        // the window does on creation.
        await BackendStandIn.StartAsync();
        var w = new MainWindow();
        // The view model finds the window through the desktop lifetime (GetMain), which App sets
        // at start and the headless App has not; Avalonia allows no setting it later, hence the
        // field, cleared again after the test. The windows stay open: closing one ends the program.
        Lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = w });
        w.Show();
        return _w = w;
    }

    public void Dispose()
    {
        // Clears the planted lifetime so the next test starts without one, then stops this
        // window's port scan; the window itself stays open.
        Lifetime.SetValue(Application.Current, null);
        Retire(_w);
    }

    /// <summary>The window stays open; its port scan stops, or its 自动重连 would take a later test's board.</summary>
    internal static void Retire(MainWindow? w)
    {
        // Reads MainWindow's private _portScanTimer, a System.Timers.Timer, and stops it; a null
        // window, from a test that opened none, is skipped.
        if (w != null) ((System.Timers.Timer)typeof(MainWindow).GetField("_portScanTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Stop();
    }

    private static FlightControllerStandIn PlugIn()
    {
        var fc = new FlightControllerStandIn();
        fc.Start();
        // Up to 50 polls of 100 ms, about five seconds; if the port never appears the method
        // returns anyway and the test fails later at connect.
        for (int i = 0; i < 50 && !SerialPort.GetPortNames().Contains(Port); i++) Thread.Sleep(100);
        return fc;
    }

    private static async Task Until(Func<bool> done, int seconds = 20)
    {
        // The deadline is checked only after done() returned false, so a condition that already
        // holds returns at once; each miss waits 100 ms, and a miss past the deadline fails with
        // timed out.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>
    /// Raises the routed Click event on the button itself, so handlers attached to Click run
    /// without pointer input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches on exact string content; a button whose content is not a string never matches, and
    /// no match throws.
    /// </summary>
    private static Button ButtonIn(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    private static ConnectionPage Page(MainWindow w) => w.GetLogicalDescendants().OfType<ConnectionPage>().Single();

    /// <summary>
    /// The title bar's status button is picked by its connection-status-btn style class, and Single
    /// requires exactly one.
    /// </summary>
    private static Button TitleButton(MainWindow w) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => b.Classes.Contains("connection-status-btn"));

    /// <summary>Connects from the title bar and waits until the pilot name, read last over the CLI, is in.</summary>
    private static async Task ConnectAsync(MainWindow w)
    {
        // Waits for the port scan to select the port, then clears PilotName so that a name left
        // from before cannot end the wait; the connect counts as done once the pilot name is back
        // and motor 1 reads above 1000.
        await Until(() => w.ViewModel.SelectedPort == Port);
        w.ViewModel.PilotName = null;
        Click(TitleButton(w));
        await Until(() => w.ViewModel.PilotName != null && w.ViewModel.Motor1Int > 1000);
    }

    /// <summary>After the board rebooted: 自动重连 connects again by itself and the names are read from the board.</summary>
    private static async Task AutoReconnectedAsync(MainWindow w)
    {
        (w.ViewModel.CraftName, w.ViewModel.PilotName) = (null, null);
        // Both names were cleared just above, so the pilot name can only reappear through a fresh
        // connect that reads it from the board.
        await Until(() => w.ViewModel.PilotName != null);
        Assert.True(w.ViewModel.IsConnected);
    }

    /// <summary>Waits for the dialog the window opened and clicks its button.</summary>
    private static async Task ClickInDialogAsync(MainWindow w, string content, Action<Window>? fill = null)
    {
        // Exactly one owned window must be open and must hold the button before fill runs and the
        // click is raised; a second open dialog keeps this waiting until it times out.
        await Until(() => w.OwnedWindows.Count == 1 && w.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == content));
        fill?.Invoke(w.OwnedWindows[0]);
        Click(ButtonIn(w.OwnedWindows[0], content));
    }

    [AvaloniaFact]
    public async Task Connect_ReadsTheDevice_PollsTelemetry_RegistersTheBoard_AndDisconnectsFromThePage()
    {
        using var fc = PlugIn();
        // Seeds the client database with an aircraft carrying the board's hardware id; the last
        // wait of the test expects the connect to fill in its FlightControllerId.
        using (var db = MainWindow.CreateClientDb()!)
        {
            db.Aircrafts.Add(new AircraftRecord { DisplayName = "Quad", HardwareId = HardwareId, BoardName = "SPEEDYBEEF405V4" });
            db.SaveChanges();
        }
        var w = await OpenAsync();
        var vm = w.ViewModel;
        await Until(() => vm.AvailablePorts?.Contains(Port) == true);
        // Choosing 57600 in the page's baud list must carry through to the link, checked against
        // Msp.CurrentBaudRate after connecting.
        Page(w).BaudRate.SelectedItem = "57600";

        await ConnectAsync(w);

        Assert.True(vm.IsConnected);
        Assert.Equal(57600, w.Msp.CurrentBaudRate);
        Assert.Equal(("BTFL", "v4.5.4", "S405", "0", "STM32F405"), (vm.FirmwareVariant, vm.FirmwareVersion, vm.BoardName, vm.BoardVersion, vm.FullBoardName));
        Assert.Equal(("Dec 14 202604:30:00a1b2c3d", "GARDETRO", "PILOT"), (vm.BuildInfo, vm.CraftName, vm.PilotName));
        Assert.Equal(HardwareId, vm.HardwareId);
        Assert.Equal("串口 · CRSF", vm.ReceiverProtocolSummary);
        // Telemetry arrives by polling, so these fields leave their -- and 0 starting values only
        // some time after the connect.
        await Until(() => vm.CpuLoad != "--" && vm.Voltage != "--" && vm.BbRollAngle != 0);
        Assert.Equal("125μs", vm.CycleTime);
        // One decimal in the range 15.0 to 17.9 V, for example 16.4V.
        Assert.Matches(@"^1[5-7]\.\dV$", vm.Voltage);
        // The board draws 7.5 to 32.5 A; its sticks come in AETR order, throttle swinging 1150 to
        // 1650 while yaw stays within 60 of centre.
        Assert.InRange(double.Parse(vm.Current.TrimEnd('A')), 7.5, 32.5);
        // The throttle must be more than 70 from the 1500 centre, outside 1430 to 1570, which
        // shows the stick swing reaches the view model.
        await Until(() => vm.RcRoll != 1500 && vm.RcThrottle is < 1430 or > 1570);
        Assert.InRange(vm.RcYaw, 1440, 1560);
        var attitude = w.GetLogicalDescendants().OfType<Aircraft3DIndicator>().Single();
        // The 3D indicator must show the same roll, pitch and yaw as the view model's Bb angles.
        Assert.Equal((vm.BbRollAngle, vm.BbPitchAngle, vm.BbYawAngle), (attitude.Roll, attitude.Pitch, attitude.Yaw));
        // A new context on each poll, read with AsNoTracking, so every check sees the row as
        // currently stored.
        await Until(() => MainWindow.CreateClientDb()!.Aircrafts.AsNoTracking().Single(a => a.HardwareId == HardwareId).FlightControllerId != null);

        Click(ButtonIn(Page(w), "断开"));

        // Right after the 断开 click, both the view model and the communicator report disconnected,
        // with no wait.
        Assert.False(vm.IsConnected);
        Assert.False(w.Msp.IsConnected);
        Assert.Equal("未连接", vm.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task Unplug_IsNoticedByThePortScan()
    {
        // Not in a using, because the test disposes the board itself to pull it mid-connection.
        var fc = PlugIn();
        var w = await OpenAsync();
        await ConnectAsync(w);

        fc.Dispose();

        // The loss must be noticed within 10 s, and the port scan must then clear the selected
        // port within 5 s more.
        await Until(() => !w.ViewModel.IsConnected, 10);
        Assert.False(w.Msp.IsConnected);
        await Until(() => w.ViewModel.SelectedPort == null, 5);
    }

    [AvaloniaFact]
    public async Task Connect_WithNoFlightController_ShowsTheFailure_AndStaysDisconnected()
    {
        var w = await OpenAsync();
        var vm = w.ViewModel;
        // Starting on the settings page shows that the title button navigates to the connection
        // page when no port is listed.
        vm.CurrentPage = "settings";

        // No port listed: the program sends the user to the connection page.
        Click(TitleButton(w));
        Assert.Equal(("connection", "warning"), (vm.CurrentPage, vm.ToastType));

        // A port chosen that is not there: the connect fails.
        vm.SelectedPort = Port;
        // The port was set by hand although nothing is plugged in, so the connect fails and
        // reports the error as a toast.
        Click(ButtonIn(Page(w), "连接"));
        await Until(() => vm.ToastType == "error");

        Assert.Equal("连接失败: 未找到可用串口", vm.ToastMessage);
        Assert.False(vm.IsConnected);
        Assert.Equal("未连接", vm.ConnectionStatus);
    }

    [AvaloniaFact]
    public async Task ConnectionPage_Binds_ErasesTheFlash_CopiesTheId_AndReadsTheDeviceAgain()
    {
        using var fc = PlugIn();
        var w = await OpenAsync();
        var vm = w.ViewModel;
        var page = Page(w);
        await ConnectAsync(w);

        Click(ButtonIn(page, "📡 接收机对频"));
        Assert.Equal("success", vm.ToastType);
        // The bind toast is checked at once; the command name reaches the log only later, hence
        // the wait.
        await Until(() => vm.LogContent.Contains("MSP2_BETAFLIGHT_BIND"));

        Click(ButtonIn(page, "🗑 清空黑盒子"));
        // The erase asks for confirmation in an owned dialog, and its 擦除闪存 button starts it.
        await ClickInDialogAsync(w, "擦除闪存");
        await Until(() => vm.ToastMessage == "黑盒子闪存已擦除");
        await Until(() => vm.LogContent.Contains("ready=False"));
        // Zeroing motor 1 and waiting for it to exceed 1000 again shows that polling continues
        // after the erase.
        vm.Motor1Int = 0;
        await Until(() => vm.Motor1Int > 1000);   // live telemetry goes on

        Click(ButtonIn(page, "📋 复制"));
        // The 300 ms pause lets the copy reach the clipboard before it is read back.
        await Task.Delay(300);
        Assert.Equal(HardwareId, await w.Clipboard!.TryGetTextAsync());

        // Blanking both fields ensures the values checked after 重新读取 come from a fresh read.
        vm.CraftName = "";
        vm.FirmwareVariant = "";
        Click(ButtonIn(page, "🔄 重新读取"));
        await Until(() => vm.CraftName == "GARDETRO" && vm.FirmwareVariant == "BTFL");
    }

    [AvaloniaFact]
    public async Task EditNames_SetsAndSaves_AndAfterTheRebootReconnectsByItself_ShowingTheBoardsNames()
    {
        using var fc = PlugIn();
        var w = await OpenAsync();
        await ConnectAsync(w);

        Click(ButtonIn(Page(w), "✎ 修改名称"));
        await ClickInDialogAsync(w, "提交", d =>
        {
            // The dialog's first two text boxes are taken as craft name and pilot name, in that
            // order.
            var boxes = d.GetLogicalDescendants().OfType<TextBox>().ToList();
            (boxes[0].Text, boxes[1].Text) = ("NEWQUAD", "ACE");
        });
        await Until(() => w.ViewModel.ToastType == "success" && w.ViewModel.ToastMessage.StartsWith("名称已更新"));

        await AutoReconnectedAsync(w);

        Assert.Equal(("NEWQUAD", "ACE"), (w.ViewModel.CraftName, w.ViewModel.PilotName));
    }

    [AvaloniaFact]
    public async Task CliToolBox_WritesPastedLines_WithAndWithoutSave_OnlyWhileConnected_ReconnectingAfterEachReboot()
    {
        using var fc = PlugIn();
        var w = await OpenAsync();
        var cli = w.ViewModel.CliToolBoxVM!;
        // Four lines, one of them a comment; the later status reports 3 written, so the comment
        // line is not counted.
        cli.CliCommands = "# a comment\nset craft_name = SAVED\nset pilot_name = P2\nset small_angle = 40\n";
        // CanWrite follows the connection: false before connecting, true after.
        Assert.False(cli.CanWrite);
        await ConnectAsync(w);
        Assert.True(cli.CanWrite);
        var progress = new List<double>();
        // Records each WriteProgress value so that the peak of 100 can be checked once the write
        // is done.
        cli.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(cli.WriteProgress)) progress.Add(cli.WriteProgress); };

        await cli.WriteToFcCommand.ExecuteAsync(null);

        Assert.Equal("✅ 已写入 3 条并保存", cli.StatusText);
        Assert.Equal(100, progress.Max());
        Assert.False(cli.IsProgressVisible);
        await AutoReconnectedAsync(w);
        Assert.Equal("SAVED", w.ViewModel.CraftName);

        // Without save the board drops the change when it leaves the CLI.
        Assert.Equal((1, 0), await cli.WriteToFcFunc!(["set craft_name = LOST"], false));
        await AutoReconnectedAsync(w);
        Assert.Equal("SAVED", w.ViewModel.CraftName);
    }

    [AvaloniaFact]
    public async Task CliToolBox_AWriteFailingMidway_ShowsIt_AndLeavesCliMode()
    {
        // No using, because the board is disposed in the middle of the write.
        var fc = PlugIn();
        var w = await OpenAsync();
        var cli = w.ViewModel.CliToolBoxVM!;
        await ConnectAsync(w);
        // Sixty lines keep the write running long enough that disposing the board 1.5 s in lands
        // midway.
        cli.CliCommands = string.Join("\n", Enumerable.Range(0, 60).Select(i => $"set small_angle = {i}"));

        var write = cli.WriteToFcCommand.ExecuteAsync(null);
        await Task.Delay(1500);
        fc.Dispose();
        await write;

        // A partial write is reported with the ⚠️ prefix instead of the ✅ one.
        Assert.StartsWith("⚠️ 已写入", cli.StatusText);
        Assert.False(cli.IsProgressVisible);
        // Reads MspCommunicator's private _isInCliMode: after the failure the communicator must no
        // longer hold itself in CLI mode.
        Assert.False((bool)typeof(MspCommunicator).GetField("_isInCliMode", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w.Msp)!);
    }

    [AvaloniaFact]
    public async Task Settings_AutoReconnectIsSavedAndReadBack_AndTheTerminalIdIsShownAndCopied()
    {
        var w = await OpenAsync();
        var vm = w.ViewModel;
        var settings = w.GetLogicalDescendants().OfType<SettingsPage>().Single();
        // Navigates through the window's own handler and waits for the page to load before reading
        // its controls.
        w.OnNavigationRequested("settings");
        await Until(() => settings.IsLoaded);
        bool before = vm.AutoReconnect;

        // Setting the property alone persists it: SysConfig.Load and a new view model both read
        // the new value with no explicit save.
        vm.AutoReconnect = !before;

        Assert.Equal(!before, SysConfig.Load().AutoReconnect);
        Assert.Equal(!before, new MainWindowViewModel().AutoReconnect);
        var idBox = settings.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "DeviceIdBox");
        // The terminal id is shown as ClientId in D format, 36 characters with hyphens.
        Assert.Equal(LocalUserContext.ClientId.ToString("D"), idBox.Text);
        Click(settings.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "CopyDeviceIdBtn"));
        await Task.Delay(300);
        Assert.Equal(idBox.Text, await w.Clipboard!.TryGetTextAsync());
        // Puts the original value back, because the config file is shared with the collection's
        // other tests.
        vm.AutoReconnect = before;
    }
}
