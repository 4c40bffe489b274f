/*
 * Builds the rows that describe one section of a flight controller's CLI configuration for
 * display, as a list of (label, value, colour) tuples. One static switch on the section kind picks
 * which rows to emit. Most sections mix coloured header rows, whose value is empty, with field
 * rows appended through AddField and AddRawSetting, so the order of calls is the order of rows on
 * screen. The Filter section first derives a separate filter object from the config through
 * CliConfigParser.ParseFilterConfig, while aux-channel and rxfail rows are projected straight from
 * lists held on the config. Because the method is static it reads no window state, and each call
 * returns a new list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GardeTro.Comm;
using GardeTro.Comm.bfconfig;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.UI;
using GardeTro.UI.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace GardeTro.SimpleDiag.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the display rows for one section. Each tuple is (label, value, colour): header
        /// rows carry a title, an empty value and a parsed colour, while the data rows built
        /// directly in this method use a null colour. Since the method is static, AddField and
        /// AddRawSetting must be static as well, and the result depends only on the two arguments
        /// and on what those helpers read. A section kind without a case gets an empty list.
        /// </summary>
        private static List<(string, string, Color?)> GetConfigFields(ConfigSectionType section, FlightCliConfig cli)
        {
            // Every case builds its own list and ends in a return, so no case falls into another;
            // a new section needs its own case that returns its list.
            switch (section)
            {
                case ConfigSectionType.PID:
                    // Each field label starts with two spaces so it reads as a child of the header
                    // row above it. AddField is handed a value read from a typed property of cli.
                    // AddRawSetting is handed a label spelled as a lowercase setting name together
                    // with the whole cli, so its row comes from cli rather than from a value read
                    // on that line.
                    var p = new List<(string, string, Color?)>();
                    // A header row has an empty value and a colour; Color.Parse turns the
                    // "#rrggbb" text into an Avalonia Color, and it runs again on every call
                    // because each call builds a fresh list.
                    p.Add(("── P / I / D / F ──", "", Color.Parse("#00d4ff")));
                    // P, I, D and F are appended one axis at a time, roll, then pitch, then yaw,
                    // four rows per axis; changing the order of these calls changes the order of
                    // the displayed rows.
                    AddField("  P Roll", cli.P_Roll, p); AddField("  I Roll", cli.I_Roll, p); AddField("  D Roll", cli.D_Roll, p); AddField("  F Roll", cli.F_Roll, p);
                    AddField("  P Pitch", cli.P_Pitch, p); AddField("  I Pitch", cli.I_Pitch, p); AddField("  D Pitch", cli.D_Pitch, p); AddField("  F Pitch", cli.F_Pitch, p);
                    AddField("  P Yaw", cli.P_Yaw, p); AddField("  I Yaw", cli.I_Yaw, p); AddField("  D Yaw", cli.D_Yaw, p); AddField("  F Yaw", cli.F_Yaw, p);
                    p.Add(("── D-Min / D-Max ──", "", Color.Parse("#e0a030")));
                    AddField("  D_min Roll", cli.DMin_Roll, p); AddField("  D_min Pitch", cli.DMin_Pitch, p); AddField("  D_min Yaw", cli.DMin_Yaw, p);
                    // D_max gain and advance are single values rather than per-axis values, so
                    // they come after the three per-axis D_min rows.
                    AddField("  D_max Gain", cli.DMaxGain, p); AddField("  D_max Advance", cli.DMaxAdvance, p);
                    p.Add(("── 前馈 FF ──", "", Color.Parse("#a855f7")));
                    AddField("  FF Smooth", cli.FeedforwardSmoothFactor, p); AddField("  FF Jitter", cli.FeedforwardJitterFactor, p);
                    AddField("  FF Averaging", cli.FeedforwardAveraging, p); AddField("  FF Transition", cli.FeedforwardTransition, p);
                    AddField("  FF Boost", cli.FeedforwardBoost, p); AddField("  FF Max Rate Limit", cli.FeedforwardMaxRateLimit, p);
                    // A raw setting can sit inside a typed group; it is appended at this point, so
                    // its row shows last under the feedforward header.
                    AddRawSetting("  smart_feedforward", cli, p);
                    p.Add(("── D-Term 滤波 ──", "", Color.Parse("#64748b")));
                    AddField("  LPF1 Type", cli.DtermLpf1Type, p); AddField("  LPF1 Static Hz", cli.DtermLpf1StaticHz, p);
                    // The dynamic LPF1 cutoff becomes one row by joining min and max with a
                    // hyphen, e.g. min 75 and max 150 give "75-150". Here AddField receives a
                    // string rather than a number.
                    AddField("  LPF1 Dyn", $"{cli.DtermLpf1DynMinHz}-{cli.DtermLpf1DynMaxHz}", p); AddField("  LPF1 Dyn Expo", cli.DtermLpf1DynExpo, p);
                    AddField("  LPF2 Type", cli.DtermLpf2Type, p); AddField("  LPF2 Static Hz", cli.DtermLpf2StaticHz, p);
                    AddField("  Notch Hz", cli.DtermNotchHz, p); AddField("  Notch Cutoff", cli.DtermNotchCutoff, p);
                    p.Add(("── I Term ──", "", Color.Parse("#f59e0b")));
                    AddField("  Relax", cli.ITermRelax, p); AddField("  Relax Type", cli.ITermRelaxType, p);
                    // Labels such as "Limit" and "Gain" repeat across groups in this list; rows
                    // are told apart only by the header above them, so labels need not be unique
                    // within a section.
                    AddField("  Relax Cutoff", cli.ITermRelaxCutoff, p); AddField("  Windup", cli.ITermWindup, p); AddField("  Limit", cli.ITermLimit, p);
                    // iterm_rotation is placed after the typed I-term rows so it stays under the
                    // same header.
                    AddRawSetting("  iterm_rotation", cli, p);
                    p.Add(("── Pidsum / Yaw ──", "", Color.Parse("#f59e0b")));
                    AddField("  Pidsum Limit", cli.PidsumLimit, p); AddField("  Pidsum Limit Yaw", cli.PidsumLimitYaw, p); AddField("  Yaw Lowpass Hz", cli.YawLowpassHz, p);
                    p.Add(("── 抗重力 ──", "", Color.Parse("#22c55e")));
                    AddField("  Gain", cli.AntiGravityGain, p); AddField("  Cutoff Hz", cli.AntiGravityCutoffHz, p); AddField("  P Gain", cli.AntiGravityPGain, p);
                    p.Add(("── 加速率限制 ──", "", Color.Parse("#ef4444")));
                    // These acceleration-limit rows share the labels "Limit" and "Limit Yaw" with
                    // rows under other headers; only their position keeps them apart.
                    AddField("  Limit", cli.AccLimit, p); AddField("  Limit Yaw", cli.AccLimitYaw, p);
                    p.Add(("── 油门 ──", "", Color.Parse("#06b6d4")));
                    AddField("  Throttle Boost", cli.ThrottleBoost, p); AddField("  Boost Cutoff", cli.ThrottleBoostCutoff, p);
                    AddRawSetting("  pid_at_min_throttle", cli, p);
                    p.Add(("── TPA ──", "", Color.Parse("#06b6d4")));
                    AddField("  Mode", cli.TpaMode, p); AddField("  Rate", cli.TpaRate, p); AddField("  Breakpoint", cli.TpaBreakpoint, p);
                    AddField("  Low Rate", cli.TpaLowRate, p); AddField("  Low Breakpoint", cli.TpaLowBreakpoint, p);
                    // tpa_low_always follows the low-rate and low-breakpoint rows, so all TPA
                    // settings stay under one header.
                    AddRawSetting("  tpa_low_always", cli, p);
                    p.Add(("── Crash 检测/恢复 ──", "", Color.Parse("#ef4444")));
                    AddField("  Dthreshold", cli.CrashDthreshold, p); AddField("  Gthreshold", cli.CrashGthreshold, p);
                    AddField("  Setpoint Thr", cli.CrashSetpointThreshold, p); AddField("  Time", cli.CrashTime, p);
                    AddField("  Delay", cli.CrashDelay, p); AddField("  Recovery Angle", cli.CrashRecoveryAngle, p);
                    AddField("  Recovery Rate", cli.CrashRecoveryRate, p); AddField("  Limit Yaw", cli.CrashLimitYaw, p);
                    // crash_recovery is the last row under the crash header, after the eight typed
                    // thresholds and timings.
                    AddRawSetting("  crash_recovery", cli, p);
                    p.Add(("── Acro Trainer ──", "", Color.Parse("#8b5cf6")));
                    AddField("  Angle Limit", cli.AcroTrainerAngleLimit, p); AddField("  Lookahead ms", cli.AcroTrainerLookaheadMs, p);
                    AddField("  Debug Axis", cli.AcroTrainerDebugAxis, p); AddField("  Gain", cli.AcroTrainerGain, p);
                    p.Add(("── Angle / Horizon ──", "", Color.Parse("#06b6d4")));
                    AddField("  Angle P Gain", cli.AnglePGain, p); AddField("  Angle FF", cli.AngleFeedforward, p);
                    AddField("  Angle FF Smooth ms", cli.AngleFeedforwardSmoothingMs, p); AddField("  Angle Limit", cli.AngleLimit, p);
                    AddField("  Angle Earth Ref", cli.AngleEarthRef, p); AddField("  Horizon Level Str", cli.HorizonLevelStrength, p);
                    AddField("  Horizon Limit Sticks", cli.HorizonLimitSticks, p); AddField("  Horizon Limit Deg", cli.HorizonLimitDegrees, p);
                    // Typed and raw calls are mixed on one line; horizon_ignore_sticks lands
                    // between the stick-limit and delay rows because it is called between them.
                    AddRawSetting("  horizon_ignore_sticks", cli, p); AddField("  Horizon Delay ms", cli.HorizonDelayMs, p);
                    p.Add(("── 绝对控制 ──", "", Color.Parse("#ec4899")));
                    AddField("  Gain", cli.AbsControlGain, p); AddField("  Limit", cli.AbsControlLimit, p);
                    AddField("  Error Limit", cli.AbsControlErrorLimit, p); AddField("  Cutoff", cli.AbsControlCutoff, p);
                    p.Add(("── 集成 Yaw ──", "", Color.Parse("#e0a030")));
                    AddRawSetting("  use_integrated_yaw", cli, p); AddField("  Relax", cli.IntegratedYawRelax, p);
                    p.Add(("── 电机 / 电压 ──", "", Color.Parse("#06b6d4")));
                    AddField("  Motor Output Limit", cli.MotorOutputLimit, p); AddField("  Auto Cell Count", cli.AutoProfileCellCount, p);
                    AddField("  Vbat Sag Comp", cli.VbatSagCompensation, p);
                    p.Add(("── Launch Control ──", "", Color.Parse("#22c55e")));
                    // launch_trigger_allow_reset is appended between the mode row and the
                    // trigger-throttle row.
                    AddField("  Mode", cli.LaunchControlMode, p); AddRawSetting("  launch_trigger_allow_reset", cli, p);
                    AddField("  Trigger Thr%", cli.LaunchTriggerThrottlePercent, p); AddField("  Angle Limit", cli.LaunchAngleLimit, p);
                    AddField("  Gain", cli.LaunchControlGain, p);
                    p.Add(("── 推力线性化 ──", "", Color.Parse("#ec4899")));
                    AddField("  Thrust Linear", cli.ThrustLinear, p); AddField("  Transient Thr Lim", cli.TransientThrottleLimit, p);
                    p.Add(("── Dyn Idle ──", "", Color.Parse("#a855f7")));
                    AddField("  Min RPM", cli.DynIdleMinRpm, p); AddField("  P Gain", cli.DynIdlePGain, p); AddField("  I Gain", cli.DynIdleIGain, p);
                    AddField("  D Gain", cli.DynIdleDGain, p); AddField("  Max Increase", cli.DynIdleMaxIncrease, p); AddField("  Start Increase", cli.DynIdleStartIncrease, p);
                    p.Add(("── Level Race Mode ──", "", Color.Parse("#8b5cf6")));
                    // This header has a single raw row under it.
                    AddRawSetting("  level_race_mode", cli, p);
                    p.Add(("── 简化 PID ──", "", Color.Parse("#8b5cf6")));
                    AddField("  Mode", cli.SimplifiedPidsMode, p); AddField("  Master Multiplier", cli.SimplifiedMasterMultiplier, p);
                    AddField("  I Gain", cli.SimplifiedIGain, p); AddField("  D Gain", cli.SimplifiedDGain, p); AddField("  PI Gain", cli.SimplifiedPiGain, p);
                    AddField("  Dmax Gain", cli.SimplifiedDmaxGain, p); AddField("  FF Gain", cli.SimplifiedFeedforwardGain, p);
                    AddField("  Pitch D Gain", cli.SimplifiedPitchDGain, p); AddField("  Pitch PI Gain", cli.SimplifiedPitchPiGain, p);
                    // simplified_dterm_filter is also listed in the Filter section; each section
                    // builds an independent list, so one setting may appear in several sections.
                    AddRawSetting("  simplified_dterm_filter", cli, p); AddField("  Dterm Filter Mult", cli.SimplifiedDtermFilterMultiplier, p);
                    p.Add(("── EZ Landing ──", "", Color.Parse("#22c55e")));
                    // These are the last PID rows; the list is returned just after them.
                    AddField("  Threshold", cli.EzLandingThreshold, p); AddField("  Limit", cli.EzLandingLimit, p); AddField("  Speed", cli.EzLandingSpeed, p);
                    return p;

                case ConfigSectionType.Rate:
                    // Rate rows open with "Rates Type" and the quickrates row before any header,
                    // and "Rates Type" has no leading indent, so it stands at the top level above
                    // the grouped rows.
                    var r = new List<(string, string, Color?)>();
                    AddField("Rates Type", cli.RatesType, r);
                    AddRawSetting("  quickrates_rc_expo", cli, r);
                    r.Add(("── RC Rate ──", "", Color.Parse("#00d4ff")));
                    // RC rate, super rate, expo and rate limit each get one row per axis in roll,
                    // pitch, yaw order.
                    AddField("  RC Rate Roll", cli.RollRcRate, r); AddField("  RC Rate Pitch", cli.PitchRcRate, r); AddField("  RC Rate Yaw", cli.YawRcRate, r);
                    r.Add(("── SuperRate ──", "", Color.Parse("#22c55e")));
                    AddField("  SRate Roll", cli.RollSRate, r); AddField("  SRate Pitch", cli.PitchSRate, r); AddField("  SRate Yaw", cli.YawSRate, r);
                    r.Add(("── Expo ──", "", Color.Parse("#f59e0b")));
                    AddField("  Expo Roll", cli.RollExpo, r); AddField("  Expo Pitch", cli.PitchExpo, r); AddField("  Expo Yaw", cli.YawExpo, r);
                    r.Add(("── 角速率限制 ──", "", Color.Parse("#ef4444")));
                    // The rate-limit group is the last one, and the list is returned right after
                    // it.
                    AddField("  Roll Rate Limit", cli.RollRateLimit, r); AddField("  Pitch Rate Limit", cli.PitchRateLimit, r); AddField("  Yaw Rate Limit", cli.YawRateLimit, r);
                    return r;

                case ConfigSectionType.Filter:
                    // Filter rows mix values from the derived filter object with raw rows read
                    // from cli.
                    var fl = new List<(string, string, Color?)>();
                    // The typed values in this section come from the object that ParseFilterConfig
                    // builds from cli, not from properties of cli. The raw-setting rows below
                    // still receive cli itself.
                    var filt = CliConfigParser.ParseFilterConfig(cli);
                    fl.Add(("── 滤波系数 ──", "", Color.Parse("#00d4ff")));
                    // F2 with the invariant culture gives exactly two decimals and a dot separator
                    // whatever the user's locale, e.g. 0.5 renders as "0.50" and 1.234 as "1.23".
                    AddField("  Gyro Filter Coeff", filt.GyroFilterCoefficient.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), fl);
                    AddField("  Dterm Filter Coeff", filt.DTermFilterCoefficient.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), fl);
                    fl.Add(("── 陀螺仪硬件LPF ──", "", Color.Parse("#6366f1")));
                    AddField("  Gyro Hardware LPF", filt.GyroHardwareLpf, fl);
                    AddField("  Gyro 32kHz HW LPF", filt.Gyro32kHzHardwareLpf, fl);
                    fl.Add(("── Gyro LPF1(静态 + 动态) ──", "", Color.Parse("#22c55e")));
                    AddField("  LPF1 Type", filt.GyroLowpass1Type, fl); AddField("  LPF1 Static Hz", filt.GyroLowpass1Hz, fl);
                    // Ranges are built by string interpolation, which formats with the current
                    // culture, unlike the invariant-culture coefficients above; min 100 and max
                    // 500 give "100-500".
                    AddField("  LPF1 Dyn Range", $"{filt.GyroLowpass1DynMinHz}-{filt.GyroLowpass1DynMaxHz}", fl);
                    fl.Add(("── Gyro LPF2 ──", "", Color.Parse("#22c55e")));
                    AddField("  LPF2 Type", filt.GyroLowpass2Type, fl); AddField("  LPF2 Static Hz", filt.GyroLowpass2Hz, fl);
                    fl.Add(("── Gyro Notch 1 ──", "", Color.Parse("#f59e0b")));
                    AddField("  Notch1 Hz", filt.GyroNotch1Hz, fl); AddField("  Notch1 Cutoff", filt.GyroNotch1Cutoff, fl);
                    fl.Add(("── Gyro Notch 2 ──", "", Color.Parse("#f59e0b")));
                    AddField("  Notch2 Hz", filt.GyroNotch2Hz, fl); AddField("  Notch2 Cutoff", filt.GyroNotch2Cutoff, fl);
                    fl.Add(("── RPM 陷波 ──", "", Color.Parse("#64748b")));
                    AddField("  RPM Notch Harmonics", filt.GyroRpmNotchHarmonics, fl); AddField("  RPM Notch Min Hz", filt.GyroRpmNotchMinHz, fl);
                    fl.Add(("── 动态谐波陷波 ──", "", Color.Parse("#ef4444")));
                    AddField("  Dyn Notch Count", filt.DynNotchCount, fl); AddField("  Dyn Notch Q", filt.DynNotchQ, fl);
                    AddField("  Dyn Notch Range", $"{filt.DynNotchMinHz}-{filt.DynNotchMaxHz}", fl);
                    // The legacy single range row and the width-percent row are listed beside the
                    // min-max row above, so both range forms appear.
                    AddField("  Dyn Notch Range(旧)", filt.DynNotchRange, fl); AddField("  Dyn Notch Width%", filt.DynNotchWidthPercent, fl);
                    fl.Add(("── D-Term LPF1(静态 + 动态) ──", "", Color.Parse("#a855f7")));
                    AddField("  Dterm LPF1 Type", filt.DtermLowpass1Type, fl); AddField("  Dterm LPF1 Hz", filt.DtermLowpass1Hz, fl);
                    AddField("  Dterm LPF1 Dyn Range", $"{filt.DtermLowpass1DynMinHz}-{filt.DtermLowpass1DynMaxHz}", fl);
                    AddField("  Dterm LPF1 Dyn Expo", filt.DtermLowpass1DynExpo, fl);
                    fl.Add(("── D-Term LPF2 ──", "", Color.Parse("#a855f7")));
                    AddField("  Dterm LPF2 Type", filt.DtermLowpass2Type, fl); AddField("  Dterm LPF2 Hz", filt.DtermLowpass2Hz, fl);
                    fl.Add(("── D-Term Notch ──", "", Color.Parse("#ec4899")));
                    AddField("  Dterm Notch Hz", filt.DtermNotchHz, fl); AddField("  Dterm Notch Cutoff", filt.DtermNotchCutoff, fl);
                    fl.Add(("── Yaw 低通 ──", "", Color.Parse("#06b6d4")));
                    AddField("  Yaw Lowpass Hz", filt.YawLowpassHz, fl);
                    fl.Add(("── 简化滤波器 ──", "", Color.Parse("#8b5cf6")));
                    // Each simplified-filter toggle is followed directly by its multiplier, so the
                    // pairs read toggle then multiplier.
                    AddRawSetting("  simplified_gyro_filter", cli, fl); AddField("  Simplified Gyro Mult", filt.SimplifiedGyroFilterMultiplier, fl);
                    AddRawSetting("  simplified_dterm_filter", cli, fl); AddField("  Simplified Dterm Mult", filt.SimplifiedDtermFilterMultiplier, fl);
                    fl.Add(("── 陀螺仪高级 ──", "", Color.Parse("#e0a030")));
                    // Gyro sync denom is typed, while the two gyro options after it are raw rows
                    // on the same line.
                    AddField("  Gyro Sync Denom", filt.GyroSyncDenom, fl); AddRawSetting("  gyro_use_32khz", cli, fl); AddRawSetting("  gyro_high_fsr", cli, fl);
                    return fl;

                case ConfigSectionType.Master:
                    // The Master section leads with two raw coefficient rows before any header.
                    // Most rows after that are raw settings, with a few typed values in between.
                    var m = new List<(string, string, Color?)>();
                    AddRawSetting("  gyro_filter_coefficient", cli, m);
                    AddRawSetting("  dterm_filter_coefficient", cli, m);
                    m.Add(("── 陀螺仪硬件LPF ──", "", Color.Parse("#00d4ff")));
                    AddRawSetting("  gyro_hardware_lpf", cli, m);
                    AddRawSetting("  gyro_32khz_hardware_lpf", cli, m);
                    m.Add(("── Gyro LPF1 ──", "", Color.Parse("#22c55e")));
                    AddRawSetting("  gyro_lpf_type", cli, m);
                    AddRawSetting("  gyro_lowpass_hz", cli, m);
                    // The typed static cutoff follows the raw gyro_lowpass_hz row, so both rows
                    // appear one after the other.
                    AddField("  Static Hz", cli.GyroLpf1StaticHz, m);
                    // The dynamic range is joined with a hyphen as in the other sections, e.g. 200
                    // and 500 give "200-500".
                    AddField("  Dyn Range", $"{cli.GyroLpf1DynMinHz}-{cli.GyroLpf1DynMaxHz}", m);
                    m.Add(("── Gyro LPF2 ──", "", Color.Parse("#22c55e")));
                    AddRawSetting("  gyro_lowpass2_type", cli, m);
                    AddField("  Static Hz2", cli.GyroLpf2StaticHz, m);
                    m.Add(("── Gyro Notch ──", "", Color.Parse("#f59e0b")));
                    AddRawSetting("  gyro_notch_hz", cli, m);
                    AddRawSetting("  gyro_notch_cutoff", cli, m);
                    AddRawSetting("  gyro_notch2_hz", cli, m);
                    AddRawSetting("  gyro_notch2_cutoff", cli, m);
                    m.Add(("── DTerm LPF ──", "", Color.Parse("#a855f7")));
                    AddRawSetting("  dterm_lowpass_hz", cli, m);
                    AddRawSetting("  dterm_lowpass_type", cli, m);
                    // The typed D-term cutoffs sit between the raw lowpass rows, in the order the
                    // calls are made.
                    AddField("  Dterm LPF1 Hz", cli.DtermLpf1StaticHz, m);
                    AddField("  Dterm LPF2 Hz", cli.DtermLpf2StaticHz, m);
                    AddRawSetting("  dterm_lowpass2_hz", cli, m);
                    AddRawSetting("  dterm_lowpass2_type", cli, m);
                    AddRawSetting("  dterm_lowpass_dyn_min_hz", cli, m);
                    AddRawSetting("  dterm_lowpass_dyn_max_hz", cli, m);
                    m.Add(("── DTerm Notch ──", "", Color.Parse("#a855f7")));
                    AddRawSetting("  dterm_notch_hz", cli, m);
                    AddRawSetting("  dterm_notch_cutoff", cli, m);
                    m.Add(("── 动态陷波器 ──", "", Color.Parse("#ef4444")));
                    // Count and Q share one row, e.g. a count of 3 and Q of 300 give "3 / Q=300".
                    AddField("  Count/Q", $"{cli.DynNotchCount} / Q={cli.DynNotchQ}", m);
                    // Min and max dynamic-notch frequencies are joined into one hyphenated row
                    // ahead of the raw range, width and expo rows.
                    AddField("  Range Hz", $"{cli.DynNotchMinHz}-{cli.DynNotchMaxHz}", m);
                    AddRawSetting("  dyn_notch_range", cli, m);
                    AddRawSetting("  dyn_notch_width_percent", cli, m);
                    AddRawSetting("  dyn_lpf_curve_expo", cli, m);
                    m.Add(("── RPM 滤波器 ──", "", Color.Parse("#64748b")));
                    AddRawSetting("  gyro_rpm_filter_count", cli, m);
                    AddRawSetting("  gyro_rpm_filter_min_hz", cli, m);
                    AddRawSetting("  gyro_rpm_filter_harmonic_freq", cli, m);
                    m.Add(("── Yaw 滤波器 ──", "", Color.Parse("#ec4899")));
                    AddRawSetting("  yaw_lowspeed_filter", cli, m);
                    AddRawSetting("  yaw_lowspeed_filter_type", cli, m);
                    AddRawSetting("  yaw_lpf_cutoff", cli, m);
                    AddRawSetting("  yaw_lpf_static_hz", cli, m);
                    m.Add(("── 陀螺仪高级 ──", "", Color.Parse("#8b5cf6")));
                    AddRawSetting("  pid_process_denom", cli, m);
                    AddRawSetting("  gyro_sync_denom", cli, m);
                    AddRawSetting("  gyro_use_32khz", cli, m);
                    AddRawSetting("  gyro_high_fsr", cli, m);
                    AddRawSetting("  gyro_calib_duration", cli, m);
                    AddRawSetting("  gyro_offset_yaw", cli, m);
                    AddRawSetting("  gyro_movement_calib_threshold", cli, m);
                    m.Add(("── 电机参数 ──", "", Color.Parse("#06b6d4")));
                    // The motor group starts with three typed rows, followed by raw rows for the
                    // remaining motor settings.
                    AddField("  Motor Protocol", cli.MotorPwmProtocol, m);
                    AddField("  Motor Poles", cli.MotorPoles, m);
                    AddField("  DShot Idle", cli.DshotIdleValue, m);
                    AddRawSetting("  dshot_bidir", cli, m);
                    AddRawSetting("  yaw_motors_reversed", cli, m);
                    // min_throttle, max_throttle and min_command are also listed in the Receiver
                    // section.
                    AddRawSetting("  min_throttle", cli, m);
                    AddRawSetting("  max_throttle", cli, m);
                    AddRawSetting("  min_command", cli, m);
                    AddRawSetting("  use_unsynced_pwm", cli, m);
                    AddRawSetting("  motor_pwm_rate", cli, m);
                    AddRawSetting("  motor_idle", cli, m);
                    m.Add(("── 电池参数 ──", "", Color.Parse("#22c55e")));
                    // The battery group holds three typed rows only.
                    AddField("  VBat Max Cell", cli.VbatMaxCellVoltage, m);
                    AddField("  VBat Warn Cell", cli.VbatWarningCellVoltage, m);
                    AddField("  VBat Scale", cli.VbatScale, m);
                    m.Add(("── 板子对齐 / 解锁 ──", "", Color.Parse("#f59e0b")));
                    AddRawSetting("  align_board_roll", cli, m);
                    AddRawSetting("  align_board_pitch", cli, m);
                    AddRawSetting("  align_board_yaw", cli, m);
                    AddRawSetting("  auto_disarm_delay", cli, m);
                    AddRawSetting("  disarm_kill_switch", cli, m);
                    AddRawSetting("  gyro_cal_on_first_arm", cli, m);
                    // Small Angle and Debug Mode are typed rows placed among raw alignment and
                    // arming rows under the same header.
                    AddField("  Small Angle", cli.SmallAngle, m);
                    AddField("  Debug Mode", cli.DebugMode, m);
                    AddRawSetting("  loop_time", cli, m);
                    AddRawSetting("  mixer", cli, m);
                    AddRawSetting("  reverse_motor_dir", cli, m);
                    // The dynamic-idle minimum RPM also appears in the PID section; here it is the
                    // last row before the list is returned.
                    AddField("  Dyn Idle Min RPM", cli.DynIdleMinRpm, m);
                    return m;

                case ConfigSectionType.AuxChannels:
                    // Aux rows have no headers and a null colour. Index is shown plus one, so
                    // index 0 becomes "Aux1". The value joins channel name and range, e.g. a range
                    // of 1700 to 2100 gives "[1700-2100]". Take(20) keeps at most the first twenty
                    // channels in their existing order, and because Select is lazy only those are
                    // formatted. An empty list yields no rows.
                    return cli.AuxChannels.Select(a => (
                        $"Aux{a.Index + 1}: {a.ModeName}",
                        $"{a.ChannelName} [{a.RangeLow}-{a.RangeHigh}]",
                        (Color?)null
                    )).Take(20).ToList();

                case ConfigSectionType.Receiver:
                    // Every Receiver row after a header is a raw setting; no typed property of cli
                    // is read in this section.
                    var rx = new List<(string, string, Color?)>();
                    rx.Add(("── 接收机协议 ──", "", Color.Parse("#00d4ff")));
                    AddRawSetting("  serialrx_provider", cli, rx);
                    AddRawSetting("  rx_provider", cli, rx);
                    AddRawSetting("  rx_spi_protocol", cli, rx);
                    AddRawSetting("  rx_spi_id", cli, rx);
                    rx.Add(("── 通道映射 ──", "", Color.Parse("#22c55e")));
                    AddRawSetting("  rc_map", cli, rx);
                    AddRawSetting("  rx_map", cli, rx);
                    rx.Add(("── RC 脉宽范围 ──", "", Color.Parse("#f59e0b")));
                    AddRawSetting("  mid_rc", cli, rx);
                    AddRawSetting("  rx_min_usec", cli, rx);
                    AddRawSetting("  rx_max_usec", cli, rx);
                    // These throttle limits are repeated from the Master section so they also show
                    // beside the pulse-width range.
                    AddRawSetting("  min_throttle", cli, rx);
                    AddRawSetting("  max_throttle", cli, rx);
                    AddRawSetting("  min_command", cli, rx);
                    rx.Add(("── RSSI ──", "", Color.Parse("#a855f7")));
                    AddRawSetting("  rssi_channel", cli, rx);
                    AddRawSetting("  rssi_offset", cli, rx);
                    AddRawSetting("  rssi_scale", cli, rx);
                    AddRawSetting("  rsi_type", cli, rx);
                    rx.Add(("── 遥测 ──", "", Color.Parse("#64748b")));
                    AddRawSetting("  telemetry_baudrate", cli, rx);
                    AddRawSetting("  telemetry_reinverted", cli, rx);
                    rx.Add(("── ELRS 绑定 ──", "", Color.Parse("#ec4899")));
                    // The bind rows are raw settings like the rest of this section, and they are
                    // placed after the telemetry rows.
                    AddRawSetting("  elrs_bind_phrase", cli, rx);
                    AddRawSetting("  elrs_uid", cli, rx);
                    rx.Add(("── 接收机特性 ──", "", Color.Parse("#8b5cf6")));
                    AddRawSetting("  spektrum_sat_bind", cli, rx);
                    AddRawSetting("  serial_mode", cli, rx);
                    AddRawSetting("  nlc_mode", cli, rx);
                    AddRawSetting("  nlc_deadband", cli, rx);
                    return rx;

                case ConfigSectionType.OSD:
                    // Every OSD row after a header is a raw setting, grouped by header in the
                    // order the calls are made.
                    var o = new List<(string, string, Color?)>();
                    o.Add(("── OSD 基础设置 ──", "", Color.Parse("#00d4ff")));
                    AddRawSetting("  osd_enabled", cli, o);
                    AddRawSetting("  units", cli, o);
                    AddRawSetting("  time_format", cli, o);
                    AddRawSetting("  video_format", cli, o);
                    o.Add(("── VBAT / 电压 ──", "", Color.Parse("#22c55e")));
                    AddRawSetting("  osd_vbat_warn", cli, o);
                    AddRawSetting("  osd_vbat_critical", cli, o);
                    AddRawSetting("  vbat_precision", cli, o);
                    AddRawSetting("  amperage_unit", cli, o);
                    o.Add(("── 高度 / 距离 ──", "", Color.Parse("#f59e0b")));
                    AddRawSetting("  max_altitude", cli, o);
                    AddRawSetting("  distance_alarm", cli, o);
                    o.Add(("── RSSI 告警 ──", "", Color.Parse("#a855f7")));
                    AddRawSetting("  rssi_alarm", cli, o);
                    AddRawSetting("  rssi_value_mode", cli, o);
                    o.Add(("── 容量告警 ──", "", Color.Parse("#ec4899")));
                    AddRawSetting("  capacity_alert", cli, o);
                    AddRawSetting("  link_quality_alert", cli, o);
                    o.Add(("── 计时器 ──", "", Color.Parse("#06b6d4")));
                    AddRawSetting("  timer_1_mode", cli, o);
                    AddRawSetting("  timer_2_mode", cli, o);
                    AddRawSetting("  timer_1_precision", cli, o);
                    AddRawSetting("  timer_2_precision", cli, o);
                    o.Add(("── 飞行统计 ──", "", Color.Parse("#8b5cf6")));
                    // The flight statistics are raw settings too, listed under their own header.
                    AddRawSetting("  total_flight_seconds", cli, o);
                    AddRawSetting("  last_flight_seconds", cli, o);
                    AddRawSetting("  flight_counter", cli, o);
                    AddRawSetting("  battery_counter", cli, o);
                    o.Add(("── 告警开关 ──", "", Color.Parse("#ef4444")));
                    // Each alarm toggle is one raw row, appended in this fixed order under a
                    // single header.
                    AddRawSetting("  osd_low_alarm_enabled", cli, o);
                    AddRawSetting("  osd_critical_alarm_enabled", cli, o);
                    AddRawSetting("  rssi_alarm_enabled", cli, o);
                    AddRawSetting("  altitude_alarm_enabled", cli, o);
                    AddRawSetting("  takeoff_alarm_enabled", cli, o);
                    AddRawSetting("  landing_alarm_enabled", cli, o);
                    AddRawSetting("  esc_error_alarm_enabled", cli, o);
                    AddRawSetting("  esc_temp_alarm_enabled", cli, o);
                    AddRawSetting("  failsafe_alarm_enabled", cli, o);
                    AddRawSetting("  battery_counter_alarm_enabled", cli, o);
                    AddRawSetting("  gps_status_alarm_enabled", cli, o);
                    AddRawSetting("  gps_sats_alarm_enabled", cli, o);
                    return o;

                case ConfigSectionType.Failsafe:
                    // Failsafe rows follow stage order: stage-1 timing and pulse range, stage-2
                    // handling, switch mode, per-channel fallback, then GPS rescue.
                    var fs = new List<(string, string, Color?)>();
                    fs.Add(("── Stage 1 — 保护时间 ──", "", Color.Parse("#00d4ff")));
                    AddRawSetting("  failsafe_delay", cli, fs);
                    fs.Add(("── Stage 1 — 脉冲范围 ──", "", Color.Parse("#06b6d4")));
                    // rx_min_usec and rx_max_usec also appear in the Receiver section; they are
                    // repeated here under the stage-1 header.
                    AddRawSetting("  rx_min_usec", cli, fs);
                    AddRawSetting("  rx_max_usec", cli, fs);
                    fs.Add(("── Stage 2 — 失控处理 ──", "", Color.Parse("#f59e0b")));
                    AddRawSetting("  failsafe_throttle", cli, fs);
                    AddRawSetting("  failsafe_off_delay", cli, fs);
                    AddRawSetting("  failsafe_throttle_low_delay", cli, fs);
                    AddRawSetting("  failsafe_stage_2_delay", cli, fs);
                    AddRawSetting("  failsafe_stage_2_throttle", cli, fs);
                    fs.Add(("── 开关模式 ──", "", Color.Parse("#a855f7")));
                    AddRawSetting("  failsafe_switch_mode", cli, fs);
                    AddRawSetting("  failsafe_procedure", cli, fs);
                    fs.Add(("── 通道回退 (rxfail) ──", "", Color.Parse("#ef4444")));
                    // The count row uses the full Count, while the loop below lists at most eight
                    // channels; with 12 rxfail entries this row shows 12 and only eight channel
                    // rows follow it.
                    AddField("  rxfail 通道数", cli.RxFailChannels.Count, fs);
                    // Take(8) keeps the first eight entries in list order, or fewer if the list is
                    // shorter.
                    foreach (var rf in cli.RxFailChannels.Take(8))
                    {
                        // Channel rows are added directly rather than through AddField. They have
                        // a four-space indent to nest under the count row and a null colour. A
                        // value is appended only when Mode equals 2, e.g. mode name "set" with
                        // value 1500 gives "set 1500"; otherwise the value is the mode name
                        // followed by one space.
                        fs.Add(($"    {rf.ChannelName}", $"{rf.ModeName} {(rf.Mode == 2 ? rf.Value.ToString() : "")}", null));
                    }
                    // GPS rescue settings are split under three headers, flight parameters,
                    // throttle and safety checks, all as raw rows.
                    fs.Add(("── GPS Rescue — 飞行参数 ──", "", Color.Parse("#22c55e")));
                    AddRawSetting("  gps_rescue_angle", cli, fs);
                    AddRawSetting("  gps_rescue_initial_climb", cli, fs);
                    AddRawSetting("  gps_rescue_return_altitude", cli, fs);
                    AddRawSetting("  gps_rescue_descent_distance", cli, fs);
                    AddRawSetting("  gps_rescue_ground_speed", cli, fs);
                    fs.Add(("── GPS Rescue — 油门 ──", "", Color.Parse("#f97316")));
                    // The throttle minimum, maximum and hover rows get their own header.
                    AddRawSetting("  gps_rescue_throttle_min", cli, fs);
                    AddRawSetting("  gps_rescue_throttle_max", cli, fs);
                    AddRawSetting("  gps_rescue_throttle_hover", cli, fs);
                    fs.Add(("── GPS Rescue — 安全检查 ──", "", Color.Parse("#ec4899")));
                    // The safety-check group is the last one, and it ends the Failsafe list.
                    AddRawSetting("  gps_rescue_min_sats", cli, fs);
                    AddRawSetting("  gps_rescue_sanity_checks", cli, fs);
                    AddRawSetting("  gps_rescue_altitude_mode", cli, fs);
                    AddRawSetting("  gps_rescue_ascend_rate", cli, fs);
                    AddRawSetting("  gps_rescue_descend_rate", cli, fs);
                    AddRawSetting("  gps_rescue_allow_arming_without_fix", cli, fs);
                    AddRawSetting("  gps_rescue_min_start_dist", cli, fs);
                    AddRawSetting("  gps_rescue_use_pitch", cli, fs);
                    return fs;

                default:
                    // Any section kind not matched above gets a new empty list, so callers receive
                    // no rows rather than an exception.
                    return new List<(string, string, Color?)>();
            }
        }
    }
}
