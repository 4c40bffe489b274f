// Stand-in for a flight controller: answers as a Betaflight 4.5 board on a pseudo-terminal
// (MSP v1 and the CLI), appears as /dev/ttyACM<n> inside the private namespace that with-fc.sh
// makes, and reboots into a USB drive holding its blackbox logs. Not product code.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GardeTro.Stubs.FlightController;

public sealed class FlightControllerStandIn : IDisposable
{
    /// <summary>with-fc.sh creates this file in the namespace's own /dev; without it nothing is linked.</summary>
    public const string NamespaceMarker = "/dev/.gardetro-fc";

    [DllImport("libc", SetLastError = true)]
    private static extern int mount(string source, string target, string fstype, ulong flags, string data);

    private enum Reboot { None, Firmware, MassStorage }

    private readonly string _link, _sysEntry, _drive;
    private readonly List<byte[]> _logs = [BlackboxLogWriter.Write(40)];   // the program imports no log shorter than 30 s
    private readonly Thread _thread;
    private FcSettings _saved = new(), _live = new();
    private Pty? _pty;
    private DateTime _bootTime, _eraseDoneAt;
    private volatile bool _stop;
    private bool _cli;
    private readonly List<byte> _in = [];

    public string Link => _link;
    /// <summary>Where the board's USB drive is mounted while it is in mass-storage mode.</summary>
    public string DrivePath => _drive;

    public FlightControllerStandIn(string link = "/dev/ttyACM0", string drive = "/media/BTFL_FC")
    {
        if (!File.Exists(NamespaceMarker))
            throw new InvalidOperationException("The flight-controller stand-in runs only inside stubs/FlightController/with-fc.sh.");
        _link = link;
        _sysEntry = "/sys/class/tty/" + Path.GetFileName(link);
        _drive = drive;
        _thread = new Thread(Run) { IsBackground = true, Name = "FC stand-in" };
    }

    public void Start() => _thread.Start();

    public void Dispose()
    {
        _stop = true;
        _thread.Join();
    }

    private void Run()
    {
        try
        {
            Boot();
        }
        catch (Exception ex)
        {
            // A board that fails stays unplugged; the program then finds no port.
            Console.Error.WriteLine($"Flight-controller stand-in stopped: {ex.Message}");
        }
    }

    private void Boot()
    {
        while (!_stop)
        {
            _live = _saved.Clone();
            _bootTime = DateTime.UtcNow;
            _cli = false;
            _in.Clear();
            _pty = new Pty();
            Directory.CreateDirectory(_sysEntry + "/device/tty");
            File.Delete(_link);
            File.CreateSymbolicLink(_link, _pty.SlavePath);
            Reboot reboot = Reboot.None;
            while (!_stop && reboot == Reboot.None)
            {
                _in.AddRange(_pty.Read(50));
                reboot = Handle();
            }
            // The last reply goes out before the board restarts; then the port leaves the system.
            Thread.Sleep(200);
            File.Delete(_link);
            Directory.Delete(_sysEntry, true);
            Unplugged(_pty);
            // A rebooting board's USB port is gone while it re-enumerates: about 3 s, longer than
            // the program's 2 s port scan, so the scan sees every reboot. An unplug waits for nothing.
            if (reboot == Reboot.MassStorage)
                ServeDrive();
            else if (reboot == Reboot.Firmware)
                Thread.Sleep(3000);
        }
    }

    /// <summary>
    /// The port the program still holds takes its writes into the void, as a vanished USB port
    /// does, until the program closes it. Closed under the program, a pseudo-terminal would leave
    /// its writes queued for ever, and SerialPort.Close would wait on them.
    /// </summary>
    private static void Unplugged(Pty pty) => new Thread(() =>
    {
        do pty.Read(50); while (!pty.HungUp);
        pty.Dispose();
    }) { IsBackground = true, Name = "FC stand-in, unplugged port" }.Start();

    /// <summary>Mounts the drive with the logs and waits until the host ejects it.</summary>
    private void ServeDrive()
    {
        Directory.CreateDirectory(_drive);
        if (mount("btfl_msc", _drive, "tmpfs", 0, "size=4m") != 0)
            throw new IOException($"mount {_drive} failed, errno {Marshal.GetLastPInvokeError()}");
        // The folder is filled aside and renamed into place, so the drive shows its logs whole.
        string logs = Directory.CreateDirectory(Path.Combine(_drive, ".LOGS")).FullName;
        for (int i = 0; i < _logs.Count; i++)
            File.WriteAllBytes(Path.Combine(logs, $"LOG{i + 1:D5}.BFL"), _logs[i]);
        Directory.Move(logs, Path.Combine(_drive, "LOGS"));
        while (File.ReadAllText("/proc/self/mountinfo").Contains($" {_drive} "))
        {
            if (_stop) { Process.Start("umount", _drive).WaitForExit(); return; }
            Thread.Sleep(100);
        }
    }

