/*
 * Drives the blackbox analyzer and binary parser over logs written to unique temp files: a
 * generated binary log, a hand-packed binary log, and the same three frames as decoded text and as
 * CSV. Each test writes its input, loads or parses it, checks frames, statistics and exports
 * against values traced from that input, then deletes its files. Expected values for the generated
 * log are read back from the FlightSample function that produced it rather than hard-coded. Later
 * tests use the analyzer's playback events and repeated loads to check that a finished run can
 * restart and that each load replaces the frames and statistics of the one before.
 */
using GardeTro.Comm;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.Comm;

public class BlackBoxTests
{
    /// <summary>
    /// A fresh GUID in every name keeps tests that run in parallel from sharing or deleting each
    /// other's files.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), $"gardetro-bb-{Guid.NewGuid():N}{ext}");

    [Fact]
    public async Task BinaryLog_IsAnalysed_AndExportedAsCsv()
    {
        string bbl = TempFile(".BFL"), csv = TempFile(".csv");   // the flight controller names its logs LOG00001.BFL
        // Two seconds at 250 Hz gives the 500 frames checked below.
        File.WriteAllBytes(bbl, BlackboxLogWriter.Write(seconds: 2, rateHz: 250));
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(bbl));
        Assert.Equal(500, analyzer.Statistics.TotalFrames);
        // 499 intervals of 4 ms make 1.996 s.
        Assert.Equal(1.996, analyzer.Statistics.Duration);   // from the first frame (at 1 s), 4 ms a frame
        // Frame 499 was written from the sample at 499 / 250 = 1.996 s, so its values are the
        // expected last frame.
        var last = FlightSample.At(499 / 250.0);
        // Throttle is rcCommand[3], Motor3 is motor[2] because the property names count from 1,
        // and Voltage is centivolts divided by 100.
        Assert.Equal((last.RcCommand[3], last.Motor[2], last.VbatCentiVolts / 100f), (analyzer.Frames[^1].Throttle, analyzer.Frames[^1].Motor3, analyzer.Frames[^1].Voltage));
        Assert.InRange(analyzer.Statistics.MaxG, 1.0, 1.3);
        // GPS_coord[0] is latitude; the last fix is at 1.9 s, home the first at 0 s (north 1710e-7°, east 4750e-7°)
        int[] fix = FlightSample.At(1.9).GpsCoord;
        Assert.Equal((fix[0] / 1e7, fix[1] / 1e7), (analyzer.Frames[^1].GPSLat, analyzer.Frames[^1].GPSLon));
        // Y is the northward and X the eastward offset of the last fix from home, rounded to one
        // decimal.
        Assert.Equal((19.0, 35.8), (Math.Round(analyzer.Frames[^1].GpsCartesianY, 1), Math.Round(analyzer.Frames[^1].GpsCartesianX, 1)));

