using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.Stubs.FlightController;
using GardeTro.UI.Dialogs;
using Xunit;

namespace GardeTro.Tests.Hangar;

/// <summary>
/// The hangar through MainWindow and MyHangarPage against both stand-ins (inside with-fc.sh). Each
/// test has its own user folder, so its client_data.db starts empty.
/// </summary>
[Collection(TestUserData.Collection)]
public class HangarTests : IDisposable
{
    private readonly FlightControllerStandIn _fc = new();
    private MainWindow _mw = null!;

    public HangarTests()
    {
        // LocalUserContext fixes its .session path when it initializes: that stays in the shared home.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LocalUserContext).TypeHandle);
        var home = Path.Combine(TestUserData.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public void Dispose()
    {
        // Close would run the program's exit (shutdown sync, then the process ends).
        _mw?.Msp.ForceDisconnect();
        _mw?.Hide();
        Connection.ConnectionTests.Retire(_mw);
        LocalUserContext.ClearLoginSession();
        _fc.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestUserData.Root);
    }

    /// <summary>Waits (letting the UI run) until the value is there.</summary>
    private static async Task<T> Until<T>(Func<T?> get, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(50))
        {
            var v = get();
            if (v is not null and not false) return v;
            if (DateTime.UtcNow > end) throw new TimeoutException();
        }
    }

