/*
 * Builds a Betaflight CLI dump from FcSettings, optionally with OSD layout comment lines or edited
 * lines added, and parses it with CliConfigParser. The tests check the parsed master, per-profile,
 * per-rate-profile, aux and OSD values against the settings that produced them. They then check
 * that each section builder writes those values back as CLI commands. Expected values come from
 * FcSettings, so the dump and the assertions stay in step.
 */
using GardeTro.Comm;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.Comm;

public class CliDumpTests
{
    // A Betaflight dump, with the MSP OSD layout appended the way the program appends it.
    private static (FcSettings Fc, FlightCliConfig Cli) ParseDump()
    {
        // PID profile 2 and rate profile 1 are selected, which is what the active indices must
        // report.
        var fc = new FcSettings { Profile = 2, RateProfile = 1 };
        // Each layout entry becomes a comment line with id, x and y padded to three digits.
        string osdl = string.Concat(fc.OsdLayout().Select(e => $"# OSDL {e.Id:D3} {e.X:D3} {e.Y:D3} item\n"));
        return (fc, new CliConfigParser().ParseContent(fc.Dump() + osdl));
    }

    [Fact]
    public void Dump_IsParsedIntoMasterProfilesRatesAuxAndOsd()
    {
        var (fc, cli) = ParseDump();

        Assert.Equal(("Betaflight", "4.5.4", "SPEEDYBEEF405V4", "GARDETRO"), (cli.FirmwareType, cli.FirmwareVersion, cli.BoardName, cli.CraftName));
        Assert.Equal("DSHOT600", cli.RawSettings["motor_pwm_protocol"]);
        // p_roll steps by 2 per profile, from 45 in profile 0 to 51 in profile 3.
        Assert.Equal(["45", "47", "49", "51"], cli.ProfiledSettings.Select(p => p!["p_roll"]));
        Assert.Equal("9", cli.RatedSettings[2]!["roll_rc_rate"]);
        Assert.Equal((2, 1), (cli.ActiveProfileIndex, cli.ActiveRateProfileIndex));
        Assert.Equal((2, 13, 2, 1800, 2100), (cli.AuxChannels[2].Index, cli.AuxChannels[2].ModeId, cli.AuxChannels[2].Channel, cli.AuxChannels[2].RangeLow, cli.AuxChannels[2].RangeHigh));
        Assert.Equal(fc.OsdLayout().Select(e => (e.Id, e.X, e.Y)), cli.OsdElements.Select(e => (e.ItemId, e.X, e.Y)));
        // Bits 11-13 of osd_<name>_pos tell the OSD profiles an element shows in.
        Assert.Equal([1, 7], cli.OsdElements.Take(2).Select(e => e.ProfileFlags));
    }

    [Fact]
    public void SectionBuilders_WriteBackSetLines()
    {
        var (_, cli) = ParseDump();

        // 49 is profile 2's p_roll, and 8 is rate profile 1's roll_rc_rate.
        Assert.Contains("set p_roll = 49", CliConfigParser.BuildPidConfig(cli, 2).ToCliCommands());
        Assert.Contains("set roll_rc_rate = 8", CliConfigParser.BuildRateConfig(cli, 1).ToCliCommands());
        Assert.Contains("aux 1 1 1 900 1300 0 0", CliConfigParser.BuildAuxChannelsConfig(cli).ToCliCommands());
    }

    [Fact]
    public void SectionBuilders_ShowAndWriteTheDumpsOwnValues()
    {
        // Profile 0 is not the last block read; Betaflight writes rxfail modes as a/h/s and
        // switches as ON/OFF.
        var fc = new FcSettings();
        fc.Master["gyro_cal_on_first_arm"] = "ON";
        fc.Profiles[0]["iterm_rotation"] = "ON";
        fc.Master["stick_commands_enable"] = "OFF";
        var cli = new CliConfigParser().ParseContent(fc.Dump().Replace("rxfail 3 a", "rxfail 3 h\r\nrxfail 5 s 1500"));

        var pid0 = CliConfigParser.BuildPidConfig(cli, 0);
        // Profile 0's own values must come back even though a later profile block overwrote the
        // parser's current settings while reading.
        Assert.Equal((45, "FREESTYLE", true), (pid0.P_Roll, pid0.ProfileName, pid0.ITermRotation));
        Assert.Equal(7, CliConfigParser.BuildRateConfig(cli, 0).RollRcRate);
        static IEnumerable<string> RxFail(string cmds) => cmds.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("rxfail"));
        string[] rxfail = ["rxfail 0 a", "rxfail 1 a", "rxfail 2 a", "rxfail 3 h", "rxfail 5 s 1500"];
        Assert.Equal(rxfail, RxFail(CliConfigParser.BuildReceiverConfig(cli).ToCliCommands()));
        // Both the receiver and the GPS rescue builders emit the same rxfail lines, in channel
        // order, with their modes unchanged.
        Assert.Equal(rxfail, RxFail(CliConfigParser.BuildGPSRescueConfig(cli).ToCliCommands()));
        Assert.Contains("set stick_commands_enable = OFF", CliConfigParser.BuildAuxChannelsConfig(cli).ToCliCommands());
        var master = CliConfigParser.BuildMasterConfig(cli).ToCliCommands();
        foreach (var line in new[] { "gyro_cal_on_first_arm = ON", "acc_hardware = AUTO", "dyn_notch_count = 3", "dyn_notch_q = 300", "dyn_notch_min_hz = 100", "dyn_notch_max_hz = 600" })
            Assert.Contains("set " + line, master);
        var filter = CliConfigParser.ParseFilterConfig(cli);
        Assert.Equal((250, 500, 250, 500), (filter.GyroLowpass1Hz, filter.GyroLowpass2Hz, filter.GyroLowpass1DynMinHz, filter.GyroLowpass1DynMaxHz));
        Assert.Contains("set gyro_lpf1_static_hz = 250", filter.ToCliCommands());
        // Without OSDL lines the layout comes from the osd_*_pos settings, packed as Betaflight packs them.
        Assert.Equal(fc.OsdLayout(), cli.OsdElements.Where(e => (e.ProfileFlags & 1) != 0).Select(e => (e.ItemId, e.X, e.Y)));
        var osd = CliConfigParser.BuildOsdConfig(cli).ToCliCommands();
        // Each _pos value from the dump is written back exactly as it was read.
        Assert.All(fc.Master.Where(kv => kv.Key.EndsWith("_pos")), kv => Assert.Contains($"set {kv.Key} = {kv.Value}", osd));
    }
}
