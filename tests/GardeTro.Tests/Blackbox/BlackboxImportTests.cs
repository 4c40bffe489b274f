using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag;
using GardeTro.SimpleDiag.Views;
using GardeTro.Tests.FlightController;
using Xunit;
using static GardeTro.Tests.Blackbox.BlackboxPageTests;

namespace GardeTro.Tests.Blackbox;

/// <summary>Logs imported into the hangar through the four-step BlackboxImportDialog.</summary>
[Collection(TestUserData.Collection)]
public class BlackboxImportTests : IDisposable
{
    /// <summary>
    /// Set only by the tests that connect a flight controller, and handed to ConnectionTests.Retire
    /// on dispose (null otherwise).
    /// </summary>
    private MainWindow? _mw;

    public void Dispose() => Connection.ConnectionTests.Retire(_mw);

    private static AircraftRecord AddAircraft()
    {
        // A GUID hardware id keeps each test's aircraft apart in the shared client database, so
        // later queries by AircraftId find only this test's records.
        var aircraft = new AircraftRecord { DisplayName = "Test 5\"", HardwareId = Guid.NewGuid().ToString("N") };
        using var db = ClientDbHelper.CreateDb()!;
        db.Aircrafts.Add(aircraft);
        db.SaveChanges();
        return aircraft;
    }

    private static BfConfigRecord AddConfig(AircraftRecord aircraft)
    {
        var config = new BfConfigRecord { AircraftId = aircraft.AircraftId, CraftName = "GARDETRO" };
        using var db = ClientDbHelper.CreateDb()!;
        db.BfConfigs.Add(config);
        db.SaveChanges();
        return config;
    }

