/*
 * Loads blackbox logs into MainWindow's blackbox page and checks the statistics, cursor readouts,
 * CSV exports, chart markers, stick mode box and failure handling. It also holds helpers the
 * import tests reuse: a window factory, a log writer, a dispatcher-pumping wait and a button press
 * by caption. Logs come from BlackboxLogWriter, whose frames are 4 ms apart with a clock starting
 * 1 s after power-on. A log of n seconds therefore holds n × 250 frames.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GardeTro.SimpleDiag.Views;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.Blackbox;

/// <summary>The blackbox page of the program, through MainWindow as App creates it.</summary>
[Collection(TestUserData.Collection)]
public class BlackboxPageTests
{
    internal static MainWindow ShowMainWindow()
    {
        var mw = new MainWindow();
        mw.Show();
        return mw;
    }

    internal static string WriteLog(string name, double seconds)
    {
        // The GUID prefix keeps logs with the same name apart in the shared TestUserData root.
        string path = Path.Combine(TestUserData.Root, $"{Guid.NewGuid():N}-{name}");
        File.WriteAllBytes(path, BlackboxLogWriter.Write(seconds));
        return path;
    }

    /// <summary>Runs the UI's queued work until `done` holds (at most 30 s).</summary>
    internal static async Task Until(Func<bool> done)
    {
        // Each pass runs the queued UI work and waits 20 ms, so 1500 passes allow about 30 s. The
        // final assert fails the test if the condition never held.
        for (int i = 0; i < 1500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    /// <summary>Clicks the visible button of `window` whose text is `content`.</summary>
    internal static void Press(Window window, string content) => window.GetVisualDescendants().OfType<Button>()
        .Single(b => b.IsEffectivelyVisible && b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static BlackboxPage Page(MainWindow mw) => mw.FindControl<BlackboxPage>("BlackboxPageView")!;

    [AvaloniaFact]
    public async Task OpenBinaryLog_ThenCsvLog_EachShowsItsOwnStatistics()
    {
        string bfl = WriteLog("LOG00001.BFL", 2), csv = Path.Combine(TestUserData.Root, $"{Guid.NewGuid():N}.csv");
        File.WriteAllText(csv, "loopIteration,time (us),rcCommand[3],vbatLatest,motor[0]\n0,1000000,1200,1650,1210\n1,1002000,1500,1640,1520\n2,1004000,1400,1630,1390\n");
        var mw = ShowMainWindow();
        var vm = mw.ViewModel;

        await mw.LoadBlackboxFileAsync(bfl);
        // A 2 s log has 500 frames, and its flight time is 499 gaps of 4 ms, or 1.996 s.
        Assert.Equal(("500", "00:01.996", "GARDETRO"), (vm.BlackboxDataCount, vm.BlackboxFlightTime, vm.BlackboxCraftName));
        // Hovering a frame of the chart shows its values, set on the UI thread that the bindings live on.
        Dispatcher.UIThread.RunJobs();
        bool offUiThread = false;
        vm.PropertyChanged += (_, _) => offUiThread |= !Dispatcher.UIThread.CheckAccess();
        // Frame 250 sits 250 × 4 ms = 1.000 s after the first frame, matching FlightSample.At(1.0)
        // and the expected cursor time.
        Page(mw).Chart.SetSelectedFrame(250);
        var sample = FlightSample.At(1.0);
        await Until(() => vm.CurrentCursorTime == "00:01.000");
        // Voltage and current are stored in hundredths and shown with one decimal place.
        Assert.Equal(($"{sample.VbatCentiVolts / 100f:F1}V", $"{sample.AmperageCentiAmps / 100f:F1}A"), (vm.BbVoltage, vm.BbCurrent));
        Assert.False(offUiThread);

        await mw.LoadBlackboxFileAsync(csv);
        // The CSV's three rows run from 1000000 µs to 1004000 µs, a span of 4 ms.
        Assert.Equal(("3", "00:00.004"), (vm.BlackboxDataCount, vm.BlackboxFlightTime));
        Page(mw).Chart.SetSelectedFrame(2);
        // The throttle comes from the rcCommand[3] column; row 2 holds 1400.
        Assert.Equal(1400, ((GardeTro.Comm.BlackBoxFrame)Page(mw).Chart.HoveredFrame!).Throttle);
    }

    [AvaloniaFact]
    public async Task Export_WritesTheLoadedLogAsCsv_AndAsRawCsv()
    {
        string bfl = WriteLog("LOG00001.BFL", 2), csv = bfl + ".csv", raw = bfl + ".raw.csv";
        var mw = ShowMainWindow();
        await mw.LoadBlackboxFileAsync(bfl);

        // What the two export buttons call once the save picker has given a path.
        Assert.True(await mw.BlackboxAnalyzer.ExportToCsvAsync(csv));
        Assert.True(await mw.BlackboxAnalyzer.ExportToRawCsvAsync(raw));

        string[] rows = File.ReadAllLines(csv), rawRows = File.ReadAllLines(raw);
        // The file holds one header plus 500 rows. The last row is loop 499 at 1 s + 499 × 4 ms =
        // 2996000 µs.
        Assert.Equal((501, "499,2996000,"), (rows.Length, rows[^1][..12]));
        // In the raw export the quoted header is the 501st line from the end, so any lines above
        // it go unchecked.
        Assert.Equal(("\"loopIteration\",\"time\",", "499,2996000,"), (rawRows[^501][..23], rawRows[^1][..12]));
    }

    [AvaloniaFact]
    public async Task RightClicks_AddAMarkerToTheChart_AndRemoveIt_AndTheNextLogHasNone()
    {
        var mw = ShowMainWindow();
        mw.NavigateTo("blackbox");
        await mw.LoadBlackboxFileAsync(WriteLog("LOG00001.BFL", 2));
        var chart = Page(mw).Chart;
        Dispatcher.UIThread.RunJobs();
        var at = chart.TranslatePoint(new Point(chart.Bounds.Width / 2, chart.Bounds.Height / 2), mw)!.Value;
        void RightClick()
        {
            mw.MouseDown(at, MouseButton.Right);
            mw.MouseUp(at, MouseButton.Right);
        }

        RightClick();
        Assert.Single(chart.EventMarkers);
        Assert.StartsWith("已在 ", mw.ViewModel.ToastMessage);
        // Clearing the toast lets the next check show that removing a marker posts no new toast.
        mw.ViewModel.ToastMessage = "";
        await Task.Delay(50);
        // The short delay and the hover put the cursor on the marker, so the following right click
        // removes it instead of adding one.
        mw.MouseMove(at);   // hovering the marker lets the next right click remove it
        RightClick();

        Assert.Empty(chart.EventMarkers);
        Assert.Equal("", mw.ViewModel.ToastMessage);
        // A marker is added again so that loading the next log can be seen clearing it.
        RightClick();
        Assert.Single(chart.EventMarkers);
        await mw.LoadBlackboxFileAsync(WriteLog("LOG00002.BFL", 2));
        Assert.Empty(chart.EventMarkers);
    }

    [AvaloniaFact]
    public void StickModeBox_SwitchesTheStickIndicator()
    {
        var page = Page(ShowMainWindow());
        var box = page.GetLogicalDescendants().OfType<ComboBox>().Single();

        // Index 0 maps to Mode1 and index 2 to Mode3.
        box.SelectedIndex = 0;
        Assert.Equal(GardeTro.UI.Controls.StickMode.Mode1, page.RcStick.StickMode);
        box.SelectedIndex = 2;
        Assert.Equal(GardeTro.UI.Controls.StickMode.Mode3, page.RcStick.StickMode);
    }

    [AvaloniaFact]
    public async Task OpeningAFileThatIsNoLog_ShowsTheError_AndLeavesTheChartEmpty()
    {
        string bfl = WriteLog("LOG00001.BFL", 1), text = Path.Combine(TestUserData.Root, $"{Guid.NewGuid():N}.txt");
        File.WriteAllText(text, "shopping list\nmilk\neggs\n");
        var mw = ShowMainWindow();
        // A valid log is loaded first, so the failed load must also clear the earlier data.
        await mw.LoadBlackboxFileAsync(bfl);

        await mw.LoadBlackboxFileAsync(text);

        Assert.Equal(("加载失败", "黑盒文件加载失败", false), (mw.ViewModel.BlackboxStatus, mw.ViewModel.ToastMessage, mw.ViewModel.HasBlackboxData));
        // With no frames loaded, selecting frame 0 leaves no hovered frame.
        Page(mw).Chart.SetSelectedFrame(0);
        Assert.Null(Page(mw).Chart.HoveredFrame);
    }
}
