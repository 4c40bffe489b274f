// Stand-in for a flight controller: the settings, profiles and OSD layout of the stand-in
// Betaflight 4.5 board, and the `dump` text made from them. Not product code.
using System.Text;

namespace GardeTro.Stubs.FlightController;

/// <summary>What `dump`, `get` and `set` work on. Profile settings apply to the selected profile.</summary>
public sealed class FcSettings
{
    public const string Target = "STM32F405", TargetId = "S405", Version = "4.5.4";
    public const string BuildDate = "Dec 14 2026", BuildTime = "04:30:00", GitRev = "a1b2c3d";
    public const int ProfileCount = 4;

    /// <summary>Betaflight's OSD item ids and the setting names of their positions (osd_&lt;name&gt;_pos).</summary>
    public static readonly (int Id, string Name)[] OsdItems =
    [
        (0, "rssi"), (1, "vbat"), (2, "crosshairs"), (5, "tim_1"), (7, "flymode"),
        (8, "craft_name"), (9, "throttle"), (11, "current"), (12, "mah_drawn"), (15, "altitude"),
    ];

    /// <summary>Betaflight's serialrx_provider table; the index is the MSP_RX_CONFIG byte.</summary>
    public static readonly string[] SerialRxProviders =
        ["SPEK1024", "SPEK2048", "SBUS", "SUMD", "SUMH", "XB-B", "XB-B-RJ01", "IBUS", "JETIEXBUS", "CRSF", "SRXL", "CUSTOM", "FPORT", "SRXL2", "GHST"];

    public string BoardName = "SPEEDYBEEF405V4", ManufacturerId = "SPBE";
    public List<string> Features = ["-RX_PARALLEL_PWM", "RX_SERIAL", "TELEMETRY", "OSD"];
    public List<string> Aux = ["aux 0 0 0 1700 2100 0 0", "aux 1 1 1 900 1300 0 0", "aux 2 13 2 1800 2100 0 0"];
    public OrderedDictionary<string, string> Master = new();
    public OrderedDictionary<string, string>[] Profiles = new OrderedDictionary<string, string>[ProfileCount];
    public OrderedDictionary<string, string>[] RateProfiles = new OrderedDictionary<string, string>[ProfileCount];
    public int Profile, RateProfile;

    public FcSettings()
    {
        // Master holds only these couple dozen settings plus the OSD positions below, whereas real
        // Betaflight 4.5 has several hundred, so `get`, `set` and `dump` here see only these
        // names.
        foreach (var (k, v) in new[]
        {
            ("gyro_lpf1_static_hz", "250"), ("gyro_lpf2_static_hz", "500"), ("gyro_lpf1_dyn_min_hz", "250"),
            ("gyro_lpf1_dyn_max_hz", "500"), ("dyn_notch_count", "3"), ("dyn_notch_q", "300"),
            ("dyn_notch_min_hz", "100"), ("dyn_notch_max_hz", "600"), ("acc_hardware", "AUTO"),
            ("serialrx_provider", "CRSF"), ("rx_spi_protocol", "V202_250K"), ("motor_pwm_protocol", "DSHOT600"),
            ("motor_poles", "14"), ("dshot_bidir", "ON"), ("yaw_motors_reversed", "OFF"),
            ("vbat_max_cell_voltage", "430"), ("vbat_warning_cell_voltage", "350"), ("vbat_scale", "110"),
            ("pid_process_denom", "1"), ("small_angle", "25"), ("debug_mode", "NONE"),
            ("craft_name", "GARDETRO"), ("pilot_name", "PILOT"), ("osd_canvas_width", "30"),
        })
            Master[k] = v;
        // Positions are packed as Betaflight packs them: x in bits 0-4 (bit 10 above 31), y in
        // bits 5-9, visibility per OSD profile in bits 11-13.
        for (int i = 0; i < OsdItems.Length; i++)
            Master[$"osd_{OsdItems[i].Name}_pos"] = (((i % 2 == 0 ? 1 : 0x7) << 11) | ((1 + i) << 5) | (2 + 3 * i)).ToString();
        for (int p = 0; p < ProfileCount; p++)
        {
            Profiles[p] = new()
            {
                ["profile_name"] = p == 0 ? "FREESTYLE" : "-",
                ["p_roll"] = (45 + 2 * p).ToString(), ["i_roll"] = "80", ["d_roll"] = "30", ["f_roll"] = "120",
                ["p_pitch"] = (47 + 2 * p).ToString(), ["i_pitch"] = "84", ["d_pitch"] = "34", ["f_pitch"] = "125",
                ["p_yaw"] = "45", ["i_yaw"] = "80", ["d_yaw"] = "0", ["f_yaw"] = "120",
                ["d_max_gain"] = "37", ["tpa_rate"] = "65", ["tpa_breakpoint"] = "1350", ["anti_gravity_gain"] = "80",
                ["iterm_relax"] = "RP", ["dterm_lpf1_type"] = "PT1", ["crash_recovery"] = "OFF",
            };
            RateProfiles[p] = new()
            {
                ["rateprofile_name"] = "-", ["rates_type"] = "ACTUAL",
                ["roll_rc_rate"] = (7 + p).ToString(), ["pitch_rc_rate"] = "7", ["yaw_rc_rate"] = "7",
                ["roll_expo"] = "0", ["pitch_expo"] = "0", ["yaw_expo"] = "0",
                ["roll_srate"] = "67", ["pitch_srate"] = "67", ["yaw_srate"] = "67",
                ["throttle_limit_type"] = "OFF", ["throttle_limit_percent"] = "100",
            };
        }
    }

