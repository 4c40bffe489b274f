using GardeTro.Comm;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.Comm;

public class BlackBoxTests
{
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), $"gardetro-bb-{Guid.NewGuid():N}{ext}");

    [Fact]
    public async Task BinaryLog_IsAnalysed_AndExportedAsCsv()
    {
        string bbl = TempFile(".BFL"), csv = TempFile(".csv");   // the flight controller names its logs LOG00001.BFL
        File.WriteAllBytes(bbl, BlackboxLogWriter.Write(seconds: 2, rateHz: 250));
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(bbl));
        Assert.Equal(500, analyzer.Statistics.TotalFrames);
        Assert.Equal(1.996, analyzer.Statistics.Duration);   // from the first frame (at 1 s), 4 ms a frame
        var last = FlightSample.At(499 / 250.0);
        Assert.Equal((last.RcCommand[3], last.Motor[2], last.VbatCentiVolts / 100f), (analyzer.Frames[^1].Throttle, analyzer.Frames[^1].Motor3, analyzer.Frames[^1].Voltage));
        Assert.InRange(analyzer.Statistics.MaxG, 1.0, 1.3);
        // GPS_coord[0] is latitude; the last fix is at 1.9 s, home the first at 0 s (north 1710e-7°, east 4750e-7°)
        int[] fix = FlightSample.At(1.9).GpsCoord;
        Assert.Equal((fix[0] / 1e7, fix[1] / 1e7), (analyzer.Frames[^1].GPSLat, analyzer.Frames[^1].GPSLon));
        Assert.Equal((19.0, 35.8), (Math.Round(analyzer.Frames[^1].GpsCartesianY, 1), Math.Round(analyzer.Frames[^1].GpsCartesianX, 1)));

        Assert.True(await analyzer.ExportToCsvAsync(csv));
        string[] rows = File.ReadAllLines(csv);
        Assert.Equal(501, rows.Length);
        Assert.StartsWith("loopIteration,time,rcCommand[0],", rows[0]);
        Assert.StartsWith("499,2996000,", rows[^1]);
        File.Delete(bbl);
        File.Delete(csv);
    }

    private const string TextLog = "H Product:Blackbox flight data recorder\nH Field I name:loopIteration,time,rcCommand[3],vbatLatest,motor[0],gyroADC[0],GPS_coord[0],GPS_coord[1]\n";
    private const string CsvLog = "loopIteration,time (us),rcCommand[3],vbatLatest,motor[0],gyroADC[0],GPS_coord[0],GPS_coord[1]\n";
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
        Assert.Equal((3, 0.004, 1500, 1520), (stats.TotalFrames, stats.Duration, stats.MaxThrottle, stats.MaxMotorOutput));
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
        Assert.True(await analyzer.ExportToRawCsvAsync(raw));
        string[] rows = File.ReadAllLines(csv), rawRows = File.ReadAllLines(raw);
        Assert.Equal(("loopIteration,time,rcCommand[3],vbatLatest,gyroADC[0],motor[0],GPS_coord[0],GPS_coord[1]", "2,1004000,1400,1630,12,1390,473977430,85455960"), (rows[0], rows[^1]));
        Assert.Equal((4, "2,1004000,1400,1630,12,1390,473977430,85455960,"), (rawRows.Length, rawRows[^1][..47]));
        File.Delete(path);
        File.Delete(csv);
        File.Delete(raw);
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
        Assert.Equal((250, 250), (analyzer.FrameCount, analyzer.Statistics.TotalFrames));
        analyzer.RecalculateStatistics();
        Assert.Equal(250, analyzer.Statistics.TotalFrames);
        Assert.True(await analyzer.LoadFileAsync(csv));
        Assert.Equal((3, 3), (analyzer.FrameCount, analyzer.Statistics.TotalFrames));
        File.Delete(csv);
        File.Delete(bbl);
    }
}