    /// <summary>Handles every complete MSP frame or CLI line in the input.</summary>
    private Reboot Handle()
    {
        while (_in.Count > 0)
        {
            if (_cli)
            {
                int end = _in.FindIndex(b => b == '\r' || b == '\n');
                if (end < 0) return Reboot.None;
                string line = Encoding.ASCII.GetString(_in.GetRange(0, end).ToArray()).Trim();
                _in.RemoveRange(0, end + 1);
                Reboot r = Cli(line);
                if (r != Reboot.None) return r;
            }
            else if (_in[0] == '#')
            {
                _in.RemoveAt(0);
                _cli = true;
                Send("\r\nEntering CLI Mode, type 'exit' to return, or 'help'\r\n\r\n# ");
            }
            else if (_in[0] == '$' && _in.Count >= 3 && _in[1] == 'M' && _in[2] == '<')
            {
                if (_in.Count < 6 || _in.Count < 6 + _in[3]) return Reboot.None;
                int code = _in[4];
                byte[] payload = _in.GetRange(5, _in[3]).ToArray();
                _in.RemoveRange(0, 6 + payload.Length);
                byte[]? reply = Msp(code, payload);
                Reply(code, reply);
                if (code == 68 && reply != null)
                    return payload.Length > 0 && payload[0] is 2 or 3 ? Reboot.MassStorage : Reboot.Firmware;
            }
            else if (_in[0] == '$' && _in.Count >= 3 && _in[1] == 'X' && _in[2] == '<')
            {
                // MSPv2 (only the receiver bind is sent): flag, code u16, size u16, payload, crc.
                if (_in.Count < 9 || _in.Count < 9 + _in[6] + (_in[7] << 8)) return Reboot.None;
                _in.RemoveRange(0, 9 + _in[6] + (_in[7] << 8));
            }
            else if (_in[0] == '$' && _in.Count < 3)
                return Reboot.None;
            else
                _in.RemoveAt(0);
        }
        return Reboot.None;
    }

    private void Send(string text) => _pty!.Write(Encoding.ASCII.GetBytes(text));

    /// <summary>`$M>` with the payload, or `$M!` when the code is unknown.</summary>
    private void Reply(int code, byte[]? payload)
    {
        var frame = new List<byte> { (byte)'$', (byte)'M', (byte)(payload == null ? '!' : '>'), (byte)(payload?.Length ?? 0), (byte)code };
        frame.AddRange(payload ?? []);
        frame.Add(frame.Skip(3).Aggregate((byte)0, (c, b) => (byte)(c ^ b)));
        _pty!.Write([.. frame]);
    }

