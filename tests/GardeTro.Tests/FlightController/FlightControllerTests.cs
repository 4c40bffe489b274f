/*
 * Talks to the FlightControllerStandIn directly through MspCommunicator with no window:
 * auto-connect, MSP reads, a CLI dump parsed the way the program parses it, a CLI write with save,
 * the blackbox download with eject, and connecting with no board. StandIn starts the board and
 * waits for its port, and its Dispose drops the link before stopping the board. CliAsync
 * subscribes to CliTextReceived for one exchange only and collects lines under a lock, because the
 * event can be raised off the test's thread.
 */
using System.Text;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Dataflash;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.FlightController;

/// <summary>
/// Against the stand-in flight controller, which must run inside stubs/FlightController/with-fc.sh.
/// One class, so that no two stand-ins share /dev/ttyACM0; in the collection of the program's
/// tests, which start the stand-in too.
/// </summary>
[Collection(TestUserData.Collection)]
public class FlightControllerTests
{
    /// <summary>Starts the stand-in, waits until the port is listed, and stops it when disposed.</summary>
    internal sealed class StandIn : IDisposable
    {
        public readonly FlightControllerStandIn Fc = new();
        public readonly MspCommunicator Msp = new();

        public StandIn()
        {
            // The port is waited for before the constructor returns, so a test can connect at
            // once; WaitForPort gives up without failing after about five seconds.
            Fc.Start();
            WaitForPort(Msp);
        }

        public async Task ConnectAsync() => Assert.True((await Msp.ConnectAutoAsync()).Success);

        public void Dispose()
        {
            // Force-disconnects the communicator before stopping the board, so the link is dropped
            // first.
            Msp.ForceDisconnect();
            Fc.Dispose();
        }
    }

    private static void WaitForPort(MspCommunicator msp)
    {
        // Up to 50 polls of 100 ms; it does not fail by itself if the port never shows up.
        for (int i = 0; i < 50 && !msp.GetAvailablePorts().Contains("/dev/ttyACM0"); i++) Thread.Sleep(100);
    }

    /// <summary>Sends CLI text and returns the lines received until 500 ms after `until` matches one.</summary>
    private static async Task<List<string>> CliAsync(MspCommunicator msp, Action send, Func<string, bool> until)
    {
        var lines = new List<string>();
        var done = new TaskCompletionSource();
        void OnLine(object? s, string line)
        {
            // Stored lines are trimmed, while until is given the untrimmed line.
            lock (lines) lines.Add(line.Trim());
            if (until(line)) done.TrySetResult();
        }
        msp.CliTextReceived += OnLine;
        send();
        // Throws a TimeoutException if no line matches within 10 s; the extra 500 ms gathers the
        // lines that follow the match.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(500);
        msp.CliTextReceived -= OnLine;
        // Returns a copy taken under the lock.
        lock (lines) return [.. lines];
    }

    [Fact]
    public async Task ConnectAuto_FindsThePort_AndCompletesTheHandshake()
    {
        using var fc = new StandIn();

        var result = await fc.Msp.ConnectAutoAsync();

        Assert.True(result.Success, result.ErrorMessage);
        // Auto-connect must land on this port at 115200 baud and must have received the API
        // version.
        Assert.Equal(("/dev/ttyACM0", 115200), (result.Port, result.BaudRate));
        Assert.True(fc.Msp.GotApiVersion);
    }

    [Fact]
    public async Task BoardInfoAndUid_AreReadThroughMsp()
    {
        using var fc = new StandIn();
        await fc.ConnectAsync();

        byte[] board = await fc.Msp.RequestMspDataAsync(MspCommunicator.MSP_BOARD_INFO);
        byte[] uid = await fc.Msp.RequestMspDataAsync(MspCommunicator.MSP_UID);

        Assert.Equal("S405", Encoding.ASCII.GetString(board, 0, 4));
        // Byte 8 of the board info holds the length of the MCU name that starts at byte 9; the
        // first four bytes are the board identifier.
        Assert.Equal("STM32F405", Encoding.ASCII.GetString(board, 9, board[8]));
        // The UID is 12 bytes, the three 32-bit words shown as the hardware id.
        Assert.Equal(12, uid.Length);
    }

