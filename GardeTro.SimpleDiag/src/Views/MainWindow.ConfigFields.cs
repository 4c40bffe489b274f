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
        /// Builds the rows shown for one settings section, in display order. Each tuple is (label,
        /// value text, colour). Group headers have an empty value and a colour; setting rows are
        /// indented with two spaces under them. Every branch returns a new list, never null, so
        /// callers can add to or bind the result without sharing state between sections.
        /// </summary>
        private static List<(string, string, Color?)> GetConfigFields(ConfigSectionType section, FlightCliConfig cli)
        {
            // Each case builds its list independently. A setting can therefore appear in more than
            // one section, and changing a label or row in one case leaves the others untouched.
            switch (section)
            {
                case ConfigSectionType.PID:
                    var p = new List<(string, string, Color?)>();
                    // A header row is written as ("── title ──", "", colour). The empty value and
                    // non-null colour are what separate it from a setting row, so keep both when
                    // adding new groups.
                    p.Add(("── P / I / D / F ──", "", Color.Parse("#00d4ff")));
                    // The two leading spaces indent setting rows under the header above them. Rows
                    // added without them will line up with the headers instead.
                    AddF("  P Roll", cli.P_Roll, p); AddF("  I Roll", cli.I_Roll, p); AddF("  D Roll", cli.D_Roll, p); AddF("  F Roll", cli.F_Roll, p);
                    AddF("  P Pitch", cli.P_Pitch, p); AddF("  I Pitch", cli.I_Pitch, p); AddF("  D Pitch", cli.D_Pitch, p); AddF("  F Pitch", cli.F_Pitch, p);
                    AddF("  P Yaw", cli.P_Yaw, p); AddF("  I Yaw", cli.I_Yaw, p); AddF("  D Yaw", cli.D_Yaw, p); AddF("  F Yaw", cli.F_Yaw, p);
                    p.Add(("── D-Min / D-Max ──", "", Color.Parse("#e0a030")));
                    AddF("  D_min Roll", cli.DMin_Roll, p); AddF("  D_min Pitch", cli.DMin_Pitch, p); AddF("  D_min Yaw", cli.DMin_Yaw, p);
                    AddF("  D_max Gain", cli.DMaxGain, p); AddF("  D_max Advance", cli.DMaxAdvance, p);
                    p.Add(("── 前馈 FF ──", "", Color.Parse("#a855f7")));
                    AddF("  FF Smooth", cli.FeedforwardSmoothFactor, p); AddF("  FF Jitter", cli.FeedforwardJitterFactor, p);
                    AddT("  FF Averaging", cli.FeedforwardAveraging, p); AddF("  FF Transition", cli.FeedforwardTransition, p);
                    AddF("  FF Boost", cli.FeedforwardBoost, p); AddF("  FF Max Rate Limit", cli.FeedforwardMaxRateLimit, p);
                    AddB("  smart_feedforward", cli, p);
                    p.Add(("── D-Term 滤波 ──", "", Color.Parse("#64748b")));
                    AddT("  LPF1 Type", cli.DtermLpf1Type, p); AddF("  LPF1 Static Hz", cli.DtermLpf1StaticHz, p);
                    // The dynamic LPF1 range is shown as one "min-max" text value rather than two
                    // rows. For example, a min of 75 and a max of 150 displays as "75-150".
                    AddT("  LPF1 Dyn", $"{cli.DtermLpf1DynMinHz}-{cli.DtermLpf1DynMaxHz}", p); AddF("  LPF1 Dyn Expo", cli.DtermLpf1DynExpo, p);
                    AddT("  LPF2 Type", cli.DtermLpf2Type, p); AddF("  LPF2 Static Hz", cli.DtermLpf2StaticHz, p);
                    AddF("  Notch Hz", cli.DtermNotchHz, p); AddF("  Notch Cutoff", cli.DtermNotchCutoff, p);
                    p.Add(("── I Term ──", "", Color.Parse("#f59e0b")));
                    AddT("  Relax", cli.ITermRelax, p); AddT("  Relax Type", cli.ITermRelaxType, p);
                    AddF("  Relax Cutoff", cli.ITermRelaxCutoff, p); AddF("  Windup", cli.ITermWindup, p); AddF("  Limit", cli.ITermLimit, p);
                    AddB("  iterm_rotation", cli, p);
                    p.Add(("── Pidsum / Yaw ──", "", Color.Parse("#f59e0b")));
                    AddF("  Pidsum Limit", cli.PidsumLimit, p); AddF("  Pidsum Limit Yaw", cli.PidsumLimitYaw, p); AddF("  Yaw Lowpass Hz", cli.YawLowpassHz, p);
                    p.Add(("── 抗重力 ──", "", Color.Parse("#22c55e")));
                    AddF("  Gain", cli.AntiGravityGain, p); AddF("  Cutoff Hz", cli.AntiGravityCutoffHz, p); AddF("  P Gain", cli.AntiGravityPGain, p);
                    p.Add(("── 加速率限制 ──", "", Color.Parse("#ef4444")));
                    AddF("  Limit", cli.AccLimit, p); AddF("  Limit Yaw", cli.AccLimitYaw, p);
                    p.Add(("── 油门 ──", "", Color.Parse("#06b6d4")));
                    AddF("  Throttle Boost", cli.ThrottleBoost, p); AddF("  Boost Cutoff", cli.ThrottleBoostCutoff, p);
                    AddB("  pid_at_min_throttle", cli, p);
                    p.Add(("── TPA ──", "", Color.Parse("#06b6d4")));
                    AddT("  Mode", cli.TpaMode, p); AddF("  Rate", cli.TpaRate, p); AddF("  Breakpoint", cli.TpaBreakpoint, p);
                    AddF("  Low Rate", cli.TpaLowRate, p); AddF("  Low Breakpoint", cli.TpaLowBreakpoint, p);
                    AddB("  tpa_low_always", cli, p);
                    p.Add(("── Crash 检测/恢复 ──", "", Color.Parse("#ef4444")));
                    AddF("  Dthreshold", cli.CrashDthreshold, p); AddF("  Gthreshold", cli.CrashGthreshold, p);
                    AddF("  Setpoint Thr", cli.CrashSetpointThreshold, p); AddF("  Time", cli.CrashTime, p);
                    AddF("  Delay", cli.CrashDelay, p); AddF("  Recovery Angle", cli.CrashRecoveryAngle, p);
                    AddF("  Recovery Rate", cli.CrashRecoveryRate, p); AddF("  Limit Yaw", cli.CrashLimitYaw, p);
                    AddB("  crash_recovery", cli, p);
                    p.Add(("── Acro Trainer ──", "", Color.Parse("#8b5cf6")));
                    AddF("  Angle Limit", cli.AcroTrainerAngleLimit, p); AddF("  Lookahead ms", cli.AcroTrainerLookaheadMs, p);
                    AddT("  Debug Axis", cli.AcroTrainerDebugAxis, p); AddF("  Gain", cli.AcroTrainerGain, p);
                    p.Add(("── Angle / Horizon ──", "", Color.Parse("#06b6d4")));
                    AddF("  Angle P Gain", cli.AnglePGain, p); AddF("  Angle FF", cli.AngleFeedforward, p);
                    AddF("  Angle FF Smooth ms", cli.AngleFeedforwardSmoothingMs, p); AddF("  Angle Limit", cli.AngleLimit, p);
                    AddF("  Angle Earth Ref", cli.AngleEarthRef, p); AddF("  Horizon Level Str", cli.HorizonLevelStrength, p);
                    AddF("  Horizon Limit Sticks", cli.HorizonLimitSticks, p); AddF("  Horizon Limit Deg", cli.HorizonLimitDegrees, p);
                    AddB("  horizon_ignore_sticks", cli, p); AddF("  Horizon Delay ms", cli.HorizonDelayMs, p);
                    p.Add(("── 绝对控制 ──", "", Color.Parse("#ec4899")));
                    AddF("  Gain", cli.AbsControlGain, p); AddF("  Limit", cli.AbsControlLimit, p);
                    AddF("  Error Limit", cli.AbsControlErrorLimit, p); AddF("  Cutoff", cli.AbsControlCutoff, p);
                    p.Add(("── 集成 Yaw ──", "", Color.Parse("#e0a030")));
                    AddB("  use_integrated_yaw", cli, p); AddF("  Relax", cli.IntegratedYawRelax, p);
                    p.Add(("── 电机 / 电压 ──", "", Color.Parse("#06b6d4")));
                    AddF("  Motor Output Limit", cli.MotorOutputLimit, p); AddF("  Auto Cell Count", cli.AutoProfileCellCount, p);
                    AddF("  Vbat Sag Comp", cli.VbatSagCompensation, p);
                    p.Add(("── Launch Control ──", "", Color.Parse("#22c55e")));
                    AddT("  Mode", cli.LaunchControlMode, p); AddB("  launch_trigger_allow_reset", cli, p);
                    AddF("  Trigger Thr%", cli.LaunchTriggerThrottlePercent, p); AddF("  Angle Limit", cli.LaunchAngleLimit, p);
                    AddF("  Gain", cli.LaunchControlGain, p);
                    p.Add(("── 推力线性化 ──", "", Color.Parse("#ec4899")));
                    AddF("  Thrust Linear", cli.ThrustLinear, p); AddF("  Transient Thr Lim", cli.TransientThrottleLimit, p);
                    p.Add(("── Dyn Idle ──", "", Color.Parse("#a855f7")));
                    AddF("  Min RPM", cli.DynIdleMinRpm, p); AddF("  P Gain", cli.DynIdlePGain, p); AddF("  I Gain", cli.DynIdleIGain, p);
                    AddF("  D Gain", cli.DynIdleDGain, p); AddF("  Max Increase", cli.DynIdleMaxIncrease, p); AddF("  Start Increase", cli.DynIdleStartIncrease, p);
                    p.Add(("── Level Race Mode ──", "", Color.Parse("#8b5cf6")));
                    AddB("  level_race_mode", cli, p);
                    p.Add(("── 简化 PID ──", "", Color.Parse("#8b5cf6")));
                    AddT("  Mode", cli.SimplifiedPidsMode, p); AddF("  Master Multiplier", cli.SimplifiedMasterMultiplier, p);
                    AddF("  I Gain", cli.SimplifiedIGain, p); AddF("  D Gain", cli.SimplifiedDGain, p); AddF("  PI Gain", cli.SimplifiedPiGain, p);
                    AddF("  Dmax Gain", cli.SimplifiedDmaxGain, p); AddF("  FF Gain", cli.SimplifiedFeedforwardGain, p);
                    AddF("  Pitch D Gain", cli.SimplifiedPitchDGain, p); AddF("  Pitch PI Gain", cli.SimplifiedPitchPiGain, p);
                    AddB("  simplified_dterm_filter", cli, p); AddF("  Dterm Filter Mult", cli.SimplifiedDtermFilterMultiplier, p);
                    p.Add(("── EZ Landing ──", "", Color.Parse("#22c55e")));
                    AddF("  Threshold", cli.EzLandingThreshold, p); AddF("  Limit", cli.EzLandingLimit, p); AddF("  Speed", cli.EzLandingSpeed, p);
                    return p;

                case ConfigSectionType.Rate:
                    var r = new List<(string, string, Color?)>();
                    // These two rows come before the first header, so they sit ungrouped at the
                    // top of the Rate list. Moving them below a header would place them inside
                    // that group.
                    ADd("Rates Type", cli.RatesType, r);
                    ADb("  quickrates_rc_expo", cli, r);
                    r.Add(("── RC Rate ──", "", Color.Parse("#00d4ff")));
                    ADr("  RC Rate Roll", cli.RollRcRate, r); ADr("  RC Rate Pitch", cli.PitchRcRate, r); ADr("  RC Rate Yaw", cli.YawRcRate, r);
                    r.Add(("── SuperRate ──", "", Color.Parse("#22c55e")));
                    ADr("  SRate Roll", cli.RollSRate, r); ADr("  SRate Pitch", cli.PitchSRate, r); ADr("  SRate Yaw", cli.YawSRate, r);
                    r.Add(("── Expo ──", "", Color.Parse("#f59e0b")));
                    ADr("  Expo Roll", cli.RollExpo, r); ADr("  Expo Pitch", cli.PitchExpo, r); ADr("  Expo Yaw", cli.YawExpo, r);
                    r.Add(("── 角速率限制 ──", "", Color.Parse("#ef4444")));
                    ADr("  Roll Rate Limit", cli.RollRateLimit, r); ADr("  Pitch Rate Limit", cli.PitchRateLimit, r); ADr("  Yaw Rate Limit", cli.YawRateLimit, r);
                    return r;

                case ConfigSectionType.Filter:
                    var fl = new List<(string, string, Color?)>();
                    // The Filter rows are read from this derived object rather than from cli
                    // directly. It is built once per call and reused for every row below.
                    var filt = CliConfigParser.ParseFilterConfig(cli);
                    fl.Add(("── 滤波系数 ──", "", Color.Parse("#00d4ff")));
                    // "F2" with the invariant culture always gives two decimals and a dot
                    // separator, whatever the user's locale. For example, 0.5 displays as "0.50",
                    // not "0,50".
                    AdFl("  Gyro Filter Coeff", filt.GyroFilterCoefficient.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), fl);
                    AdFl("  Dterm Filter Coeff", filt.DTermFilterCoefficient.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), fl);
                    fl.Add(("── 陀螺仪硬件LPF ──", "", Color.Parse("#6366f1")));
                    AdFi("  Gyro Hardware LPF", filt.GyroHardwareLpf, fl);
                    AdFi("  Gyro 32kHz HW LPF", filt.Gyro32kHzHardwareLpf, fl);
                    fl.Add(("── Gyro LPF1(静态 + 动态) ──", "", Color.Parse("#22c55e")));
                    AdFl("  LPF1 Type", filt.GyroLowpass1Type, fl); AdFi("  LPF1 Static Hz", filt.GyroLowpass1Hz, fl);
                    // Same "min-max" text form as the other range rows. For example, 250 and 500
                    // give "250-500".
                    AdFl("  LPF1 Dyn Range", $"{filt.GyroLowpass1DynMinHz}-{filt.GyroLowpass1DynMaxHz}", fl);
                    fl.Add(("── Gyro LPF2 ──", "", Color.Parse("#22c55e")));
                    AdFl("  LPF2 Type", filt.GyroLowpass2Type, fl); AdFi("  LPF2 Static Hz", filt.GyroLowpass2Hz, fl);
                    fl.Add(("── Gyro Notch 1 ──", "", Color.Parse("#f59e0b")));
                    AdFi("  Notch1 Hz", filt.GyroNotch1Hz, fl); AdFi("  Notch1 Cutoff", filt.GyroNotch1Cutoff, fl);
                    fl.Add(("── Gyro Notch 2 ──", "", Color.Parse("#f59e0b")));
                    AdFi("  Notch2 Hz", filt.GyroNotch2Hz, fl); AdFi("  Notch2 Cutoff", filt.GyroNotch2Cutoff, fl);
                    fl.Add(("── RPM 陷波 ──", "", Color.Parse("#64748b")));
                    AdFi("  RPM Notch Harmonics", filt.GyroRpmNotchHarmonics, fl); AdFi("  RPM Notch Min Hz", filt.GyroRpmNotchMinHz, fl);
                    fl.Add(("── 动态谐波陷波 ──", "", Color.Parse("#ef4444")));
                    AdFi("  Dyn Notch Count", filt.DynNotchCount, fl); AdFi("  Dyn Notch Q", filt.DynNotchQ, fl);
                    AdFl("  Dyn Notch Range", $"{filt.DynNotchMinHz}-{filt.DynNotchMaxHz}", fl);
                    // The single-value dynamic notch range is listed next to the min-max pair
                    // above, so both forms of the setting are visible together.
                    AdFi("  Dyn Notch Range(旧)", filt.DynNotchRange, fl); AdFi("  Dyn Notch Width%", filt.DynNotchWidthPercent, fl);
                    fl.Add(("── D-Term LPF1(静态 + 动态) ──", "", Color.Parse("#a855f7")));
                    AdFl("  Dterm LPF1 Type", filt.DtermLowpass1Type, fl); AdFi("  Dterm LPF1 Hz", filt.DtermLowpass1Hz, fl);
                    AdFl("  Dterm LPF1 Dyn Range", $"{filt.DtermLowpass1DynMinHz}-{filt.DtermLowpass1DynMaxHz}", fl);
                    AdFi("  Dterm LPF1 Dyn Expo", filt.DtermLowpass1DynExpo, fl);
                    fl.Add(("── D-Term LPF2 ──", "", Color.Parse("#a855f7")));
                    AdFl("  Dterm LPF2 Type", filt.DtermLowpass2Type, fl); AdFi("  Dterm LPF2 Hz", filt.DtermLowpass2Hz, fl);
                    fl.Add(("── D-Term Notch ──", "", Color.Parse("#ec4899")));
                    AdFi("  Dterm Notch Hz", filt.DtermNotchHz, fl); AdFi("  Dterm Notch Cutoff", filt.DtermNotchCutoff, fl);
                    fl.Add(("── Yaw 低通 ──", "", Color.Parse("#06b6d4")));
                    AdFi("  Yaw Lowpass Hz", filt.YawLowpassHz, fl);
                    fl.Add(("── 简化滤波器 ──", "", Color.Parse("#8b5cf6")));
                    // These switch rows take cli, not filt, while the multiplier rows beside them
                    // read the derived filter object.
                    AdFb("  simplified_gyro_filter", cli, fl); AdFi("  Simplified Gyro Mult", filt.SimplifiedGyroFilterMultiplier, fl);
                    AdFb("  simplified_dterm_filter", cli, fl); AdFi("  Simplified Dterm Mult", filt.SimplifiedDtermFilterMultiplier, fl);
                    fl.Add(("── 陀螺仪高级 ──", "", Color.Parse("#e0a030")));
                    AdFi("  Gyro Sync Denom", filt.GyroSyncDenom, fl); AdFb("  gyro_use_32khz", cli, fl); AdFb("  gyro_high_fsr", cli, fl);
                    return fl;

                case ConfigSectionType.Master:
                    var m = new List<(string, string, Color?)>();
                    // As in the Rate section, these first two rows come before any header and show
                    // ungrouped at the top.
                    AdMf("  gyro_filter_coefficient", cli, m);
                    AdMf("  dterm_filter_coefficient", cli, m);
                    m.Add(("── 陀螺仪硬件LPF ──", "", Color.Parse("#00d4ff")));
                    AdMf("  gyro_hardware_lpf", cli, m);
                    AdMf("  gyro_32khz_hardware_lpf", cli, m);
                    m.Add(("── Gyro LPF1 ──", "", Color.Parse("#22c55e")));
                    AdMf("  gyro_lpf_type", cli, m);
                    AdMf("  gyro_lowpass_hz", cli, m);
                    // The Master section lists a setting by its CLI name and, right after it, the
                    // matching parsed property. The same quantity can therefore appear twice, once
                    // per source.
                    AdMi("  Static Hz", cli.GyroLpf1StaticHz, m);
                    AdMt("  Dyn Range", $"{cli.GyroLpf1DynMinHz}-{cli.GyroLpf1DynMaxHz}", m);
                    m.Add(("── Gyro LPF2 ──", "", Color.Parse("#22c55e")));
                    AdMf("  gyro_lowpass2_type", cli, m);
                    AdMi("  Static Hz2", cli.GyroLpf2StaticHz, m);
                    m.Add(("── Gyro Notch ──", "", Color.Parse("#f59e0b")));
                    AdMf("  gyro_notch_hz", cli, m);
                    AdMf("  gyro_notch_cutoff", cli, m);
                    AdMf("  gyro_notch2_hz", cli, m);
                    AdMf("  gyro_notch2_cutoff", cli, m);
                    m.Add(("── DTerm LPF ──", "", Color.Parse("#a855f7")));
                    AdMf("  dterm_lowpass_hz", cli, m);
                    AdMf("  dterm_lowpass_type", cli, m);
                    AdMi("  Dterm LPF1 Hz", cli.DtermLpf1StaticHz, m);
                    AdMi("  Dterm LPF2 Hz", cli.DtermLpf2StaticHz, m);
                    AdMf("  dterm_lowpass2_hz", cli, m);
                    AdMf("  dterm_lowpass2_type", cli, m);
                    AdMf("  dterm_lowpass_dyn_min_hz", cli, m);
                    AdMf("  dterm_lowpass_dyn_max_hz", cli, m);
                    m.Add(("── DTerm Notch ──", "", Color.Parse("#a855f7")));
                    AdMf("  dterm_notch_hz", cli, m);
                    AdMf("  dterm_notch_cutoff", cli, m);
                    m.Add(("── 动态陷波器 ──", "", Color.Parse("#ef4444")));
                    // Count and Q share one row. For example, a count of 3 and a Q of 300 display
                    // as "3 / Q=300".
                    AdMt("  Count/Q", $"{cli.DynNotchCount} / Q={cli.DynNotchQ}", m);
                    AdMt("  Range Hz", $"{cli.DynNotchMinHz}-{cli.DynNotchMaxHz}", m);
                    AdMf("  dyn_notch_range", cli, m);
                    AdMf("  dyn_notch_width_percent", cli, m);
                    AdMf("  dyn_lpf_curve_expo", cli, m);
                    m.Add(("── RPM 滤波器 ──", "", Color.Parse("#64748b")));
                    AdMf("  gyro_rpm_filter_count", cli, m);
                    AdMf("  gyro_rpm_filter_min_hz", cli, m);
                    AdMf("  gyro_rpm_filter_harmonic_freq", cli, m);
                    m.Add(("── Yaw 滤波器 ──", "", Color.Parse("#ec4899")));
                    AdMb("  yaw_lowspeed_filter", cli, m);
                    AdMf("  yaw_lowspeed_filter_type", cli, m);
                    AdMf("  yaw_lpf_cutoff", cli, m);
                    AdMf("  yaw_lpf_static_hz", cli, m);
                    m.Add(("── 陀螺仪高级 ──", "", Color.Parse("#8b5cf6")));
                    AdMf("  pid_process_denom", cli, m);
                    AdMf("  gyro_sync_denom", cli, m);
                    AdMb("  gyro_use_32khz", cli, m);
                    AdMb("  gyro_high_fsr", cli, m);
                    AdMf("  gyro_calib_duration", cli, m);
                    AdMf("  gyro_offset_yaw", cli, m);
                    AdMf("  gyro_movement_calib_threshold", cli, m);
                    m.Add(("── 电机参数 ──", "", Color.Parse("#06b6d4")));
                    AdMt("  Motor Protocol", cli.MotorPwmProtocol, m);
                    AdMi("  Motor Poles", cli.MotorPoles, m);
                    AdMi("  DShot Idle", cli.DshotIdleValue, m);
                    AdMb("  dshot_bidir", cli, m);
                    AdMb("  yaw_motors_reversed", cli, m);
                    // min_throttle, max_throttle and min_command also appear in the Receiver
                    // section. The two lists are built separately, so each must be edited on its
                    // own.
                    AdMf("  min_throttle", cli, m);
                    AdMf("  max_throttle", cli, m);
                    AdMf("  min_command", cli, m);
                    AdMf("  use_unsynced_pwm", cli, m);
                    AdMf("  motor_pwm_rate", cli, m);
                    AdMf("  motor_idle", cli, m);
                    m.Add(("── 电池参数 ──", "", Color.Parse("#22c55e")));
                    AdMi("  VBat Max Cell", cli.VbatMaxCellVoltage, m);
                    AdMi("  VBat Warn Cell", cli.VbatWarningCellVoltage, m);
                    AdMi("  VBat Scale", cli.VbatScale, m);
                    m.Add(("── 板子对齐 / 解锁 ──", "", Color.Parse("#f59e0b")));
                    AdMf("  align_board_roll", cli, m);
                    AdMf("  align_board_pitch", cli, m);
                    AdMf("  align_board_yaw", cli, m);
                    AdMf("  auto_disarm_delay", cli, m);
                    AdMb("  disarm_kill_switch", cli, m);
                    AdMb("  gyro_cal_on_first_arm", cli, m);
                    AdMi("  Small Angle", cli.SmallAngle, m);
                    AdMt("  Debug Mode", cli.DebugMode, m);
                    AdMf("  loop_time", cli, m);
                    AdMf("  mixer", cli, m);
                    AdMb("  reverse_motor_dir", cli, m);
                    AdMi("  Dyn Idle Min RPM", cli.DynIdleMinRpm, m);
                    return m;

                case ConfigSectionType.AuxChannels:
                    // Switch modes are listed without headers, so every row has a null colour.
                    // Index is shown one-based: Index 0 appears as "Aux1". An empty AuxChannels
                    // list gives an empty result.
                    return cli.AuxChannels.Select(a => (
                        $"Aux{a.Index + 1}: {a.ModeName}",
                        $"{a.ChannelName} [{a.RangeLow}-{a.RangeHigh}]",
                        (Color?)null
                    )).Take(20).ToList();

                case ConfigSectionType.Receiver:
                    var rx = new List<(string, string, Color?)>();
                    rx.Add(("── 接收机协议 ──", "", Color.Parse("#00d4ff")));
                    AdRv("  serialrx_provider", cli, rx);
                    AdRv("  rx_provider", cli, rx);
                    AdRv("  rx_spi_protocol", cli, rx);
                    AdRv("  rx_spi_id", cli, rx);
                    rx.Add(("── 通道映射 ──", "", Color.Parse("#22c55e")));
                    AdRv("  rc_map", cli, rx);
                    AdRv("  rx_map", cli, rx);
                    rx.Add(("── RC 脉宽范围 ──", "", Color.Parse("#f59e0b")));
                    AdRv("  mid_rc", cli, rx);
                    AdRv("  rx_min_usec", cli, rx);
                    AdRv("  rx_max_usec", cli, rx);
                    // The throttle and command rows repeat those in the Master section, so the
                    // receiver view shows them next to the pulse-width limits.
                    AdRv("  min_throttle", cli, rx);
                    AdRv("  max_throttle", cli, rx);
                    AdRv("  min_command", cli, rx);
                    rx.Add(("── RSSI ──", "", Color.Parse("#a855f7")));
                    AdRv("  rssi_channel", cli, rx);
                    AdRv("  rssi_offset", cli, rx);
                    AdRv("  rssi_scale", cli, rx);
                    AdRv("  rsi_type", cli, rx);
                    rx.Add(("── 遥测 ──", "", Color.Parse("#64748b")));
                    AdRv("  telemetry_baudrate", cli, rx);
                    AdBv("  telemetry_reinverted", cli, rx);
                    rx.Add(("── ELRS 绑定 ──", "", Color.Parse("#ec4899")));
                    AdRv("  elrs_bind_phrase", cli, rx);
                    AdRv("  elrs_uid", cli, rx);
                    rx.Add(("── 接收机特性 ──", "", Color.Parse("#8b5cf6")));
                    AdRv("  spektrum_sat_bind", cli, rx);
                    AdBv("  serial_mode", cli, rx);
                    AdRv("  nlc_mode", cli, rx);
                    AdRv("  nlc_deadband", cli, rx);
                    return rx;

                case ConfigSectionType.OSD:
                    var o = new List<(string, string, Color?)>();
                    o.Add(("── OSD 基础设置 ──", "", Color.Parse("#00d4ff")));
                    AdOb("  osd_enabled", cli, o);
                    AdOv("  units", cli, o);
                    AdOv("  time_format", cli, o);
                    AdOv("  video_format", cli, o);
                    o.Add(("── VBAT / 电压 ──", "", Color.Parse("#22c55e")));
                    AdOv("  osd_vbat_warn", cli, o);
                    AdOv("  osd_vbat_critical", cli, o);
                    AdOv("  vbat_precision", cli, o);
                    AdOv("  amperage_unit", cli, o);
                    o.Add(("── 高度 / 距离 ──", "", Color.Parse("#f59e0b")));
                    AdOv("  max_altitude", cli, o);
                    AdOv("  distance_alarm", cli, o);
                    o.Add(("── RSSI 告警 ──", "", Color.Parse("#a855f7")));
                    AdOv("  rssi_alarm", cli, o);
                    AdOv("  rssi_value_mode", cli, o);
                    o.Add(("── 容量告警 ──", "", Color.Parse("#ec4899")));
                    AdOv("  capacity_alert", cli, o);
                    AdOv("  link_quality_alert", cli, o);
                    o.Add(("── 计时器 ──", "", Color.Parse("#06b6d4")));
                    AdOv("  timer_1_mode", cli, o);
                    AdOv("  timer_2_mode", cli, o);
                    AdOv("  timer_1_precision", cli, o);
                    AdOv("  timer_2_precision", cli, o);
                    o.Add(("── 飞行统计 ──", "", Color.Parse("#8b5cf6")));
                    AdOv("  total_flight_seconds", cli, o);
                    AdOv("  last_flight_seconds", cli, o);
                    AdOv("  flight_counter", cli, o);
                    AdOv("  battery_counter", cli, o);
                    o.Add(("── 告警开关 ──", "", Color.Parse("#ef4444")));
                    AdOb("  osd_low_alarm_enabled", cli, o);
                    AdOb("  osd_critical_alarm_enabled", cli, o);
                    AdOb("  rssi_alarm_enabled", cli, o);
                    AdOb("  altitude_alarm_enabled", cli, o);
                    AdOb("  takeoff_alarm_enabled", cli, o);
                    AdOb("  landing_alarm_enabled", cli, o);
                    AdOb("  esc_error_alarm_enabled", cli, o);
                    AdOb("  esc_temp_alarm_enabled", cli, o);
                    AdOb("  failsafe_alarm_enabled", cli, o);
                    AdOb("  battery_counter_alarm_enabled", cli, o);
                    AdOb("  gps_status_alarm_enabled", cli, o);
                    AdOb("  gps_sats_alarm_enabled", cli, o);
                    return o;

                case ConfigSectionType.Failsafe:
                    var fs = new List<(string, string, Color?)>();
                    fs.Add(("── Stage 1 — 保护时间 ──", "", Color.Parse("#00d4ff")));
                    AdFs("  failsafe_delay", cli, fs);
                    fs.Add(("── Stage 1 — 脉冲范围 ──", "", Color.Parse("#06b6d4")));
                    // rx_min_usec and rx_max_usec also appear in the Receiver section. They are
                    // repeated here beside the other stage 1 settings.
                    AdFs("  rx_min_usec", cli, fs);
                    AdFs("  rx_max_usec", cli, fs);
                    fs.Add(("── Stage 2 — 失控处理 ──", "", Color.Parse("#f59e0b")));
                    AdFs("  failsafe_throttle", cli, fs);
                    AdFs("  failsafe_off_delay", cli, fs);
                    AdFs("  failsafe_throttle_low_delay", cli, fs);
                    AdFs("  failsafe_stage_2_delay", cli, fs);
                    AdFs("  failsafe_stage_2_throttle", cli, fs);
                    fs.Add(("── 开关模式 ──", "", Color.Parse("#a855f7")));
                    AdFs("  failsafe_switch_mode", cli, fs);
                    AdFs("  failsafe_procedure", cli, fs);
                    fs.Add(("── 通道回退 (rxfail) ──", "", Color.Parse("#ef4444")));
                    // The count row shows the full number of rxfail entries, but the loop below
                    // lists at most eight. With 12 entries, this row shows 12 and only the first 8
                    // channels follow.
                    AdFsi("  rxfail 通道数", cli.RxFailChannels.Count, fs);
                    foreach (var rf in cli.RxFailChannels.Take(8))
                    {
                        // The stored value is appended only when Mode equals 2. For any other mode
                        // the value text is the mode name followed by a trailing space. For
                        // example, Mode 2 with Value 1500 gives "<ModeName> 1500". These child
                        // rows use four spaces and a null colour, which sets them apart from both
                        // headers and the two-space rows.
                        fs.Add(($"    {rf.ChannelName}", $"{rf.ModeName} {(rf.Mode == 2 ? rf.Value.ToString() : "")}", null));
                    }
                    fs.Add(("── GPS Rescue — 飞行参数 ──", "", Color.Parse("#22c55e")));
                    AdFs("  gps_rescue_angle", cli, fs);
                    AdFs("  gps_rescue_initial_climb", cli, fs);
                    AdFs("  gps_rescue_return_altitude", cli, fs);
                    AdFs("  gps_rescue_descent_distance", cli, fs);
                    AdFs("  gps_rescue_ground_speed", cli, fs);
                    fs.Add(("── GPS Rescue — 油门 ──", "", Color.Parse("#f97316")));
                    AdFs("  gps_rescue_throttle_min", cli, fs);
                    AdFs("  gps_rescue_throttle_max", cli, fs);
                    AdFs("  gps_rescue_throttle_hover", cli, fs);
                    fs.Add(("── GPS Rescue — 安全检查 ──", "", Color.Parse("#ec4899")));
                    AdFs("  gps_rescue_min_sats", cli, fs);
                    AdFs("  gps_rescue_sanity_checks", cli, fs);
                    AdFs("  gps_rescue_altitude_mode", cli, fs);
                    AdFs("  gps_rescue_ascend_rate", cli, fs);
                    AdFs("  gps_rescue_descend_rate", cli, fs);
                    AdFsb("  gps_rescue_allow_arming_without_fix", cli, fs);
                    AdFs("  gps_rescue_min_start_dist", cli, fs);
                    AdFsb("  gps_rescue_use_pitch", cli, fs);
                    return fs;

                // Any section not handled above produces an empty list instead of throwing, so the
                // caller shows no rows for it.
                default:
                    return new List<(string, string, Color?)>();
            }
        }
    }
}