    private byte[]? Msp(int code, byte[] payload)
    {
        var s = FlightSample.At((DateTime.UtcNow - _bootTime).TotalSeconds);
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        void Str(string v) { w.Write((byte)v.Length); w.Write(Encoding.ASCII.GetBytes(v)); }
        switch (code)
        {
            case 1: w.Write([(byte)0, (byte)1, (byte)46]); break;                       // API_VERSION 1.46
            case 2: w.Write("BTFL"u8); break;                                           // FC_VARIANT
            case 3: w.Write(FcSettings.Version.Split('.').Select(byte.Parse).ToArray()); break; // FC_VERSION
            case 4:                                                                     // BOARD_INFO
                w.Write(Encoding.ASCII.GetBytes(FcSettings.TargetId));
                w.Write((ushort)0);            // hardware revision
                w.Write((byte)2);              // board with an OSD chip
                w.Write((byte)0);              // target capabilities
                Str(FcSettings.Target); Str(_live.BoardName); Str(_live.ManufacturerId);
                w.Write(new byte[32]);         // signature
                w.Write((byte)1);              // MCU type
                w.Write((byte)2);              // configuration state: configured
                break;
            case 5: w.Write(Encoding.ASCII.GetBytes(FcSettings.BuildDate + FcSettings.BuildTime + FcSettings.GitRev)); break;
            case 10: w.Write(Encoding.ASCII.GetBytes(_live.Get("craft_name"))); break;  // NAME
            case 44:                                                                    // RX_CONFIG
                w.Write((byte)Array.IndexOf(FcSettings.SerialRxProviders, _live.Get("serialrx_provider")));
                w.Write((ushort)1900); w.Write((ushort)1500); w.Write((ushort)1050); w.Write((byte)0);
                w.Write((ushort)885); w.Write((ushort)2115); w.Write((byte)0); w.Write((byte)0); w.Write((ushort)1250);
                w.Write((byte)0);              // rx_spi_protocol: none while a serial receiver is used
                w.Write(0u); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                break;
            case 68: w.Write(payload.Length > 0 ? payload[0] : (byte)0); w.Write((byte)1); break; // REBOOT (MSC: drive ready)
            case 70:                                                                    // DATAFLASH_SUMMARY
                w.Write((byte)(DateTime.UtcNow >= _eraseDoneAt ? 3 : 2));               // supported, ready when not erasing
                w.Write(512u); w.Write(16u * 1024 * 1024); w.Write((uint)_logs.Sum(l => l.Length));
                break;
            case 72: _logs.Clear(); _eraseDoneAt = DateTime.UtcNow.AddSeconds(1.5); break; // DATAFLASH_ERASE
            case 101 or 150:                                                            // STATUS, STATUS_EX
                w.Write((ushort)125); w.Write((ushort)0); w.Write((ushort)0x23); w.Write(0u);
                w.Write((byte)_live.Profile); w.Write((ushort)(20 + s.Motor[0] % 10));
                if (code == 150) { w.Write((byte)FcSettings.ProfileCount); w.Write((byte)_live.RateProfile); }
                w.Write((byte)0); w.Write((byte)0); w.Write(0u); w.Write((byte)0);
                break;
            case 102: foreach (int v in s.Acc.Concat(s.Gyro.Select(g => (int)(g / 16.4))).Concat([0, 0, 0])) w.Write((short)v); break; // RAW_IMU
            case 104: foreach (int m in s.Motor.Concat([0, 0, 0, 0])) w.Write((ushort)m); break; // MOTOR
            case 105:                                                                   // RC: AETR then aux
                foreach (int v in new[] { 1500 + s.RcCommand[0], 1500 + s.RcCommand[1], s.RcCommand[3], 1500 + s.RcCommand[2], 1800, 1000, 1000, 1000 })
                    w.Write((ushort)v);
                break;
            case 108: foreach (int a in s.Attitude) w.Write((short)a); break;           // ATTITUDE
            case 110:                                                                   // ANALOG
                w.Write((byte)(s.VbatCentiVolts / 10)); w.Write((ushort)((DateTime.UtcNow - _bootTime).TotalSeconds * s.AmperageCentiAmps / 360));
                w.Write((ushort)1023); w.Write((short)s.AmperageCentiAmps); w.Write((ushort)s.VbatCentiVolts);
                break;
            case 160: w.Write(0x00390036u); w.Write(0x31385111u); w.Write(0x33373938u); break; // UID
            case 216: foreach (var (id, x, y) in _live.OsdLayout()) { w.Write((ushort)id); w.Write((byte)x); w.Write((byte)y); } break; // OSD
            default: return null;
        }
        return o.ToArray();
    }

    private Reboot Cli(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Send(line + "\r\n");
        switch (words.FirstOrDefault())
        {
            case null: break;
            case "dump": Send(_live.Dump()); break;
            case "get":
                var found = _live.Find(words.Length > 1 ? words[1] : "").ToList();
                Send(found.Count == 0 ? "Invalid name\r\n" : string.Concat(found.Select(kv => $"{kv.Key} = {kv.Value}\r\n")));
                break;
            case "set":
                int eq = line.IndexOf('=');
                string name = (eq < 0 ? line[3..] : line[3..eq]).Trim(), value = eq < 0 ? "" : line[(eq + 1)..].Trim();
                Send(eq > 0 && _live.Set(name, value) ? $"{name} set to {value}\r\n" : "Invalid name\r\n");
                break;
            case "profile" or "rateprofile" when words.Length > 1 && int.TryParse(words[1], out int n) && n is >= 0 and < FcSettings.ProfileCount:
                if (words[0] == "profile") _live.Profile = n; else _live.RateProfile = n;
                break;
            case "save":
                _saved = _live.Clone();
                Send("Saving\r\nRebooting\r\n");
                return Reboot.Firmware;
            case "exit":
                Send("\r\nLeaving CLI mode, unsaved changes lost.\r\n");
                if (words.Length > 1 && words[1] == "noreboot") { _cli = false; return Reboot.None; }
                return Reboot.Firmware;
            default: Send($"Invalid command: {words[0]}\r\n"); break;
        }
        Send("\r\n# ");
        return Reboot.None;
    }
}