    private static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    private static Task<Button> ButtonOf(Window w, string text) =>
        Until(() => w.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text));

    private Task<T> DialogAsync<T>() where T : Window => Until(() => _mw.OwnedWindows.OfType<T>().FirstOrDefault(), 60);

    private MyHangarPage Page => _mw.GetLogicalDescendants().OfType<MyHangarPage>().Single();

    /// <summary>
    /// Starts the backend and the board (running the CLI lines first, saved), then MainWindow as App
    /// makes it, connected to the board, on the hangar page.
    /// </summary>
    private async Task StartAsync(string? signUp = null, params string[] cli)
    {
        await BackendStandIn.StartAsync();
        if (signUp != null)
        {
            // Signed up as the program does, on a fresh machine: the user's data folder does not
            // exist yet.
            var vm = new LoginViewModel(new ServiceApiClient("GardeTro.SimpleDiag", "1.0.0"))
                { IsLoginMode = false, UserName = signUp, DisplayName = signUp, Password = "secret", RememberMe = false };
            await vm.SubmitCommand.ExecuteAsync(null);
            Assert.True(vm.LoginSucceeded, vm.ErrorMessage);
        }
        _fc.Start();
        var msp = new MspCommunicator();
        for (int i = 0; i < 50 && !msp.GetAvailablePorts().Contains(_fc.Link); i++) await Task.Delay(100);
        if (cli.Length > 0)
        {
            Assert.True((await msp.ConnectAutoAsync()).Success);
            await msp.WriteCliConfigAsync(cli, save: true);
            msp.ForceDisconnect();
            await Task.Delay(1000);
            for (int i = 0; i < 50 && !msp.GetAvailablePorts().Contains(_fc.Link); i++) await Task.Delay(100);
        }

        _mw = new MainWindow();
        _mw.Show();
        _mw.ViewModel.SelectedPort = _fc.Link;
        await _mw.ConnectFlightControllerAsync();
        await Until(() => !string.IsNullOrEmpty(_mw.ViewModel.HardwareId));
        _mw.OnNavigationRequested("myhangar");
    }

    /// <summary>
    /// The header button, the wizard driven through its steps with a catalogue drone type and the
    /// first flight scene of step 3.
    /// </summary>
    private async Task AddConnectedAircraftAsync()
    {
        Click(Page.FindControl<Button>("BtnHangarAction")!);
        var wizard = await DialogAsync<StandardWizardDialog>();
        var types = await Until(() => wizard.GetLogicalDescendants().OfType<ListBox>().FirstOrDefault(l => l.ItemCount > 1));
        types.SelectedIndex = 1;
        wizard.GoNext();
        wizard.GoNext();
        wizard.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Tag is FlightSceneItem).IsChecked = true;
        wizard.GoNext();
        wizard.FinishDialog();
        await Until(() => _mw.ViewModel.HangarAircrafts.Count == 1);
    }

    private static int StoredConfigs()
    {
        using var db = ClientDbHelper.CreateDb()!;
        return db.BfConfigs.Count();
    }

    [AvaloniaFact]
    public async Task AddConnectedAircraft_ListsItWithOneConfig_AndTheSameConfigIsNotStoredTwice()
    {
        await StartAsync();   // a fresh install: no catalogue cached yet

        await AddConnectedAircraftAsync();

        var aircraft = Assert.Single(_mw.ViewModel.HangarAircrafts);
        Assert.Equal((_mw.ViewModel.HardwareId, "[1]"), (aircraft.HardwareId, aircraft.FlightScenes));
        var config = Assert.Single(_mw.ViewModel.SelectedAircraftConfigs);
        Assert.True(File.Exists(Path.Combine(LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId), LocalUserContext.ToShortId(config.ConfigId) + ".txt")));
        // Once registered, the same button imports the controller's config instead.
        Assert.True(_mw.ViewModel.IsHardwareIdExists);
        await _mw.ImportConfigAsync(null, new RoutedEventArgs());
        Assert.Equal("当前配置与已有配置完全相同，无需重复导入", _mw.ViewModel.ToastMessage);
        Assert.Equal(1, StoredConfigs());

        // Edited and saved while the server cannot be reached and no catalogue is cached: the
        // drone type chosen in the wizard stays.
        Assert.NotNull(aircraft.DroneTypeId);
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("GARDETRO_SERVER", $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}");
        closed.Stop();
        Directory.Delete(LocalUserContext.CacheDir, true);
        Click(((ContextMenu)_mw.Resources["AircraftContextMenu"]!).Items.OfType<MenuItem>().First(i => (i.Header as string)!.Contains("编辑")));
        var edit = await DialogAsync<StandardDetailDialog>();
        // A cleared name is refused in the open dialog; the name typed back in then saves.
        var name = edit.GetLogicalDescendants().OfType<TextBox>().First(t => t.Text == aircraft.DisplayName);
        name.Text = "";
        Click(await ButtonOf(edit, "保存"));
        Assert.True(edit.IsVisible && edit.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "请输入飞机名称" && t.IsEffectivelyVisible));
        name.Text = aircraft.DisplayName;
        Click(await ButtonOf(edit, "保存"));
        await Until(() => _mw.ViewModel.ToastMessage?.EndsWith("信息已更新"));
        using var db = ClientDbHelper.CreateDb()!;
        Assert.Equal(aircraft.DroneTypeId, db.Aircrafts.Single().DroneTypeId);
    }

    [AvaloniaFact]
    public async Task ConfigSection_ShowsTheValueSetOnTheFc_AndRestoreToAnotherHardwareIdIsRefused()
    {
        await StartAsync(null, "set small_angle = 40", "profile 2");
        await AddConnectedAircraftAsync();

        var card = await Until(() => Page.GetLogicalDescendants().OfType<Border>().FirstOrDefault(b => b.ContextMenu != null && b.DataContext is BfConfigRecord));
        async Task<(string? Field, string Cli)> ShownAsync(string section, string label)
        {
            Click(card.ContextMenu!.Items.OfType<MenuItem>().First(i => i.Header as string == section));
            var dialog = await DialogAsync<StandardDetailDialog>();
            var fields = dialog.GetLogicalDescendants().OfType<Grid>().First(g => g.Name == "FieldsGrid").Children.OfType<TextBlock>().ToList();
            var cli = dialog.GetLogicalDescendants().OfType<TextBox>().Last().Text!;
            dialog.CloseDialog(false);
            await Until(() => !_mw.OwnedWindows.Any());
            return (fields[fields.FindIndex(t => t.Text == label) + 1].Text, cli);
        }
        var master = await ShownAsync("基础设置", "  Small Angle");
        Assert.Equal("40", master.Field);
        // The text holds the dump's own values, and no settings the dump lacks.
        Assert.Contains("set acc_hardware = AUTO", master.Cli);
        Assert.DoesNotContain("gyro_sync_denom", master.Cli);
        // The board's selected PID profile (2) is the one shown.
        Assert.Equal("49", (await ShownAsync("PID详情", "  P Roll")).Field);

        var config = Assert.Single(_mw.ViewModel.SelectedAircraftConfigs);
        var other = _mw.SelectedAircraft;
        other.HardwareId = "0123456789abcdef01234567";
        var restore = _mw.RestoreConfigToFcAsync(config, other);
        var confirm = await DialogAsync<StandardConfirmDialog>();
        Assert.Contains(confirm.GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Text!.Contains("不是同一架"));
        Click(await ButtonOf(confirm, "取消"));
        await restore;
        // Closing the window itself, not through its buttons, is a 取消 too.
        restore = _mw.RestoreConfigToFcAsync(config, other);
        (await DialogAsync<StandardConfirmDialog>()).Close();
        await restore.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(_mw.ViewModel.IsWriting);
        Assert.NotEqual("配置已恢复", _mw.ViewModel.StatusText);
    }

    /// <summary>
    /// Once the board is back from the reboot after a save and 自动重连 has connected the program
    /// again (the pilot name, read last at connect, is in; the caller cleared it before the write):
    /// reads the board's whole dump over the program's own link.
    /// </summary>
    private async Task<FlightCliConfig> ReadBackAsync()
    {
        await Until(() => _mw.ViewModel.PilotName != null, 60);
        var msp = _mw.Msp;
        var dump = new System.Text.StringBuilder();
        var end = new TaskCompletionSource();
        void OnLine(object? s, string line) { lock (dump) dump.AppendLine(line); if (line.Contains("####CONFIG_END####")) end.TrySetResult(); }
        msp.CliTextReceived += OnLine;
        msp.EnterCliMode();
        await Task.Delay(1000);
        msp.WriteRaw("dump\n"u8.ToArray());
        await end.Task.WaitAsync(TimeSpan.FromSeconds(10));
        msp.CliTextReceived -= OnLine;
        msp.WriteRaw("exit noreboot\n"u8.ToArray());
        msp.ForceExitCliMode();
        await Task.Delay(300);
        lock (dump) return new CliConfigParser().ParseContent(dump.ToString());
    }

    [AvaloniaFact]
    public async Task PidWrite_ChangesOnlyTheChosenProfile_AndRestoreBringsEveryProfileBack()
    {
        await StartAsync(null, "profile 1");
        await AddConnectedAircraftAsync();
        var stored = Assert.Single(_mw.ViewModel.SelectedAircraftConfigs);

        var card = await Until(() => Page.GetLogicalDescendants().OfType<Border>().FirstOrDefault(b => b.ContextMenu != null && b.DataContext is BfConfigRecord));
        Click(card.ContextMenu!.Items.OfType<MenuItem>().First(i => i.Header as string == "PID详情"));
        var dialog = await DialogAsync<StandardDetailDialog>();
        var target = dialog.GetLogicalDescendants().OfType<ComboBox>().First(c => c.Parent is StackPanel row && row.Children.OfType<TextBlock>().Any(t => t.Text == "目标 Profile:"));
        target.SelectedIndex = 3;
        var box = dialog.GetLogicalDescendants().OfType<TextBox>().Last();
        Assert.StartsWith("profile 3\n", box.Text);
        Assert.DoesNotContain("dterm_lpf1_static_hz", box.Text);
        box.Text = box.Text!.Replace("set p_roll = 51", "set p_roll = 61");
        _mw.ViewModel.PilotName = null;
        Click(await ButtonOf(dialog, "写入飞控"));
        await Until(() => _mw.ViewModel.ToastMessage?.StartsWith("已发送"));

        var board = await ReadBackAsync();
        Assert.Equal(["45", "47", "49", "61"], board.ProfiledSettings.Select(p => p!["p_roll"]));
        Assert.Equal(1, board.ActiveProfileIndex);

        _mw.ViewModel.PilotName = null;
        await _mw.RestoreConfigToFcAsync(stored, _mw.SelectedAircraft);
        // Every profile gets its own values back, and the selection stays.
        board = await ReadBackAsync();
        Assert.Equal(["45", "47", "49", "51"], board.ProfiledSettings.Select(p => p!["p_roll"]));
        Assert.Equal(["7", "8", "9", "10"], board.RatedSettings.Select(p => p!["roll_rc_rate"]));
        Assert.Equal((1, 0), (board.ActiveProfileIndex, board.ActiveRateProfileIndex));
    }

    [AvaloniaFact]
    public async Task DeleteConfig_ThenAircraft_RemovesTheirRowsAndFiles()
    {
        await StartAsync();
        await AddConnectedAircraftAsync();
        var aircraftDir = Path.Combine(LocalUserContext.CurrentDataDir, "aircrafts", LocalUserContext.ToShortId(_mw.SelectedAircraft.AircraftId));
        var import = _mw.ImportLocalBlackboxFilesAsync([Blackbox.BlackboxPageTests.WriteLog("LOG00001.BFL", 31)]);
        await Blackbox.BlackboxImportTests.ImportThroughDialogAsync(_mw, _mw.SelectedAircraft, Assert.Single(_mw.ViewModel.SelectedAircraftConfigs));
        await import;
        string[] Files() => Directory.GetFiles(aircraftDir, "*", SearchOption.AllDirectories);
        Assert.Equal([".bbl", ".txt"], Files().Select(Path.GetExtension).Order());

        // The config card's delete takes its file and its log's file with it.
        var card = await Until(() => Page.GetLogicalDescendants().OfType<Border>().FirstOrDefault(b => b.ContextMenu != null && b.DataContext is BfConfigRecord));
        Click(card.ContextMenu!.Items.OfType<MenuItem>().Single(i => i.Header as string == "删除"));
        Click(await ButtonOf(await DialogAsync<StandardConfirmDialog>(), "删除"));
        await Until(() => StoredConfigs() == 0);
        Assert.Empty(Files());

        var menu = (ContextMenu)_mw.Resources["AircraftContextMenu"]!;
        Click(menu.Items.OfType<MenuItem>().First(i => (i.Header as string)!.Contains("删除")));
        Click(await ButtonOf(await DialogAsync<StandardConfirmDialog>(), "删除"));

        await Until(() => _mw.ViewModel.HangarAircrafts.Count == 0);
        Assert.Equal(0, StoredConfigs());
        Assert.False(Directory.Exists(aircraftDir));
    }

    [AvaloniaFact]
    public async Task Rating_OpensWithTheUsersScore_AndTheCardShowsTheNewAverage()
    {
        await StartAsync(signUp: "hangar-rater");
        await AddConnectedAircraftAsync();

        async Task<StandardFormDialog> RateAsync()
        {
            Click(await Until(() => Page.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Tag is AircraftRecord)));
            return await DialogAsync<StandardFormDialog>();
        }
        var form = await RateAsync();
        form.GetLogicalDescendants().OfType<Slider>().Single().Value = 4;
        Click(await ButtonOf(form, "提交评分"));
        await Until(() => RatingShown(Page) == "机型评分 4.0");

        form = await RateAsync();
        Assert.Equal(4, form.GetLogicalDescendants().OfType<Slider>().Single().Value);
        Click(await ButtonOf(form, "取消"));

        // The next start pulls the scores from the server onto the cards.
        var next = new MainWindow();
        next.Show();
        next.OnNavigationRequested("myhangar");
        await Until(() => RatingShown(next.GetLogicalDescendants().OfType<MyHangarPage>().Single()) == "机型评分 4.0");
        next.Hide();
    }

    private static string? RatingShown(MyHangarPage page) =>
        page.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Tag is AircraftRecord)?.Content is TextBlock t ? t.Text : null;
}