        Assert.True(await analyzer.ExportToCsvAsync(csv));
        string[] rows = File.ReadAllLines(csv);
        // One header row plus the 500 frames.
        Assert.Equal(501, rows.Length);
        Assert.StartsWith("loopIteration,time,rcCommand[0],", rows[0]);
        // The last row's time is 1 000 000 µs for the first frame plus 1.996 s, giving 2 996 000.
        Assert.StartsWith("499,2996000,", rows[^1]);
        File.Delete(bbl);
        File.Delete(csv);
    }

    // Betaflight packs P-frame differences: gyro in TAG2_3SVARIABLE groups, motors in TAG8_8SVB
    // groups whose header flags the first value in its lowest bit.
    [Fact]
    public void BinaryLog_PackedDifferences_AreDecoded()
    {
        var log = new List<byte>(System.Text.Encoding.ASCII.GetBytes(
            "H Product:Blackbox flight data recorder by Nicholas Sherlock\nH Data version:2\nH I interval:32\nH P interval:1/1\n" +
            "H Field I name:loopIteration,time,gyroADC[0],gyroADC[1],gyroADC[2],motor[0],motor[1],motor[2],motor[3]\n" +
            "H Field I signed:0,0,1,1,1,0,0,0,0\nH Field I predictor:0,0,0,0,0,0,0,0,0\nH Field I encoding:1,1,0,0,0,1,1,1,1\n" +
            "H Field P predictor:6,2,1,1,1,1,1,1,1\nH Field P encoding:9,0,10,10,10,6,6,6,6\n"));
        // Unsigned variable-byte: seven bits per byte, lowest group first, high bit set while more
        // follow; for example 1000 becomes 0xE8, 0x07.
        void Vb(long v) { for (; v >= 0x80; v >>= 7) log.Add((byte)(v | 0x80)); log.Add((byte)v); }
        // Zigzag mapping turns a signed value into an unsigned one (0→0, -1→1, 1→2, 20→40) before
        // the variable-byte write.
        void Signed(long v) => Vb((v << 1) ^ (v >> 63));
        log.Add((byte)'I'); Vb(0); Vb(1_000_000); Signed(0); Signed(0); Signed(0); Vb(1000); Vb(1000); Vb(1000); Vb(1000);
        // gyro +5, -7, +3 as 5-5-4 bits; motor[0] +20 and motor[2] +5
        log.Add((byte)'P'); Signed(4000); log.AddRange([0x4B, 0x93, 0x05]); Signed(20); Signed(5);
        // gyro +100, -51, +40 as 8-7-7 bits; motor[3] -10
        log.Add((byte)'P'); Signed(0); log.AddRange([0x99, 0x26, 0xA8, 0x08]); Signed(-10);
        // An event frame of type 255 with the end-of-log text, which closes the log.
        log.AddRange([(byte)'E', 255, .. "End of log\0"u8]);
        string bbl = TempFile(".BFL");
        File.WriteAllBytes(bbl, log.ToArray());
        var parser = new BlackBoxBinaryParser();

        Assert.True(parser.ParseBinaryFile(bbl));
        var last = parser.Frames[^1];
        // The gyro deltas add on to the previous frame: 0+5+100 = 105, 0-7-51 = -58, and 0+3+40 =
        // 43.
        Assert.Equal((3, 105L, -58L, 43L), (parser.FrameCount, last.RawValues["gyroADC[0]"], last.RawValues["gyroADC[1]"], last.RawValues["gyroADC[2]"]));
        // Motor deltas do the same from 1000: motor[0] gets +20, motor[2] +5 and motor[3] -10,
        // while motor[1] stays at 1000.
        Assert.Equal((1020, 1000, 1005, 990), (last.Motor1, last.Motor2, last.Motor3, last.Motor4));
        File.Delete(bbl);
    }

    private const string TextLog = "H Product:Blackbox flight data recorder\nH Field I name:loopIteration,time,rcCommand[3],vbatLatest,motor[0],gyroADC[0],GPS_coord[0],GPS_coord[1]\n";
    private const string CsvLog = "loopIteration,time (us),rcCommand[3],vbatLatest,motor[0],gyroADC[0],GPS_coord[0],GPS_coord[1]\n";
    /// <summary>
    /// Three frames 2 ms apart; only the last frame moves its GPS fix.
    /// </summary>
    private const string Rows = "0,1000000,1200,1650,1210,-30,473977420,85455940\n1,1002000,1500,1640,1520,45,473977420,85455940\n2,1004000,1400,1630,1390,12,473977430,85455960\n";

    [Theory]
    [InlineData(".txt", TextLog, 47.397743)]
    [InlineData(".csv", CsvLog, 0.0)]   // the CSV reader takes no GPS columns
    public async Task DecodedLog_IsAnalysed(string ext, string header, double lastLatitude)
    {
        string path = TempFile(ext);
        File.WriteAllText(path, header + Rows);
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(path));
        var stats = analyzer.Statistics;
        // Duration is (1 004 000 - 1 000 000) µs = 0.004 s, and the maxima are 1500 from
        // rcCommand[3] and 1520 from motor[0].
        Assert.Equal((3, 0.004, 1500, 1520), (stats.TotalFrames, stats.Duration, stats.MaxThrottle, stats.MaxMotorOutput));
        // 473977430 / 1e7 = 47.397743 from the text log.
        Assert.Equal(lastLatitude, analyzer.Frames[^1].GPSLat);
        File.Delete(path);
    }

    [Theory]
    [InlineData(".txt", TextLog)]
    [InlineData(".csv", CsvLog)]
    public async Task DecodedLog_IsExportedWithItsValues(string ext, string header)
    {
        string path = TempFile(ext), csv = TempFile(".csv"), raw = TempFile(".csv");
        File.WriteAllText(path, header + Rows);
        var analyzer = new BlackBoxAnalyzer();
        Assert.True(await analyzer.LoadFileAsync(path));

        Assert.True(await analyzer.ExportToCsvAsync(csv));
        // A comma as the system's decimal separator does not split the computed columns.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The German culture uses a comma as its decimal separator, which would add extra fields
        // to any number written culture-dependently.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.True(await analyzer.ExportToRawCsvAsync(raw)); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        string[] rows = File.ReadAllLines(csv), rawRows = File.ReadAllLines(raw);
        // A matching field count between header and last row shows that no value was split by the
        // comma.
        Assert.Equal(rawRows[0].Split(',').Length, rawRows[^1].Split(',').Length);
        // The export writes gyroADC[0] before motor[0], so the columns are reordered relative to
        // the input.
        Assert.Equal(("loopIteration,time,rcCommand[3],vbatLatest,gyroADC[0],motor[0],GPS_coord[0],GPS_coord[1]", "2,1004000,1400,1630,12,1390,473977430,85455960"), (rows[0], rows[^1]));
        // The raw export holds a header and three rows. Its first 47 characters are the source
        // values; computed columns follow the trailing comma.
        Assert.Equal((4, "2,1004000,1400,1630,12,1390,473977430,85455960,"), (rawRows.Length, rawRows[^1][..47]));
        File.Delete(path);
        File.Delete(csv);
        File.Delete(raw);
    }

    [Fact]
    public async Task Playback_RunsAgainAfterTheEnd_WithTimesFromTheFirstFrame()
    {
        string csv = TempFile(".csv");
        File.WriteAllText(csv, CsvLog + Rows);
        var analyzer = new BlackBoxAnalyzer();
        Assert.True(await analyzer.LoadFileAsync(csv));
        int played = 0;
        var progress = new List<PlaybackProgress>();
        analyzer.FrameUpdated += (_, _) => played++;
        // The list is locked because progress events can be raised from outside the test's thread.
        analyzer.PlaybackProgressChanged += (_, p) => { lock (progress) progress.Add(p); };

        foreach (int total in new[] { 3, 6 })
        {
            // Play is called again after the first run stops, so the second pass must run the
            // three frames again and bring the count to 6.
            analyzer.Play();
            // This waits at most 100 × 50 ms = 5 s for playback to finish.
            for (int i = 0; i < 100 && (played < total || analyzer.PlaybackState != PlaybackState.Stopped); i++) await Task.Delay(50);
            Assert.Equal((total, PlaybackState.Stopped), (played, analyzer.PlaybackState));
        }
        // The first frame (at 1 s) is at 0 of the log's 0.004 s.
        Assert.Equal(0.0, progress[0].CurrentTime);
        // Every reported time lies between 0 and the log's total time.
        Assert.All(progress, p => Assert.InRange(p.CurrentTime, 0, p.TotalTime));
        File.Delete(csv);
    }

    [Fact]
    public async Task NextLog_ReplacesThePrevious()
    {
        string csv = TempFile(".csv"), bbl = TempFile(".bbl");
        File.WriteAllText(csv, CsvLog + Rows);
        File.WriteAllBytes(bbl, BlackboxLogWriter.Write(seconds: 1, rateHz: 250));
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(csv));
        Assert.True(await analyzer.LoadFileAsync(bbl));
        // One second at 250 Hz is 250 frames, so none of the CSV's three remain after the second
        // load.
        Assert.Equal((250, 250), (analyzer.FrameCount, analyzer.Statistics.TotalFrames));
        analyzer.RecalculateStatistics();
        Assert.Equal(250, analyzer.Statistics.TotalFrames);
        Assert.True(await analyzer.LoadFileAsync(csv));
        Assert.Equal((3, 3), (analyzer.FrameCount, analyzer.Statistics.TotalFrames));
        // Generated mock data replaces the loaded log in the same way a file load does.
        analyzer.GenerateMockData(1, 10);
        Assert.Equal((10, 10), (analyzer.FrameCount, analyzer.Statistics.TotalFrames));
        File.Delete(csv);
        File.Delete(bbl);
    }
}