    /// <summary>Walks the open dialog through its steps with `aircraft`, imports and closes it.</summary>
    internal static async Task<BlackboxImportDialog> ImportThroughDialogAsync(MainWindow mw, AircraftRecord aircraft, BfConfigRecord? config = null)
    {
        // The dialog opens asynchronously from the import call, so this waits until the main
        // window owns one before taking the single instance.
        await Until(() => mw.OwnedWindows.OfType<BlackboxImportDialog>().Any());
        var dialog = mw.OwnedWindows.OfType<BlackboxImportDialog>().Single();
        var vm = (BlackboxImportViewModel)dialog.DataContext!;
        void Press(string content) => BlackboxPageTests.Press(dialog, content);

        Press("下一步 →");
        // The aircraft list loads after the first step, so selecting before it arrives would find
        // nothing.
        await Until(() => vm.AircraftList.Any(a => a.AircraftId == aircraft.AircraftId));
        vm.SelectedAircraft = vm.AircraftList.First(a => a.AircraftId == aircraft.AircraftId);
        Press("下一步 →");
        // With no config there is nothing to wait for. With null config, FirstOrDefault on a null
        // ConfigId leaves SelectedConfig null, importing under the aircraft alone.
        await Until(() => config == null || vm.ConfigList.Any());
        vm.SelectedConfig = vm.ConfigList.FirstOrDefault(c => c.ConfigId == config?.ConfigId);
        Press("下一步 →");
        Press("开始导入");
        await Until(() => vm.ImportDone);
        // A reached step's label stays readable on the dark background.
        Assert.NotEqual(Avalonia.Media.Colors.Black, ((Avalonia.Media.ISolidColorBrush)dialog.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "关联飞机").Foreground!).Color);
        // Cancel closes the finished dialog, and the returned dialog still carries its imported
        // and skipped counts.
        Press("取消");
        return dialog;
    }

    [AvaloniaFact]
    public async Task ImportThreeLogs_OneTwiceAndOneUnder30s_ImportsOne_SkipsTwo_AndChartsIt()
    {
        var aircraft = AddAircraft();
        // The logs' clock starts 1 s after power-on: the short one ends at 30.5 s, 29.5 s after its first frame.
        string log = WriteLog("LOG00001.BFL", 31), copy = log + ".copy.bfl", brief = WriteLog("LOG00002.BFL", 29.5);
        // The copy has the same bytes as the first log, so it counts as a duplicate.
        File.Copy(log, copy);
        var mw = ShowMainWindow();

        // Not awaited yet: the import waits on the dialog that the next line drives.
        var import = mw.ImportLocalBlackboxFilesAsync([log, copy, brief]);
        var dialog = await ImportThroughDialogAsync(mw, aircraft);
        await import;

        // One log is imported; the copy and the log under 30 s are both skipped.
        Assert.Equal((1, 2), (dialog.ImportedCount, dialog.SkippedCount));
        using var db = ClientDbHelper.CreateDb()!;
        var record = Assert.Single(db.BlackBoxes.Where(b => b.AircraftId == aircraft.AircraftId));
        // The 7750 frames span 7749 gaps of 4 ms, which gives 30996 ms from the first frame to the
        // last.
        Assert.Equal(30996, record.DurationMs!.Value, 3);   // 7750 frames, 4 ms apart
        string stored = Path.Combine(LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId), LocalUserContext.ToShortId(record.BlackBoxId) + ".bbl");
        // The stored .bbl file must be a byte-for-byte copy of the imported log.
        Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(stored));
        // After import the log is loaded into the blackbox page, and the status names the stored
        // file.
        Assert.Equal(("7750", "已加载 " + Path.GetFileName(stored)), (mw.ViewModel.BlackboxDataCount, mw.ViewModel.BlackboxStatus));
    }

    [AvaloniaFact]
    public async Task DownloadRightAfterConnecting_ImportsItsLog_EjectsTheDrive_AndChartsIt()
    {
        var aircraft = AddAircraft();
        using var fc = new FlightControllerTests.StandIn();
        var mw = _mw = ShowMainWindow();
        // The program's connect: its pilot-name read holds the CLI while the download starts.
        await mw.ConnectFlightControllerAsync();

        mw.DownloadBlackbox_Click(null, new RoutedEventArgs());
        var dialog = await ImportThroughDialogAsync(mw, aircraft);
        // Charting happens after the dialog closes, so the test waits for the loaded status before
        // checking counts.
        await Until(() => mw.ViewModel.BlackboxStatus.StartsWith("已加载"));

        Assert.Equal((1, 0), (dialog.ImportedCount, dialog.SkippedCount));
        Assert.False(Directory.Exists(Path.Combine(fc.Fc.DrivePath, "LOGS")));   // ejected
        Assert.Equal(("10000", "已加载 " + Path.GetFileName(dialog.LastImportedFilePath)), (mw.ViewModel.BlackboxDataCount, mw.ViewModel.BlackboxStatus));
        using var db = ClientDbHelper.CreateDb()!;
        Assert.Equal("bbl", db.BlackBoxes.Single(b => b.AircraftId == aircraft.AircraftId).FileFormat);
    }

    [AvaloniaFact]
    public async Task ConfigCardDownloadRightAfterConnecting_OpensTheDialogWithAircraftAndConfigChosen_AndImportsUnderThem()
    {
        var aircraft = AddAircraft();
        var config = AddConfig(aircraft);
        using var fc = new FlightControllerTests.StandIn();
        var mw = _mw = ShowMainWindow();
        await mw.ConnectFlightControllerAsync();
        var card = new Border();
        mw.BuildConfigCardMenu(card, config, aircraft);

        // Clicking the card's download item opens the dialog with aircraft and config already
        // chosen. The test waits for the config to be preselected before comparing both.
        card.ContextMenu!.Items.OfType<MenuItem>().Single(i => i.Header as string == "下载黑盒子").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => mw.OwnedWindows.OfType<BlackboxImportDialog>().Any());
        var vm = (BlackboxImportViewModel)mw.OwnedWindows.Single().DataContext!;
        await Until(() => vm.SelectedConfig != null);
        Assert.Equal((aircraft.AircraftId, config.ConfigId), (vm.SelectedAircraft!.AircraftId, vm.SelectedConfig!.ConfigId));
        // Walking the dialog reselects the same aircraft and config, and the import is then
        // checked to carry that config id.
        await ImportThroughDialogAsync(mw, aircraft, config);
        await Until(() => mw.ViewModel.BlackboxStatus.StartsWith("已加载"));

        using var check = ClientDbHelper.CreateDb()!;
        Assert.Equal(config.ConfigId, check.BlackBoxes.Single(b => b.AircraftId == aircraft.AircraftId).BfConfigId);
    }

    [AvaloniaFact]
    public async Task StopDuringADownload_CancelsIt()
    {
        using var fc = new FlightControllerTests.StandIn();
        var mw = ShowMainWindow();
        Assert.True((await mw.Msp.ConnectAutoAsync()).Success);

        mw.DownloadBlackbox_Click(null, new RoutedEventArgs());
        // Stop is pressed at once, before the download's drive can show up.
        mw.StopBlackboxDownload_Click(null, new RoutedEventArgs());
        // Running the UI jobs for these 3 s gives a download that was not cancelled time to open
        // the import dialog, which the empty OwnedWindows assertion would then catch.
        for (int i = 0; i < 150; i++)   // 3 s: long enough for the drive to appear
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Assert.Empty(mw.OwnedWindows);
        Assert.Equal(("下载已停止", false), (mw.ViewModel.BlackboxStatus, mw.ViewModel.IsBlackboxDownloading));
    }

    [AvaloniaFact]
    public async Task HangarBlackboxRow_IsPreviewedViewedEditedAndDeleted()
    {
        var aircraft = AddAircraft();
        var config = AddConfig(aircraft);
        var mw = ShowMainWindow();
        var import = mw.ImportLocalBlackboxFilesAsync([WriteLog("LOG00001.BFL", 31)]);
        await ImportThroughDialogAsync(mw, aircraft, config);
        await import;
        // Opens a fresh context on each call, so it reads what the app has saved since the last
        // call.
        BlackBoxRecord? Record()
        {
            using var db = ClientDbHelper.CreateDb()!;
            return db.BlackBoxes.SingleOrDefault(b => b.AircraftId == aircraft.AircraftId);
        }
        var record = Record()!;
        string stored = Path.Combine(LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId), LocalUserContext.ToShortId(record.BlackBoxId) + ".bbl");
        // In the hangar a click on the aircraft (the newest, on top) lists its config cards, a click
        // on the card lists its blackbox rows, and a click on a row previews it.
        mw.OnNavigationRequested("myhangar");
        var hangar = mw.FindControl<MyHangarPage>("MyHangarPageView")!;
        Border? Shown<T>() => hangar.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.DataContext is T);
        async Task ClickAsync<T>()
        {
            await Until(() => Shown<T>() != null);
            // The point (5,5) hits the border's edge, so the click selects the item rather than
            // one of its buttons.
            var at = Shown<T>()!.TranslatePoint(new Point(5, 5), mw)!.Value;   // its edge, clear of its buttons
            mw.MouseDown(at, MouseButton.Left);
            mw.MouseUp(at, MouseButton.Left);
        }
        await ClickAsync<AircraftRecord>();
        await ClickAsync<BfConfigRecord>();
        await ClickAsync<BlackBoxRecord>();
        var preview = () => hangar.GetVisualDescendants().OfType<GardeTro.UI.Controls.BlackBoxChart>().SingleOrDefault();
        // The preview may not be charted yet. Each poll sets the last frame (index 7749 of 7750)
        // until the chart reports a hovered frame.
        await Until(() => { preview()?.SetSelectedFrame(7749); return preview()?.HoveredFrame != null; });

        // The row's context menu, as a right click on the row leaves it.
        mw.ContextMenuBlackbox = record;
        void Menu(string header) => ((ContextMenu)mw.Resources["BlackboxContextMenu"]!).Items.OfType<MenuItem>()
            .Single(i => i.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // Another log is loaded first, so the count of 7750 after "view data" shows that the row's
        // own log replaced it.
        await mw.LoadBlackboxFileAsync(WriteLog("other.BFL", 1));
        Menu("查看数据");
        await Until(() => mw.ViewModel.BlackboxDataCount == "7750");
        Assert.Equal("blackbox", mw.ViewModel.CurrentPage);

        Menu("编辑");
        await Until(() => mw.OwnedWindows.Any(w => w.GetVisualDescendants().OfType<Slider>().Any()));
        var edit = mw.OwnedWindows.Single();
        // The checkbox with a Tag is taken to be a subjective tag choice; its Tag must later
        // appear in the saved tags JSON.
        await Until(() => edit.GetVisualDescendants().OfType<CheckBox>().Any(c => c.Tag != null));
        var tag = edit.GetVisualDescendants().OfType<CheckBox>().First(c => c.Tag != null);
        tag.IsChecked = true;
        // Unticking the "no score for now" box lets the slider value of 8 be saved as the user
        // score.
        edit.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content as string == "暂不评分").IsChecked = false;
        edit.GetVisualDescendants().OfType<Slider>().Single().Value = 8;
        edit.GetVisualDescendants().OfType<TextBox>().Single().Text = "windy";
        Press(edit, "保存");
        await Until(() => Record()!.Notes == "windy");
        Assert.Equal(8, Record()!.UserScore);
        await Until(() => hangar.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "评分 8"));   // the row shows it
        Assert.Contains(tag.Tag!.ToString()!, Record()!.SubjectiveTagsJson);

        Menu("删除");
        await Until(() => mw.OwnedWindows.Any());
        // Delete opens a confirmation window, and its own delete button must be pressed.
        Press(mw.OwnedWindows.Single(), "删除");
        await Until(() => Record() == null);
        // Deleting the record also removes its stored .bbl file.
        Assert.False(File.Exists(stored));
        await Until(() => Shown<BlackBoxRecord>() == null);   // and the row is gone
    }
}
