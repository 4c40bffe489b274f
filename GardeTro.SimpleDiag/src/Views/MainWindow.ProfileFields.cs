/*
 * Turns a parsed flight controller CLI config into ordered label/value rows for one PID profile or
 * rate profile, and lays those rows out in a two-column grid. GetProfilePidFields and
 * GetProfileRateFields each take typed values from CliConfigParser for a profile index. They also
 * take a merged raw-settings dictionary from MergeProfileSettings, which addRaw uses to read keys
 * that have no typed property. Rows with an empty value and a color act as section headers.
 * RebuildFieldsGrid then replaces a Grid's whole content with one row per tuple. The helpers at
 * the end format a flight time and open a locally stored config backup with the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    // ════════════════════════════════════════════════════════════════
    //  Profile 设置合并（全局 + profile-specific 覆盖）
    // ════════════════════════════════════════════════════════════════

    private static Dictionary<string, string> MergeProfileSettings(FlightCliConfig cli, int profileIndex, bool isRate)
    {
        // Works on a copy so that applying profile overrides never changes cli.RawSettings itself.
        var raw = new Dictionary<string, string>(cli.RawSettings);
        // ElementAtOrDefault gives null for an index outside the list, so a missing profile leaves
        // just the global settings.
        var profileDict = isRate
            ? cli.RatedSettings.ElementAtOrDefault(profileIndex)
            : cli.ProfiledSettings.ElementAtOrDefault(profileIndex);
        // Profile entries overwrite globals with the same key. For example, global p_roll=45 and
        // profile p_roll=50 give 50.
        if (profileDict != null)
            foreach (var (k, v) in profileDict)
                raw[k] = v;
        return raw;
    }

    // ════════════════════════════════════════════════════════════════
    //  Profile 字段网格
    // ════════════════════════════════════════════════════════════════

    private static List<(string label, string value, Color? color)> GetProfilePidFields(FlightCliConfig cli, int profileIndex)
    {
        // Typed values come from the parser. The merged raw dictionary is used only by addRaw, for
        // settings read by name.
        var p = CliConfigParser.BuildPidConfig(cli, profileIndex);
        var raw = MergeProfileSettings(cli, profileIndex, isRate: false);
        var fields = new List<(string, string, Color?)>();

        // Null properties add no row, so settings absent from the config simply disappear from the
        // list. addValue below behaves the same way.
        void addPid(string label, object? value)
        {
            if (value != null)
                fields.Add((label, value.ToString() ?? "", null));
        }

        void addValue(string label, object? value)
        {
            if (value != null)
                fields.Add((label, value.ToString() ?? "", null));
        }

        // The label is both the display text and the lookup key. Trim strips the two-space indent,
        // so "  iterm_rotation" looks up "iterm_rotation". A missing key adds no row.
        void addRaw(string label)
        {
            if (raw.TryGetValue(label.Trim(), out var v))
                fields.Add((label, v, null));
        }

        addValue("Profile名称", p.ProfileName);

        // Header rows are added unconditionally, so a section whose fields are all null still
        // shows its header with nothing under it.
        fields.Add(("── P / I / D / F ──", "", Color.Parse("#00d4ff")));
        addPid("  P Roll", p.P_Roll); addPid("  I Roll", p.I_Roll); addPid("  D Roll", p.D_Roll); addPid("  F Roll", p.F_Roll);
        addPid("  P Pitch", p.P_Pitch); addPid("  I Pitch", p.I_Pitch); addPid("  D Pitch", p.D_Pitch); addPid("  F Pitch", p.F_Pitch);
        addPid("  P Yaw", p.P_Yaw); addPid("  I Yaw", p.I_Yaw); addPid("  D Yaw", p.D_Yaw); addPid("  F Yaw", p.F_Yaw);

        fields.Add(("── D-Min / D-Max ──", "", Color.Parse("#e0a030")));
        addPid("  D_min Roll", p.DMin_Roll); addPid("  D_min Pitch", p.DMin_Pitch); addPid("  D_min Yaw", p.DMin_Yaw);
        addPid("  D_max Gain", p.DMaxGain); addPid("  D_max Advance", p.DMaxAdvance);

        fields.Add(("── 前馈 FF ──", "", Color.Parse("#a855f7")));
        addPid("  FF Smooth", p.FeedforwardSmoothFactor); addPid("  FF Jitter", p.FeedforwardJitterFactor);
        addValue("  FF Averaging", p.FeedforwardAveraging);
        addPid("  FF Transition", p.FeedforwardTransition); addPid("  FF Boost", p.FeedforwardBoost); addPid("  FF Max Rate Limit", p.FeedforwardMaxRateLimit);

        fields.Add(("── D-Term 滤波 ──", "", Color.Parse("#64748b")));
        addValue("  LPF1 Type", p.DtermLpf1Type); addPid("  LPF1 Static Hz", p.DtermLpf1StaticHz);
        // The interpolated string is never null, so this row always appears. Values 70 and 170
        // give "70-170", and two nulls give "-".
        addValue("  LPF1 Dyn Range", $"{p.DtermLpf1DynMinHz}-{p.DtermLpf1DynMaxHz}");
        addPid("  LPF1 Dyn Expo", p.DtermLpf1DynExpo);
        addValue("  LPF2 Type", p.DtermLpf2Type); addPid("  LPF2 Static Hz", p.DtermLpf2StaticHz);
        addPid("  Notch Hz", p.DtermNotchHz); addPid("  Notch Cutoff", p.DtermNotchCutoff);

        fields.Add(("── I Term ──", "", Color.Parse("#f59e0b")));
        addValue("  Relax", p.ITermRelax); addValue("  Relax Type", p.ITermRelaxType); addPid("  Relax Cutoff", p.ITermRelaxCutoff);
        addPid("  Windup", p.ITermWindup); addPid("  Limit", p.ITermLimit);
        // iterm_rotation has no typed property here, so it is read from the merged raw settings.
        addRaw("  iterm_rotation");

        fields.Add(("── Pidsum / Yaw ──", "", Color.Parse("#f59e0b")));
        addPid("  Pidsum Limit", p.PidsumLimit); addPid("  Pidsum Limit Yaw", p.PidsumLimitYaw); addPid("  Yaw Lowpass Hz", p.YawLowpassHz);

        fields.Add(("── 抗重力 ──", "", Color.Parse("#22c55e")));
        addPid("  Gain", p.AntiGravityGain); addPid("  Cutoff Hz", p.AntiGravityCutoffHz); addPid("  P Gain", p.AntiGravityPGain);

        fields.Add(("── 加速率限制 ──", "", Color.Parse("#ef4444")));
        addPid("  Limit", p.AccLimit); addPid("  Limit Yaw", p.AccLimitYaw);

        fields.Add(("── 油门 ──", "", Color.Parse("#06b6d4")));
        addPid("  Throttle Boost", p.ThrottleBoost); addPid("  Boost Cutoff", p.ThrottleBoostCutoff);
        // Raw keys are looked up in the merged PID-profile settings, so a profile value overrides
        // the global one.
        addRaw("  pid_at_min_throttle");

        fields.Add(("── TPA ──", "", Color.Parse("#06b6d4")));
        addValue("  Mode", p.TpaMode); addPid("  Rate", p.TpaRate); addPid("  Breakpoint", p.TpaBreakpoint);
        addPid("  Low Rate", p.TpaLowRate); addPid("  Low Breakpoint", p.TpaLowBreakpoint);
        addRaw("  tpa_low_always");

        fields.Add(("── Crash 检测/恢复 ──", "", Color.Parse("#ef4444")));
        addPid("  Dthreshold", p.CrashDthreshold); addPid("  Gthreshold", p.CrashGthreshold);
        addPid("  Setpoint Thr", p.CrashSetpointThreshold); addPid("  Time", p.CrashTime); addPid("  Delay", p.CrashDelay);
        addPid("  Recovery Angle", p.CrashRecoveryAngle); addPid("  Recovery Rate", p.CrashRecoveryRate);
        addPid("  Limit Yaw", p.CrashLimitYaw); addRaw("  crash_recovery");

        fields.Add(("── Acro Trainer ──", "", Color.Parse("#8b5cf6")));
        addPid("  Angle Limit", p.AcroTrainerAngleLimit); addPid("  Lookahead ms", p.AcroTrainerLookaheadMs);
        addValue("  Debug Axis", p.AcroTrainerDebugAxis); addPid("  Gain", p.AcroTrainerGain);

        fields.Add(("── Angle / Horizon ──", "", Color.Parse("#06b6d4")));
        addPid("  Angle P Gain", p.AnglePGain); addPid("  Angle FF", p.AngleFeedforward);
        addPid("  Angle FF Smooth ms", p.AngleFeedforwardSmoothingMs); addPid("  Angle Limit", p.AngleLimit);
        addPid("  Angle Earth Ref", p.AngleEarthRef);
        addPid("  Horizon Level Str", p.HorizonLevelStrength); addPid("  Horizon Limit Sticks", p.HorizonLimitSticks);
        addPid("  Horizon Limit Deg", p.HorizonLimitDegrees);
        addRaw("  horizon_ignore_sticks"); addPid("  Horizon Delay ms", p.HorizonDelayMs);

        fields.Add(("── 绝对控制 ──", "", Color.Parse("#ec4899")));
        addPid("  Gain", p.AbsControlGain); addPid("  Limit", p.AbsControlLimit);
        addPid("  Error Limit", p.AbsControlErrorLimit); addPid("  Cutoff", p.AbsControlCutoff);

        fields.Add(("── 集成 Yaw ──", "", Color.Parse("#e0a030")));
        addRaw("  use_integrated_yaw"); addPid("  Relax", p.IntegratedYawRelax);

        fields.Add(("── 电机 / 电压 ──", "", Color.Parse("#06b6d4")));
        addPid("  Motor Output Limit", p.MotorOutputLimit); addPid("  Auto Cell Count", p.AutoProfileCellCount);
        addPid("  Vbat Sag Comp", p.VbatSagCompensation);

        fields.Add(("── Launch Control ──", "", Color.Parse("#22c55e")));
        addValue("  Mode", p.LaunchControlMode); addRaw("  trigger_allow_reset");
        addPid("  Trigger Thr%", p.LaunchTriggerThrottlePercent); addPid("  Angle Limit", p.LaunchAngleLimit);
        addPid("  Gain", p.LaunchControlGain);

        fields.Add(("── 推力线性化 ──", "", Color.Parse("#ec4899")));
        addPid("  Thrust Linear", p.ThrustLinear); addPid("  Transient Thr Lim", p.TransientThrottleLimit);

        fields.Add(("── Dyn Idle ──", "", Color.Parse("#a855f7")));
        addPid("  Min RPM", p.DynIdleMinRpm); addPid("  P Gain", p.DynIdlePGain); addPid("  I Gain", p.DynIdleIGain);
        addPid("  D Gain", p.DynIdleDGain); addPid("  Max Increase", p.DynIdleMaxIncrease);
        addPid("  Start Increase", p.DynIdleStartIncrease);

        fields.Add(("── Level Race ──", "", Color.Parse("#8b5cf6")));
        addRaw("  level_race_mode");

        fields.Add(("── 简化 PID ──", "", Color.Parse("#8b5cf6")));
        addValue("  Mode", p.SimplifiedPidsMode); addPid("  Master Multiplier", p.SimplifiedMasterMultiplier);
        addPid("  I Gain", p.SimplifiedIGain); addPid("  D Gain", p.SimplifiedDGain); addPid("  PI Gain", p.SimplifiedPiGain);
        addPid("  Dmax Gain", p.SimplifiedDmaxGain); addPid("  FF Gain", p.SimplifiedFeedforwardGain);
        addPid("  Pitch D Gain", p.SimplifiedPitchDGain); addPid("  Pitch PI Gain", p.SimplifiedPitchPiGain);
        addRaw("  simplified_dterm_filter");
        addPid("  Dterm Filter Mult", p.SimplifiedDtermFilterMultiplier);

        fields.Add(("── EZ Landing ──", "", Color.Parse("#22c55e")));
        addPid("  Threshold", p.EzLandingThreshold); addPid("  Limit", p.EzLandingLimit); addPid("  Speed", p.EzLandingSpeed);

        fields.Add(("── 油门限制 ──", "", Color.Parse("#06b6d4")));
        addPid("  Limit Type", p.ThrottleLimitType); addPid("  Limit Percent", p.ThrottleLimitPercent);

        // Row order here is the display order, since RebuildFieldsGrid assigns grid rows by list
        // index.
        return fields;
    }

    private static List<(string label, string value, Color? color)> GetProfileRateFields(FlightCliConfig cli, int profileIndex)
    {
        // Same two-source pattern as the PID grid, but the raw settings merge the rate-profile
        // overrides instead.
        var r = CliConfigParser.BuildRateConfig(cli, profileIndex);
        var raw = MergeProfileSettings(cli, profileIndex, isRate: true);
        var fields = new List<(string, string, Color?)>();

        void addValue(string label, object? value)
        {
            if (value != null)
                fields.Add((label, value.ToString() ?? "", null));
        }
        void addRaw(string label)
        {
            if (raw.TryGetValue(label.Trim(), out var v))
                fields.Add((label, v, null));
        }
        // Unlike addValue, addRate always adds a row, with an empty value when the property is
        // null. This keeps the rate grid's rows fixed for every profile.
        void addRate(string label, object? value)
        {
            var v = value?.ToString() ?? "";
            fields.Add((label, v, null));
        }

        addValue("Rates Type", r.RatesType);
        addValue("RateProfile名称", r.RateProfileName);
        // Read from raw settings merged with this rate profile's overrides.
        addRaw("  quickrates_rc_expo");

        fields.Add(("── RC Rate ──", "", Color.Parse("#00d4ff")));
        addRate("  RC Rate Roll", r.RollRcRate); addRate("  RC Rate Pitch", r.PitchRcRate); addRate("  RC Rate Yaw", r.YawRcRate);

        fields.Add(("── SuperRate ──", "", Color.Parse("#22c55e")));
        addRate("  SRate Roll", r.RollSRate); addRate("  SRate Pitch", r.PitchSRate); addRate("  SRate Yaw", r.YawSRate);

        fields.Add(("── Expo ──", "", Color.Parse("#f59e0b")));
        addRate("  Expo Roll", r.RollExpo); addRate("  Expo Pitch", r.PitchExpo); addRate("  Expo Yaw", r.YawExpo);

        fields.Add(("── 油门曲线 ──", "", Color.Parse("#a855f7")));
        addRate("  Thr Mid", r.ThrottleMid); addRate("  Thr Expo", r.ThrottleExpo); addRate("  Thr Hover", r.ThrottleHover);

        fields.Add(("── 油门限制 ──", "", Color.Parse("#06b6d4")));
        addRate("  Limit Type", r.ThrottleLimitType); addRate("  Limit Percent", r.ThrottleLimitPercent);

        fields.Add(("── 角速率限制 ──", "", Color.Parse("#ef4444")));
        addRate("  Roll Limit", r.RollRateLimit); addRate("  Pitch Limit", r.PitchRateLimit); addRate("  Yaw Limit", r.YawRateLimit);

        fields.Add(("── 角加速度限制 ──", "", Color.Parse("#ef4444")));
        addRate("  Acc Roll", r.RollRateAccLimit); addRate("  Acc Pitch", r.PitchRateAccLimit); addRate("  Acc Yaw", r.YawRateAccLimit);

        fields.Add(("── DTerm 滤波调频 ──", "", Color.Parse("#64748b")));
        addRate("  LPF Cutoff", r.DtermLpfCutoff); addRate("  Hysteresis", r.DtermHysteresis);
        addRate("  Jitter Amt", r.DtermJitterAmount); addRate("  Expo", r.DtermExpo); addRate("  Feel%", r.DtermFeelPercent);

        fields.Add(("── Angle / Horizon ──", "", Color.Parse("#06b6d4")));
        addRate("  Angle Low", r.AngleModeRangeLow); addRate("  Angle High", r.AngleModeRangeHigh);
        addRate("  Hz TEffector", r.HorizonTEffector); addRate("  Hz Transition", r.HorizonTTransition);
        addRate("  Hz Limit", r.HorizonLimit);

        // Every row after the optional three at the top is always present, because each one uses
        // addRate.
        return fields;
    }

    /// <summary>
    /// Rebuilds the grid from scratch on each call. Old children and row definitions are removed
    /// before one Auto-height row per field is created. Column definitions are left alone, so the
    /// grid must already define columns 0 and 1 for labels and values to sit side by side.
    /// </summary>
    private static void RebuildFieldsGrid(Grid grid, List<(string label, string value, Color? color)> fields)
    {
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        // Builds a string such as "Auto,Auto,Auto" for three fields, so each row sizes to its
        // text.
        grid.RowDefinitions = RowDefinitions.Parse(string.Join(",", Enumerable.Repeat("Auto", fields.Count)));

        for (var i = 0; i < fields.Count; i++)
        {
            var (label, value, color) = fields[i];
            // Labels always use the same gray. A tuple's color is never applied to the label.
            var lbl = new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8b949e")), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(lbl, i); Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            // The tuple's color, when present, tints only the value cell. Otherwise the default
            // light gray is used. A header's empty value therefore carries that color.
            var val = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = new SolidColorBrush(color ?? Color.Parse("#c9d1d9")), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            grid.Children.Add(val);
        }
    }

    /// <summary>
    /// Formats seconds as a compact duration that drops leading zero units but zero-pads the inner
    /// ones.
    /// </summary>
    private static string FormatFlightTime(int totalSeconds)
    {
        // Zero and negative totals both print as "0s".
        if (totalSeconds <= 0) return "0s";
        var h = totalSeconds / 3600;
        var m = (totalSeconds % 3600) / 60;
        var s = totalSeconds % 60;
        // For example, 3725 gives h=1, m=2, s=5 and "1h02m05s", 125 gives "2m05s", and 45 gives
        // "45s".
        return h > 0 ? $"{h}h{m:D2}m{s:D2}s" : m > 0 ? $"{m}m{s:D2}s" : $"{s}s";
    }

    private void OpenConfigOriginalFile(BfConfigRecord cfg, AircraftRecord aircraft)
    {
        try
        {
            // The backup is expected in the aircraft's local configs folder, named after the
            // config's short id with a .txt extension.
            var dir = LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId);
            var filePath = Path.Combine(dir, LocalUserContext.ToShortId(cfg.ConfigId) + ".txt");
            // A missing backup is reported as a warning toast rather than thrown, and nothing is
            // opened.
            if (!File.Exists(filePath))
            {
                ShowToast("原始备份文件不存在", "warning");
                return;
            }
            // UseShellExecute makes the OS open the text file with its associated application
            // rather than trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true, Verb = "open" });
        }
        catch (Exception ex)
        {
            // Any failure in building the path or starting the process is shown as an error toast
            // with the exception message, so it does not propagate to the caller.
            ShowToast("打开文件失败: " + ex.Message, "error");
        }
    }
}