    [Fact]
    public async Task Dump_CapturedAsTheProgramDoes_IsParsed()
    {
        using var fc = new StandIn();
        await fc.ConnectAsync();

        // As 004 MainWindow.Hangar.cs BackupCliDumpCoreAsync: 0x23, 1 s, dump, wait for the end
        // marker and the next 500 ms poll, "exit noreboot", then the OSD layout over MSP.
        fc.Msp.EnterCliMode();
        await Task.Delay(1000);
        // The one-second wait lets the board answer the CLI entry before the buffer is reset and
        // the dump is requested.
        fc.Msp.ResetCliBuffer();
        // Collection ends at the end marker or, failing that, at a line containing # aux.
        var dump = await CliAsync(fc.Msp, () => fc.Msp.WriteRaw("dump\n"u8.ToArray()), l => l.Contains("####CONFIG_END####") || l.Contains("# aux"));
        fc.Msp.WriteRaw("exit noreboot\n"u8.ToArray());
        // exit noreboot, written first, makes the board leave the CLI; ForceExitCliMode then puts
        // the communicator back into MSP mode, and 300 ms pass before the OSD request.
        fc.Msp.ForceExitCliMode();
        await Task.Delay(300);
        var osd = OsdElement.ParseFromMspPayload(await fc.Msp.RequestMspDataAsync(MspCommunicator.MSP_OSD, 2000));
        // Each element becomes a dump-style line, for example item 15 at (5, 3) gives # OSDL 015
        // 005 003 followed by its display name.
        dump.AddRange(osd.Select(e => $"# OSDL {e.ItemId:D3} {e.X:D3} {e.Y:D3} {e.DisplayName}"));

        var cli = new CliConfigParser().ParseContent(string.Join("\n", dump));

        Assert.Equal(("4.5.4", "SPEEDYBEEF405V4"), (cli.FirmwareVersion, cli.BoardName));
        // Index 3 is the fourth PID profile, where the board's p_roll is 51.
        Assert.Equal("51", cli.ProfiledSettings[3]!["p_roll"]);
        Assert.Equal("10", cli.RatedSettings[3]!["roll_rc_rate"]);
        // Every element of a default FcSettings OSD layout must come through.
        Assert.Equal(new FcSettings().OsdLayout().Count(), cli.OsdElements.Count);
    }

    [Fact]
    public async Task WriteCliConfig_SetAndSave_ThenGetShowsTheNewValue()
    {
        using var fc = new StandIn();
        await fc.ConnectAsync();

        // The save reboots the board, so the port is waited for and a new connection made before
        // reading back with get.
        var (sent, failed) = await fc.Msp.WriteCliConfigAsync(["set small_angle = 40"], save: true);
        // The board reboots on save; its port comes back.
        WaitForPort(fc.Msp);
        await fc.ConnectAsync();
        var lines = await CliAsync(fc.Msp, () => fc.Msp.SendCliCommand("get small_angle"), l => l.StartsWith("small_angle ="));

        Assert.Equal((1, 0), (sent, failed));
        Assert.Contains("small_angle = 40", lines);
    }

    [Fact]
    public async Task BlackboxDownload_ListsTheLog_AndEjectBringsTheLinkBack()
    {
        using var fc = new StandIn();
        await fc.ConnectAsync();
        var dataflash = new DataflashManager(fc.Msp);

        var files = await dataflash.DownloadBlackboxFilesAsync(CancellationToken.None);

        // The download leaves the MSP link disconnected, and the log's SourcePath lies under the
        // board's DrivePath.
        Assert.False(fc.Msp.IsConnected);
        var log = Assert.Single(files);
        Assert.Equal(("LOG00001.BFL", fc.Fc.DrivePath + "/LOGS/LOG00001.BFL"), (log.FileName, log.SourcePath));
        var parser = new BlackBoxBinaryParser();
        Assert.True(parser.ParseBinaryFile(log.SourcePath));
        Assert.Equal(10000, parser.FrameCount);

        // Ejecting by the log's root path must succeed and bring the serial port back, which the
        // fresh connect below confirms.
        Assert.True(dataflash.EjectUsbDrive(Path.GetPathRoot(log.SourcePath)!));
        WaitForPort(fc.Msp);
        await fc.ConnectAsync();
    }

    [Fact]
    public async Task ConnectAuto_WithNoFlightController_FindsNoPort()
    {
        // No StandIn is running here, so no port is listed and auto-connect fails with the no-port
        // message.
        var result = await new MspCommunicator().ConnectAutoAsync();

        Assert.False(result.Success);
        Assert.Equal("未找到可用串口", result.ErrorMessage);
    }
}