    public FcSettings Clone()
    {
        var c = (FcSettings)MemberwiseClone();
        c.Features = [.. Features];
        c.Aux = [.. Aux];
        c.Master = new(Master);
        c.Profiles = [.. Profiles.Select(p => new OrderedDictionary<string, string>(p))];
        c.RateProfiles = [.. RateProfiles.Select(p => new OrderedDictionary<string, string>(p))];
        return c;
    }

    private IEnumerable<OrderedDictionary<string, string>> Sections => [Master, Profiles[Profile], RateProfiles[RateProfile]];

    /// <summary>Every setting whose name contains the text, as Betaflight's `get` matches.</summary>
    public IEnumerable<KeyValuePair<string, string>> Find(string text) =>
        Sections.SelectMany(s => s).Where(kv => kv.Key.Contains(text, StringComparison.OrdinalIgnoreCase));

    public bool Set(string name, string value)
    {
        var section = Sections.FirstOrDefault(s => s.ContainsKey(name));
        if (section == null) return false;
        section[name] = value;
        return true;
    }

    public string Get(string name) => Sections.First(s => s.ContainsKey(name))[name];

    /// <summary>The visible elements of OSD profile 1, as the MSP_OSD reply lists them.</summary>
    public IEnumerable<(int Id, int X, int Y)> OsdLayout()
    {
        foreach (var (id, name) in OsdItems)
        {
            int pos = int.Parse(Master[$"osd_{name}_pos"]);
            if ((pos & (1 << 11)) != 0)
                yield return (id, (pos & 0x1F) | ((pos >> 5) & 0x20), (pos >> 5) & 0x1F);
        }
    }

    /// <summary>The whole configuration as Betaflight 4.5 prints it for `dump`.</summary>
    public string Dump()
    {
        // Real Betaflight's `dump` also prints sections left out here, such as resources, timers,
        // DMA, mixer, beeper, serial ports and LEDs; this one gives only board name, features,
        // aux, rxfail, master and the profiles.
        var sb = new StringBuilder();
        void Line(string s = "") => sb.Append(s).Append("\r\n");
        Line("# version");
        Line($"# Betaflight / {Target} ({TargetId}) {Version} {BuildDate} / {BuildTime} ({GitRev}) MSP API: 1.46");
        Line("# start the command batch");
        Line("batch start");
        Line("# reset configuration to default settings");
        Line("defaults nosave");
        Line($"board_name {BoardName}");
        Line($"manufacturer_id {ManufacturerId}");
        Line($"# name: {Master["craft_name"]}");
        Line();
        Line("# feature");
        Features.ForEach(f => Line($"feature {f}"));
        Line();
        Line("# aux");
        Aux.ForEach(a => Line(a));
        Line();
        Line("# rxfail");
        // A Betaflight `dump` prints an rxfail line for each of its 18 RC channels; this prints
        // only channels 0 to 3.
        for (int i = 0; i < 4; i++) Line($"rxfail {i} a");
        Line();
        Line("# master");
        foreach (var (k, v) in Master) Line($"set {k} = {v}");
        foreach (var (word, sections) in new[] { ("profile", Profiles), ("rateprofile", RateProfiles) })
        {
            for (int p = 0; p < ProfileCount; p++)
            {
                Line();
                Line($"{word} {p}");
                Line();
                Line($"# {word} {p}");
                foreach (var (k, v) in sections[p]) Line($"set {k} = {v}");
            }
        }
        foreach (var (word, selected) in new[] { ("profile", Profile), ("rateprofile", RateProfile) })
        {
            Line();
            Line($"# restore original {word} selection");
            Line($"{word} {selected}");
        }
        Line();
        Line("# save configuration");
        Line("save");
        Line("####CONFIG_END####");
        return sb.ToString();
    }
}
