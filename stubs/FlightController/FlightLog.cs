// Stand-in for a flight controller: its simulated flight, and the blackbox log it records of it
// in Betaflight's binary format (header, I and P frames). Not product code.
using System.Text;

namespace GardeTro.Stubs.FlightController;

/// <summary>One moment of the simulated flight, in the units Betaflight logs and reports.</summary>
public readonly record struct FlightSample(
    int[] RcCommand,   // roll, pitch, yaw (-500..500), throttle (1000..2000)
    int[] Gyro,        // raw gyro, 16.4 per deg/s
    int[] Acc,         // accSmooth, 2048 per g
    int[] Motor,       // 1000..2000
    int[] Attitude,    // roll, pitch in tenths of a degree, yaw in degrees
    int VbatCentiVolts,
    int AmperageCentiAmps)
{
    /// <summary>The flight t seconds after take-off: a hover that weaves and climbs, with the battery sagging.</summary>
    public static FlightSample At(double t)
    {
        int thr = 1400 + (int)(250 * Math.Sin(t * 0.8));
        int[] rc = [(int)(180 * Math.Sin(t * 1.7)), (int)(120 * Math.Sin(t * 1.1 + 1)), (int)(60 * Math.Sin(t * 0.5)), thr];
        int[] motor = [thr + rc[0] / 4 + rc[1] / 4, thr - rc[0] / 4 + rc[1] / 4, thr + rc[0] / 4 - rc[1] / 4, thr - rc[0] / 4 - rc[1] / 4];
        return new FlightSample(
            rc,
            [(int)(rc[0] * 16.4), (int)(rc[1] * 16.4), (int)(rc[2] * 16.4)],
            [(int)(300 * Math.Sin(t * 1.7)), (int)(200 * Math.Sin(t * 1.1 + 1)), 2048 + (thr - 1400)],
            motor,
            [(int)(250 * Math.Sin(t * 1.7 - 0.5)), (int)(150 * Math.Sin(t * 1.1 + 0.5)), (int)(t * 20) % 360],
            Math.Max(1400, 1680 - (int)(t * 2) - (thr - 1000) / 10),
            (thr - 1000) * 5);
    }
}

/// <summary>Writes a flight as a Betaflight blackbox log (data version 2).</summary>
public static class BlackboxLogWriter
{
    private static readonly string[] Fields =
    [
        "loopIteration", "time", "rcCommand[0]", "rcCommand[1]", "rcCommand[2]", "rcCommand[3]",
        "vbatLatest", "amperageLatest", "gyroADC[0]", "gyroADC[1]", "gyroADC[2]",
        "accSmooth[0]", "accSmooth[1]", "accSmooth[2]", "motor[0]", "motor[1]", "motor[2]", "motor[3]",
    ];
    private static readonly int[] Signed = [0, 0, 1, 1, 1, 0, 0, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0];
    private const int IInterval = 32;

    /// <summary>The log of `seconds` of flight at `rateHz` frames per second.</summary>
    public static byte[] Write(double seconds, int rateHz = 250)
    {
        var log = new MemoryStream();
        void Header(string line) => log.Write(Encoding.ASCII.GetBytes("H " + line + "\n"));
        Header("Product:Blackbox flight data recorder by Nicholas Sherlock");
        Header("Data version:2");
        Header($"I interval:{IInterval}");
        Header("P interval:1/1");
        Header("Firmware type:Cleanflight");
        Header($"Firmware revision:Betaflight {FcSettings.Version} ({FcSettings.GitRev}) {FcSettings.Target}");
        Header($"Firmware date:{FcSettings.BuildDate} {FcSettings.BuildTime}");
        Header("Board information:SPBE SPEEDYBEEF405V4");
        Header("Craft name:GARDETRO");
        Header("minthrottle:1070");
        Header("maxthrottle:2000");
        Header($"looptime:{1_000_000 / rateHz}");
        Header("Field I name:" + string.Join(",", Fields));
        Header("Field I signed:" + string.Join(",", Signed));
        Header("Field I predictor:" + string.Join(",", Fields.Select(_ => 0)));
        Header("Field I encoding:" + string.Join(",", Signed.Select(s => s == 1 ? 0 : 1)));
        // loopIteration counts up by one (INC), time follows a straight line, the rest repeat the
        // previous frame; each P frame carries only the differences, signed variable-byte.
        Header("Field P predictor:" + string.Join(",", Fields.Select((_, i) => i == 0 ? 6 : i == 1 ? 2 : 1)));
        Header("Field P encoding:" + string.Join(",", Fields.Select((_, i) => i == 0 ? 9 : 0)));

        long[]? prev = null, prev2 = null;
        int frames = (int)(seconds * rateHz);
        for (int n = 0; n < frames; n++)
        {
            var s = FlightSample.At((double)n / rateHz);
            long[] v =
            [
                n, 1_000_000L + n * 1_000_000L / rateHz, s.RcCommand[0], s.RcCommand[1], s.RcCommand[2], s.RcCommand[3],
                s.VbatCentiVolts, s.AmperageCentiAmps, s.Gyro[0], s.Gyro[1], s.Gyro[2], s.Acc[0], s.Acc[1], s.Acc[2],
                s.Motor[0], s.Motor[1], s.Motor[2], s.Motor[3],
            ];
            if (n % IInterval == 0)
            {
                log.WriteByte((byte)'I');
                for (int i = 0; i < v.Length; i++)
                    WriteVb(log, Signed[i] == 1 ? ZigZag(v[i]) : (ulong)v[i]);
                prev2 = prev = v;
            }
            else
            {
                log.WriteByte((byte)'P');
                WriteVb(log, ZigZag(v[1] - (2 * prev![1] - prev2![1])));
                for (int i = 2; i < v.Length; i++)
                    WriteVb(log, ZigZag(v[i] - prev[i]));
                prev2 = prev;
                prev = v;
            }
        }
        log.WriteByte((byte)'E');
        log.WriteByte(255);
        log.Write("End of log\0"u8);
        return log.ToArray();
    }

    private static ulong ZigZag(long v) => (ulong)((v << 1) ^ (v >> 63));

    private static void WriteVb(Stream s, ulong v)
    {
        for (; v >= 0x80; v >>= 7) s.WriteByte((byte)(v | 0x80));
        s.WriteByte((byte)v);
    }
}
