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
        string bbl = TempFile(".bbl"), csv = TempFile(".csv");
        File.WriteAllBytes(bbl, BlackboxLogWriter.Write(seconds: 2, rateHz: 250));
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(bbl));
        Assert.Equal(500, analyzer.Statistics.TotalFrames);
        Assert.Equal(2.996, analyzer.Statistics.Duration);   // time starts at 1 s, 4 ms a frame
        var last = FlightSample.At(499 / 250.0);
        Assert.Equal((last.RcCommand[3], last.Motor[2], last.VbatCentiVolts / 100f), (analyzer.Frames[^1].Throttle, analyzer.Frames[^1].Motor3, analyzer.Frames[^1].Voltage));
        Assert.InRange(analyzer.Statistics.MaxG, 1.0, 1.3);

        Assert.True(await analyzer.ExportToCsvAsync(csv));
        string[] rows = File.ReadAllLines(csv);
        Assert.Equal(501, rows.Length);
        Assert.StartsWith("loopIteration,time,rcCommand[0],", rows[0]);
        Assert.StartsWith("499,2996000,", rows[^1]);
        File.Delete(bbl);
        File.Delete(csv);
    }

    [Theory]
    [InlineData(".txt", "H Product:Blackbox flight data recorder\nH Field I name:loopIteration,time,rcCommand[3],vbatLatest,motor[0],gyroADC[0]\n")]
    [InlineData(".csv", "loopIteration,time (us),rcCommand[3],vbatLatest,motor[0],gyroADC[0]\n")]
    public async Task DecodedLog_IsAnalysed(string ext, string header)
    {
        string path = TempFile(ext);
        File.WriteAllText(path, header + "0,1000000,1200,1650,1210,-30\n1,1002000,1500,1640,1520,45\n2,1004000,1400,1630,1390,12\n");
        var analyzer = new BlackBoxAnalyzer();

        Assert.True(await analyzer.LoadFileAsync(path));
        var stats = analyzer.Statistics;
        Assert.Equal((3, 1.004, 1500, 1520), (stats.TotalFrames, stats.Duration, stats.MaxThrottle, stats.MaxMotorOutput));
        File.Delete(path);
    }
}
