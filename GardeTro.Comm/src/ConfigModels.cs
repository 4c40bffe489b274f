using System.Collections.Generic;
using System.Text;
using GardeTro.Comm.bfconfig;

namespace GardeTro.Comm;

/// <summary>
/// PID 配置领域模型 (Domain Model，与 MSP struct 一一对齐)。
/// </summary>
public class PIDConfig
{
    public string ProfileName { get; set; }
    /// <summary>
    /// This index is not part of the ToCliCommands output; profile selection happens outside this
    /// class.
    /// </summary>
    public int ProfileIndex { get; set; }

    public int P_Roll { get; set; }
    public int I_Roll { get; set; }
    public int D_Roll { get; set; }
    public int F_Roll { get; set; }
    public int P_Pitch { get; set; }
    public int I_Pitch { get; set; }
    public int D_Pitch { get; set; }
    public int F_Pitch { get; set; }
    public int P_Yaw { get; set; }
    public int I_Yaw { get; set; }
    public int D_Yaw { get; set; }
    public int F_Yaw { get; set; }

    /// <summary>D-Term Min per axis (0 = disabled).</summary>
    public int DMin_Roll { get; set; }
    public int DMin_Pitch { get; set; }
    public int DMin_Yaw { get; set; }

    public int DMaxGain { get; set; }
    public int DMaxAdvance { get; set; }

    /// <summary>Feedforward max rate limit percentage (0-100%, default 90).</summary>
    public int FeedforwardMaxRateLimit { get; set; }
    /// <summary>Feedforward smooth factor (0-200, default 75).</summary>
    public int FeedforwardSmoothFactor { get; set; }
    /// <summary>Feedforward jitter factor (0-40, default 7).</summary>
    public int FeedforwardJitterFactor { get; set; }
    /// <summary>Feedforward averaging: Off, 2_Point, 3_Point, 4_Point.</summary>
    public FeedforwardAveragingType FeedforwardAveraging { get; set; }
    /// <summary>Feedforward transition factor (0-100, default 0).</summary>
    public int FeedforwardTransition { get; set; }
    /// <summary>Feedforward boost factor.</summary>
    public int FeedforwardBoost { get; set; }
    /// <summary>D-term filter 1 type: PT1, BIQUAD, PT2, PT3.</summary>
    public FilterType DtermLpf1Type { get; set; }
    /// <summary>D-term LPF 1: static cutoff in Hz.</summary>
    public int DtermLpf1StaticHz { get; set; }
    /// <summary>D-term LPF 1: dynamic min Hz.</summary>
    public int DtermLpf1DynMinHz { get; set; }
    /// <summary>D-term LPF 1: dynamic max Hz.</summary>
    public int DtermLpf1DynMaxHz { get; set; }
    /// <summary>D-term LPF 1: dynamic expo.</summary>
    public int DtermLpf1DynExpo { get; set; }
    /// <summary>D-term filter 2 type: PT1, BIQUAD, PT2, PT3.</summary>
    public FilterType DtermLpf2Type { get; set; }
    /// <summary>D-term LPF 2: static cutoff in Hz.</summary>
    public int DtermLpf2StaticHz { get; set; }
    /// <summary>D-term notch filter center frequency in Hz.</summary>
    public int DtermNotchHz { get; set; }
    /// <summary>D-term notch filter cutoff frequency in Hz.</summary>
    public int DtermNotchCutoff { get; set; }
    /// <summary>I-term relax mode: RP or RPY.</summary>
    public ITermRelaxMode ITermRelax { get; set; }
    /// <summary>I-term relax cutoff type: SetPoint or Gyro.</summary>
    public ITermRelaxCutoffType ITermRelaxType { get; set; }
    /// <summary>I-term relax cutoff in Hz.</summary>
    public int ITermRelaxCutoff { get; set; }
    /// <summary>Anti-windup limit for I-term accumulator (%).</summary>
    public int ITermWindup { get; set; }
    /// <summary>I-term limit for I-term accumulator.</summary>
    public int ITermLimit { get; set; }
    /// <summary>PID sum limit for roll/pitch axes.</summary>
    public int PidsumLimit { get; set; }
    /// <summary>PID sum limit for yaw axis.</summary>
    public int PidsumLimitYaw { get; set; }
    /// <summary>Yaw lowpass hz (0 = disabled).</summary>
    public int YawLowpassHz { get; set; }
    /// <summary>Anti-gravity gain.</summary>
    public int AntiGravityGain { get; set; }
    /// <summary>Anti-gravity cutoff Hz.</summary>
    public int AntiGravityCutoffHz { get; set; }
    /// <summary>Anti-gravity P gain.</summary>
    public int AntiGravityPGain { get; set; }
    /// <summary>Acceleration limit for yaw axis (0 = disabled).</summary>
    public int AccLimitYaw { get; set; }
    /// <summary>Acceleration limit for roll/pitch (0 = disabled).</summary>
    public int AccLimit { get; set; }
    /// <summary>Crash detection D-term threshold.</summary>
    public int CrashDthreshold { get; set; }
    /// <summary>Crash detection gyro threshold.</summary>
    public int CrashGthreshold { get; set; }
    /// <summary>Crash detection setpoint threshold.</summary>
    public int CrashSetpointThreshold { get; set; }
    /// <summary>Crash detection time window in ms.</summary>
    public int CrashTime { get; set; }
    /// <summary>Crash detection delay in ms.</summary>
    public int CrashDelay { get; set; }
    /// <summary>Crash recovery angle in degrees.</summary>
    public int CrashRecoveryAngle { get; set; }
    /// <summary>Crash recovery rate in deg/s.</summary>
    public int CrashRecoveryRate { get; set; }
    /// <summary>Crash recovery yaw limit.</summary>
    public int CrashLimitYaw { get; set; }
    /// <summary>Enable crash recovery.</summary>
    public bool CrashRecovery { get; set; }
    /// <summary>Enable iterm rotation. Default false.</summary>
    public bool ITermRotation { get; set; }
    /// <summary>Throttle boost for quick throttle response.</summary>
    public int ThrottleBoost { get; set; }
    /// <summary>Throttle boost cutoff frequency.</summary>
    public int ThrottleBoostCutoff { get; set; }
    /// <summary>Enable PIDs at minimum throttle.</summary>
    public bool PidAtMinThrottle { get; set; }
    /// <summary>Acro Trainer angle limit in degrees.</summary>
    public int AcroTrainerAngleLimit { get; set; }
    /// <summary>Acro Trainer lookahead time in ms.</summary>
    public int AcroTrainerLookaheadMs { get; set; }
    /// <summary>Acro Trainer debug axis (ROLL, PITCH, YAW).</summary>
    public AcroTrainerDebugAxis AcroTrainerDebugAxis { get; set; }
    /// <summary>Acro Trainer gain.</summary>
    public int AcroTrainerGain { get; set; }
    /// <summary>Angle mode P gain.</summary>
    public int AnglePGain { get; set; }
    /// <summary>Angle mode feedforward.</summary>
    public int AngleFeedforward { get; set; }
    /// <summary>Angle mode feedforward smoothing time (ms).</summary>
    public int AngleFeedforwardSmoothingMs { get; set; }
    /// <summary>Angle limit (deg).</summary>
    public int AngleLimit { get; set; }
    /// <summary>Angle earth ref.</summary>
    public int AngleEarthRef { get; set; }
    /// <summary>Horizon level strength.</summary>
    public int HorizonLevelStrength { get; set; }
    /// <summary>Horizon stick limit.</summary>
    public int HorizonLimitSticks { get; set; }
    /// <summary>Horizon mode limit in degrees.</summary>
    public int HorizonLimitDegrees { get; set; }
    /// <summary>Horizon ignore sticks.</summary>
    public bool HorizonIgnoreSticks { get; set; }
    /// <summary>Horizon delay (ms).</summary>
    public int HorizonDelayMs { get; set; }
    /// <summary>Absolute control gain.</summary>
    public int AbsControlGain { get; set; }
    /// <summary>Absolute control limit.</summary>
    public int AbsControlLimit { get; set; }
    /// <summary>Absolute control error limit.</summary>
    public int AbsControlErrorLimit { get; set; }
    /// <summary>Absolute control cutoff frequency (Hz).</summary>
    public int AbsControlCutoff { get; set; }
    /// <summary>Use integrated yaw (0/1).</summary>
    public bool UseIntegratedYaw { get; set; }
    /// <summary>Integrated yaw relax.</summary>
    public int IntegratedYawRelax { get; set; }
    /// <summary>Motor output limit.</summary>
    public int MotorOutputLimit { get; set; }
    /// <summary>Auto profile cell count.</summary>
    public int AutoProfileCellCount { get; set; }
    /// <summary>Vbat sag compensation in percent (0=disabled).</summary>
    public int VbatSagCompensation { get; set; }
    /// <summary>Launch control mode.</summary>
    public LaunchControlMode LaunchControlMode { get; set; }
    /// <summary>Allow launch control reset (0/1).</summary>
    public bool LaunchTriggerAllowReset { get; set; }
    /// <summary>Launch control throttle trigger percentage.</summary>
    public int LaunchTriggerThrottlePercent { get; set; }
    /// <summary>Launch control angle limit.</summary>
    public int LaunchAngleLimit { get; set; }
    /// <summary>Launch control gain.</summary>
    public int LaunchControlGain { get; set; }
    /// <summary>Thrust linearization factor.</summary>
    public int ThrustLinear { get; set; }
    /// <summary>Transient throttle limit (percent).</summary>
    public int TransientThrottleLimit { get; set; }
    /// <summary>Dynamic idle minimum RPM.</summary>
    public int DynIdleMinRpm { get; set; }
    /// <summary>Dynamic idle PID P gain.</summary>
    public int DynIdlePGain { get; set; }
    /// <summary>Dynamic idle PID I gain.</summary>
    public int DynIdleIGain { get; set; }
    /// <summary>Dynamic idle PID D gain.</summary>
    public int DynIdleDGain { get; set; }
    /// <summary>Dynamic idle maximum increase.</summary>
    public int DynIdleMaxIncrease { get; set; }
    /// <summary>Dynamic idle start increase.</summary>
    public int DynIdleStartIncrease { get; set; }
    /// <summary>Level race mode enable.</summary>
    public bool LevelRaceMode { get; set; }
    /// <summary>Simplified PIDs mode.</summary>
    public SimplifiedPidsMode SimplifiedPidsMode { get; set; }
    /// <summary>Simplified master multiplier.</summary>
    public int SimplifiedMasterMultiplier { get; set; }
    /// <summary>Simplified I gain.</summary>
    public int SimplifiedIGain { get; set; }
    /// <summary>Simplified D gain.</summary>
    public int SimplifiedDGain { get; set; }
    /// <summary>Simplified PI gain.</summary>
    public int SimplifiedPiGain { get; set; }
    /// <summary>Simplified D-max gain.</summary>
    public int SimplifiedDmaxGain { get; set; }
    /// <summary>Simplified feedforward gain.</summary>
    public int SimplifiedFeedforwardGain { get; set; }
    /// <summary>Simplified pitch D gain.</summary>
    public int SimplifiedPitchDGain { get; set; }
    /// <summary>Simplified pitch PI gain.</summary>
    public int SimplifiedPitchPiGain { get; set; }
    /// <summary>Simplified D-term filter enable/disable.</summary>
    public bool SimplifiedDtermFilter { get; set; }
    /// <summary>Simplified D-term filter multiplier.</summary>
    public int SimplifiedDtermFilterMultiplier { get; set; }
    /// <summary>TPA mode.</summary>
    public TpaMode TpaMode { get; set; }
    /// <summary>TPA rate percentage.</summary>
    public int TpaRate { get; set; }
    /// <summary>TPA throttle breakpoint (CLI writes tpa_breakpoint).</summary>
    public int TpaBreakpoint { get; set; }
    /// <summary>TPA low rate percentage.</summary>
    public int TpaLowRate { get; set; }
    /// <summary>TPA low breakpoint (same encoding as TpaBreakpoint).</summary>
    public int TpaLowBreakpoint { get; set; }
    /// <summary>Enable low-throttle TPA.</summary>
    public bool TpaLowAlways { get; set; }
    /// <summary>Throttle limit percentage. Default: 100</summary>
    public int ThrottleLimitPercent { get; set; } = 100;
    /// <summary>Throttle limit type</summary>
    public int ThrottleLimitType { get; set; }
    /// <summary>Ez landing threshold</summary>
    public int EzLandingThreshold { get; set; }
    /// <summary>Ez landing limit</summary>
    public int EzLandingLimit { get; set; }
    /// <summary>Ez landing speed</summary>
    public int EzLandingSpeed { get; set; }

    /// <summary>
    /// Returns CLI 'set' commands required to apply this config in a profile context.
    /// </summary>
    public string ToCliCommands()
    {
        // Each AddSet call appends one command through AppendLine, so the text holds one command
        // per line, ending with Environment.NewLine. The line ending depends on the platform the
        // tool runs on. The script contains no profile selection command, and ProfileName and
        // ProfileIndex are never written. The caller must put the controller in the right profile
        // before sending these lines, or they land in whatever profile is active.
        var sb = new StringBuilder();
        AddSet(sb, "dterm_lpf1_dyn_min_hz", DtermLpf1DynMinHz);
        AddSet(sb, "dterm_lpf1_dyn_max_hz", DtermLpf1DynMaxHz);
        AddSet(sb, "dterm_lpf1_dyn_expo", DtermLpf1DynExpo);
        // Enum settings are written as the enum member's name via ToString(). Renaming a member of
        // FilterType, ITermRelaxMode, TpaMode or the other enums used here changes the command
        // text sent to the controller.
        AddSet(sb, "dterm_lpf1_type", DtermLpf1Type.ToString());
        AddSet(sb, "dterm_lpf1_static_hz", DtermLpf1StaticHz);
        AddSet(sb, "dterm_lpf2_type", DtermLpf2Type.ToString());
        AddSet(sb, "dterm_lpf2_static_hz", DtermLpf2StaticHz);
        AddSet(sb, "dterm_notch_hz", DtermNotchHz);
        AddSet(sb, "dterm_notch_cutoff", DtermNotchCutoff);
        AddSet(sb, "vbat_sag_compensation", VbatSagCompensation);
        AddSet(sb, "pid_at_min_throttle", PidAtMinThrottle);
        AddSet(sb, "anti_gravity_gain", AntiGravityGain);
        AddSet(sb, "anti_gravity_cutoff_hz", AntiGravityCutoffHz);
        AddSet(sb, "anti_gravity_p_gain", AntiGravityPGain);
        AddSet(sb, "acc_limit_yaw", AccLimitYaw);
        AddSet(sb, "acc_limit", AccLimit);
        AddSet(sb, "crash_dthreshold", CrashDthreshold);
        AddSet(sb, "crash_gthreshold", CrashGthreshold);
        AddSet(sb, "crash_setpoint_threshold", CrashSetpointThreshold);
        AddSet(sb, "crash_time", CrashTime);
        AddSet(sb, "crash_delay", CrashDelay);
        AddSet(sb, "crash_recovery_angle", CrashRecoveryAngle);
        AddSet(sb, "crash_recovery_rate", CrashRecoveryRate);
        AddSet(sb, "crash_limit_yaw", CrashLimitYaw);
        AddSet(sb, "crash_recovery", CrashRecovery);
        AddSet(sb, "iterm_rotation", ITermRotation);
        AddSet(sb, "iterm_relax", ITermRelax.ToString());
        AddSet(sb, "iterm_relax_type", ITermRelaxType.ToString());
        AddSet(sb, "iterm_relax_cutoff", ITermRelaxCutoff);
        AddSet(sb, "iterm_windup", ITermWindup);
        AddSet(sb, "iterm_limit", ITermLimit);
        AddSet(sb, "pidsum_limit", PidsumLimit);
        AddSet(sb, "pidsum_limit_yaw", PidsumLimitYaw);
        AddSet(sb, "yaw_lowpass_hz", YawLowpassHz);
        AddSet(sb, "throttle_boost", ThrottleBoost);
        AddSet(sb, "throttle_boost_cutoff", ThrottleBoostCutoff);
        AddSet(sb, "acro_trainer_angle_limit", AcroTrainerAngleLimit);
        AddSet(sb, "acro_trainer_lookahead_ms", AcroTrainerLookaheadMs);
        AddSet(sb, "acro_trainer_debug_axis", AcroTrainerDebugAxis.ToString());
        AddSet(sb, "acro_trainer_gain", AcroTrainerGain);
        AddSet(sb, "p_pitch", P_Pitch);
        AddSet(sb, "i_pitch", I_Pitch);
        AddSet(sb, "d_pitch", D_Pitch);
        AddSet(sb, "f_pitch", F_Pitch);
        AddSet(sb, "p_roll", P_Roll);
        AddSet(sb, "i_roll", I_Roll);
        AddSet(sb, "d_roll", D_Roll);
        AddSet(sb, "f_roll", F_Roll);
        AddSet(sb, "p_yaw", P_Yaw);
        AddSet(sb, "i_yaw", I_Yaw);
        AddSet(sb, "d_yaw", D_Yaw);
        AddSet(sb, "f_yaw", F_Yaw);
        AddSet(sb, "angle_p_gain", AnglePGain);
        AddSet(sb, "angle_feedforward", AngleFeedforward);
        AddSet(sb, "angle_feedforward_smoothing_ms", AngleFeedforwardSmoothingMs);
        AddSet(sb, "angle_limit", AngleLimit);
        AddSet(sb, "angle_earth_ref", AngleEarthRef);
        AddSet(sb, "horizon_level_strength", HorizonLevelStrength);
        AddSet(sb, "horizon_limit_sticks", HorizonLimitSticks);
        AddSet(sb, "horizon_limit_degrees", HorizonLimitDegrees);
        AddSet(sb, "horizon_ignore_sticks", HorizonIgnoreSticks);
        AddSet(sb, "horizon_delay_ms", HorizonDelayMs);
        AddSet(sb, "abs_control_gain", AbsControlGain);
        AddSet(sb, "abs_control_limit", AbsControlLimit);
        AddSet(sb, "abs_control_error_limit", AbsControlErrorLimit);
        AddSet(sb, "abs_control_cutoff", AbsControlCutoff);
        AddSet(sb, "use_integrated_yaw", UseIntegratedYaw);
        AddSet(sb, "integrated_yaw_relax", IntegratedYawRelax);
        AddSet(sb, "d_min_roll", DMin_Roll);
        AddSet(sb, "d_min_pitch", DMin_Pitch);
        AddSet(sb, "d_min_yaw", DMin_Yaw);
        AddSet(sb, "d_max_gain", DMaxGain);
        AddSet(sb, "d_max_advance", DMaxAdvance);
        AddSet(sb, "motor_output_limit", MotorOutputLimit);
        AddSet(sb, "auto_profile_cell_count", AutoProfileCellCount);
        AddSet(sb, "launch_control_mode", LaunchControlMode.ToString());
        AddSet(sb, "launch_trigger_allow_reset", LaunchTriggerAllowReset);
        AddSet(sb, "launch_trigger_throttle_percent", LaunchTriggerThrottlePercent);
        AddSet(sb, "launch_angle_limit", LaunchAngleLimit);
        AddSet(sb, "launch_control_gain", LaunchControlGain);
        AddSet(sb, "thrust_linear", ThrustLinear);
        AddSet(sb, "transient_throttle_limit", TransientThrottleLimit);
        AddSet(sb, "feedforward_transition", FeedforwardTransition);
        // This is the one enum here written through ToCliString() rather than its member name. Its
        // text does not follow the member names the way the other enum settings do.
        AddSet(sb, "feedforward_averaging", FeedforwardAveraging.ToCliString());
        AddSet(sb, "feedforward_smooth_factor", FeedforwardSmoothFactor);
        AddSet(sb, "feedforward_jitter_factor", FeedforwardJitterFactor);
        AddSet(sb, "feedforward_boost", FeedforwardBoost);
        AddSet(sb, "feedforward_max_rate_limit", FeedforwardMaxRateLimit);
        AddSet(sb, "dyn_idle_min_rpm", DynIdleMinRpm);
        AddSet(sb, "dyn_idle_p_gain", DynIdlePGain);
        AddSet(sb, "dyn_idle_i_gain", DynIdleIGain);
        AddSet(sb, "dyn_idle_d_gain", DynIdleDGain);
        AddSet(sb, "dyn_idle_max_increase", DynIdleMaxIncrease);
        AddSet(sb, "dyn_idle_start_increase", DynIdleStartIncrease);
        AddSet(sb, "level_race_mode", LevelRaceMode);
        AddSet(sb, "simplified_pids_mode", SimplifiedPidsMode.ToString());
        AddSet(sb, "simplified_master_multiplier", SimplifiedMasterMultiplier);
        AddSet(sb, "simplified_i_gain", SimplifiedIGain);
        AddSet(sb, "simplified_d_gain", SimplifiedDGain);
        AddSet(sb, "simplified_pi_gain", SimplifiedPiGain);
        AddSet(sb, "simplified_dmax_gain", SimplifiedDmaxGain);
        AddSet(sb, "simplified_feedforward_gain", SimplifiedFeedforwardGain);
        AddSet(sb, "simplified_pitch_d_gain", SimplifiedPitchDGain);
        AddSet(sb, "simplified_pitch_pi_gain", SimplifiedPitchPiGain);
        AddSet(sb, "simplified_dterm_filter", SimplifiedDtermFilter);
        AddSet(sb, "simplified_dterm_filter_multiplier", SimplifiedDtermFilterMultiplier);
        AddSet(sb, "tpa_mode", TpaMode.ToString());
        AddSet(sb, "tpa_rate", TpaRate);
        AddSet(sb, "tpa_breakpoint", TpaBreakpoint);
        AddSet(sb, "tpa_low_rate", TpaLowRate);
        AddSet(sb, "tpa_low_breakpoint", TpaLowBreakpoint);
        AddSet(sb, "tpa_low_always", TpaLowAlways);
        AddSet(sb, "ez_landing_threshold", EzLandingThreshold);
        AddSet(sb, "ez_landing_limit", EzLandingLimit);
        AddSet(sb, "ez_landing_speed", EzLandingSpeed);
        AddSet(sb, "throttle_limit_type", ThrottleLimitType);
        // RateConfig.ToCliCommands also writes throttle_limit_type and throttle_limit_percent.
        // When both scripts are sent, the second one sent sets these two values last.
        // ThrottleLimitPercent defaults to 100, so a freshly made model writes 100 here, not 0.
        AddSet(sb, "throttle_limit_percent", ThrottleLimitPercent);

        return sb.ToString();
    }

    /// <summary>
    /// Integers are always written, including zero and negative values. The ranges given in the
    /// property summaries are not checked or clamped here.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, int value) =>
        sb.AppendLine($"set {key} = {value}");
    /// <summary>
    /// Null or empty strings produce no line at all. The value is otherwise written as given, with
    /// no line-break stripping.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value)) sb.AppendLine($"set {key} = {value}");
    }
    /// <summary>
    /// Booleans are written as ON or OFF, never as true or false.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, bool value) =>
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
}

/// <summary>
/// 速率配置领域模型 (与 MSP_RC_TUNING + RC_TUNING_EXTRA 一一对齐)。
/// </summary>
public class RateConfig
{
    public string RateProfileName { get; set; }
    /// <summary>速率配置档索引 (由 rate_profile # 指定)。</summary>
    public int RateProfileIndex { get; set; }

    /// <summary>
    /// Written by enum member name, so renaming a RatesTypeEnum member changes the rates_type value
    /// sent.
    /// </summary>
    public RatesTypeEnum RatesType { get; set; }
    public bool QuickratesRcExpo { get; set; }
    public int RollRcRate { get; set; }
    public int PitchRcRate { get; set; }
    public int YawRcRate { get; set; }
    public int RollSRate { get; set; }
    public int PitchSRate { get; set; }
    public int YawSRate { get; set; }
    public int RollExpo { get; set; }
    public int PitchExpo { get; set; }
    public int YawExpo { get; set; }

    /// <summary>Yaw RC Rate ×0.01.</summary>
    public int RcRateYaw { get; set; }
    /// <summary>Pitch RC Rate ×0.01.</summary>
    public int RcRatePitch { get; set; }
    /// <summary>Pitch RC Expo ×0.01.</summary>
    public int RcPitchExpo { get; set; }
    /// <summary>Yaw RC Expo ×0.01.</summary>
    public int RcYawExpo { get; set; }
    /// <summary>Roll Pitch Rate ×0.01.</summary>
    public int RollPitchRate { get; set; }

    /// <summary>Throttle mid ×0.01。</summary>
    public int ThrottleMid { get; set; }
    /// <summary>Throttle expo ×0.01。</summary>
    public int ThrottleExpo { get; set; }
    /// <summary>Throttle hover ×0.1。</summary>
    public int ThrottleHover { get; set; }
    /// <summary>Throttle limit percentage. Default: 100.</summary>
    public int ThrottleLimitPercent { get; set; } = 100;
    /// <summary>Throttle limit type (Scale/Clip)</summary>
    public int ThrottleLimitType { get; set; }

    /// <summary>Max roll rate in deg/s.</summary>
    public int RollRateLimit { get; set; } = 1998;
    /// <summary>Max pitch rate in deg/s.</summary>
    public int PitchRateLimit { get; set; } = 1998;
    /// <summary>Max yaw rate in deg/s.</summary>
    public int YawRateLimit { get; set; } = 1998;

    /// <summary>Roll rate acceleration limit (0 = disabled).</summary>
    public int RollRateAccLimit { get; set; }
    /// <summary>Pitch rate acceleration limit (0 = disabled).</summary>
    public int PitchRateAccLimit { get; set; }
    /// <summary>Yaw rate acceleration limit (0 = disabled).</summary>
    public int YawRateAccLimit { get; set; }

    /// <summary>D-term lowpass filter cutoff in Hz (0 = off).</summary>
    public int DtermLpfCutoff { get; set; }
    /// <summary>Derivative transition hysteresis threshold.</summary>
    public int DtermHysteresis { get; set; }
    /// <summary>High-frequency random error filtering strength.</summary>
    public int DtermJitterAmount { get; set; }
    /// <summary>D-term exponential curve.</summary>
    public int DtermExpo { get; set; }
    /// <summary>D-term feel percentage.</summary>
    public int DtermFeelPercent { get; set; }
    /// <summary>Angle mode range low bound.</summary>
    public int AngleModeRangeLow { get; set; }
    /// <summary>Angle mode range high bound.</summary>
    public int AngleModeRangeHigh { get; set; }
    /// <summary>Horizon mode leveling effect.</summary>
    public int HorizonTEffector { get; set; }
    /// <summary>Transition region between modes.</summary>
    public int HorizonTTransition { get; set; }
    /// <summary>Horizon mode leveling limit in degrees.</summary>
    public int HorizonLimit { get; set; }

    /// <summary>
    /// Returns one 'set' command per line for the active rate profile. Every int and bool property
    /// below is written even at its default. The rate limits default to 1998 and
    /// ThrottleLimitPercent to 100, so a freshly made model writes those values instead of 0.
    /// </summary>
    public string ToCliCommands()
    {
        var b = new StringBuilder();
        AddSet(b, "thr_mid", ThrottleMid);
        AddSet(b, "thr_expo", ThrottleExpo);
        AddSet(b, "rates_type", RatesType.ToString());
        AddSet(b, "quickrates_rc_expo", QuickratesRcExpo);
        AddSet(b, "roll_rc_rate", RollRcRate);
        AddSet(b, "pitch_rc_rate", PitchRcRate);
        AddSet(b, "yaw_rc_rate", YawRcRate);
        AddSet(b, "roll_expo", RollExpo);
        AddSet(b, "pitch_expo", PitchExpo);
        AddSet(b, "yaw_expo", YawExpo);
        AddSet(b, "roll_srate", RollSRate);
        AddSet(b, "pitch_srate", PitchSRate);
        AddSet(b, "yaw_srate", YawSRate);
        // PIDConfig.ToCliCommands writes these same two keys. Whichever script is sent later
        // decides the final values.
        AddSet(b, "throttle_limit_type", ThrottleLimitType);
        AddSet(b, "throttle_limit_percent", ThrottleLimitPercent);
        AddSet(b, "roll_rate_limit", RollRateLimit);
        AddSet(b, "pitch_rate_limit", PitchRateLimit);
        AddSet(b, "yaw_rate_limit", YawRateLimit);
        AddSet(b, "rc_rate_yaw", RcRateYaw);
        AddSet(b, "rc_rate_pitch", RcRatePitch);
        AddSet(b, "rc_pitch_expo", RcPitchExpo);
        AddSet(b, "rc_yaw_expo", RcYawExpo);
        AddSet(b, "roll_pitch_rate", RollPitchRate);
        AddSet(b, "roll_rate_acc_limit", RollRateAccLimit);
        AddSet(b, "pitch_rate_acc_limit", PitchRateAccLimit);
        AddSet(b, "yaw_rate_acc_limit", YawRateAccLimit);
        AddSet(b, "dterm_lpf_cutoff", DtermLpfCutoff);
        AddSet(b, "dterm_hysteresis", DtermHysteresis);
        AddSet(b, "dterm_jitter_amount", DtermJitterAmount);
        AddSet(b, "dterm_expo", DtermExpo);
        AddSet(b, "dterm_feel", DtermFeelPercent);
        AddSet(b, "angle_mode_range_low", AngleModeRangeLow);
        AddSet(b, "angle_mode_range_high", AngleModeRangeHigh);
        AddSet(b, "horizon_t_effector", HorizonTEffector);
        AddSet(b, "horizon_t_transition", HorizonTTransition);
        AddSet(b, "horizon_limit", HorizonLimit);
        return b.ToString();
    }

    private static void AddSet(StringBuilder sb, string key, int value) =>
        sb.AppendLine($"set {key} = {value}");
    private static void AddSet(StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value)) sb.AppendLine($"set {key} = {value}");
    }
    private static void AddSet(StringBuilder sb, string key, bool value) =>
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
}

/// <summary>
/// RC 接收机配置 (Domain Model，与 MSP struct 一一对齐)。
/// </summary>
public class ReceiverConfig
{
    /// <summary>rx_provider 名称（如 CRSF/ELRS、IBUS、TBS_CROSSFIRE 等）。</summary>
    public string? RxProvider { get; set; }
    /// <summary>serialrx_provider。</summary>
    public string? SerialRxProvider { get; set; }
    /// <summary>rx_spi_protocol：协议 ID；负值表示「未指定」，不写入 CLI。</summary>
    public int RxSpiProtocol { get; set; }
    public int RxSpiId { get; set; } = -1;
    /// <summary>RC 通道映射，如 "AETR1234"。</summary>
    public string? RcMap { get; set; }
    /// <summary>串行 RX 的 RC 通道映射（rx_map），null/空表示不写入。</summary>
    public string? RxMap { get; set; }
    public int RxMinUsec { get; set; }
    public int RxMaxUsec { get; set; }
    public int MidRc { get; set; }
    public int MinCheck { get; set; }
    public int MaxCheck { get; set; }
    public int Deadband { get; set; }
    public int YawDeadband { get; set; }
    public int Deadband3dThrottle { get; set; }
    /// <summary>RSSI 通道。</summary>
    public int RssiChannel { get; set; } = -1;
    /// <summary>RSSI 偏移：rssi_offset。</summary>
    public int RssiOffset { get; set; }
    /// <summary>RSSI 缩放百分比：rssi_scale。</summary>
    public int RssiScale { get; set; } = 100;
    /// <summary>RSSI 类型。</summary>
    public string? RssiType { get; set; }
    /// <summary>遥测串口波特率（”115200”）。</summary>
    public string? TelemetryBaudrate { get; set; }
    /// <summary>遥测串口反转。</summary>
    public bool TelemetryReinverted { get; set; }
    /// <summary>ELRS 绑定短语。</summary>
    public string? BindPhrase { get; set; }
    /// <summary>ELRS UID。</summary>
    public string? ElrsUid { get; set; }
    /// <summary>ELRS 模型 ID。</summary>
    public int ElrsModelId { get; set; }
    /// <summary>RC 平滑 (0-2)。</summary>
    public int RcSmoothing { get; set; }
    /// <summary>RC 平滑设定点截止频率。</summary>
    public int RcSmoothingSetpointCutoff { get; set; }
    /// <summary>RC 平滑油门截止频率。</summary>
    public int RcSmoothingThrottleCutoff { get; set; }
    /// <summary>RC 平滑前馈截止频率。</summary>
    public int RcSmoothingFeedforwardCutoff { get; set; }
    /// <summary>RC 平滑自动因子。</summary>
    public int RcSmoothingAutoFactor { get; set; }
    /// <summary>RC 平滑自动因子（油门）。</summary>
    public int RcSmoothingAutoFactorThrottle { get; set; }
    /// <summary>FPV 摄像机倾斜角度 (degrees)。</summary>
    public int FpvCamAngleDegrees { get; set; }
    /// <summary>Spektrum 卫星接收机绑定 (spektrum_sat_bind)。</summary>
    public int SpektrumSatBind { get; set; }
    /// <summary>Whether serial mode is enabled.</summary>
    public bool SerialModeEnabled { get; set; }
    /// <summary>non-linear curve mode ("off"/"on"/"auto")。</summary>
    public string? NlcMode { get; set; }
    /// <summary>Non-linear curve deadband.</summary>
    public int NlcDeadband { get; set; } = 30;
    /// <summary>RC 失效保护通道。</summary>
    public List<RxFailConfig> RxFailChannels { get; set; } = new();

    /// <summary>
    /// 返回设置 RC 接收机领域参数所需的 CLI 'set' 命令。
    /// </summary>
    public string ToCliCommands()
    {
        // The rxfail lines come first, then the set commands. Every int and bool setting is
        // written even when left at its default, so a freshly made model sets mid_rc, rx_min_usec,
        // rx_max_usec and the like to 0. Only the string settings, rx_spi_protocol and the bind
        // phrase can be left out of the script.
        var sb = new StringBuilder();
        // Channels are written in list order. Duplicate channel numbers are each written, and for
        // the same channel the later line is the one sent last. An empty list writes no rxfail
        // lines, and a null entry throws NullReferenceException.
        foreach (var ch in RxFailChannels)
        {
            // Mode goes out as Betaflight's letter (a, h, s) and Value only for SET. For example,
            // Channel 2 with Mode 2 and Value 1000 becomes "rxfail 2 s 1000", and Mode 1 becomes
            // "rxfail 2 h". Channel is sent as the raw index, not the ChannelName label.
            sb.AppendLine(ch.CliLine);
        }

        AddSet(sb, "serialrx_provider", SerialRxProvider);
        AddSet(sb, "rx_provider", RxProvider);
        // A negative protocol becomes null, and the string overload then drops the line entirely.
        // Zero counts as a real protocol ID and is written, and zero is also the default.
        AddSet(sb, "rx_spi_protocol", RxSpiProtocol >= 0 ? RxSpiProtocol.ToString() : null);
        AddSet(sb, "rc_map", RcMap);
        AddSet(sb, "rx_map", RxMap);
        AddSet(sb, "mid_rc", MidRc);
        AddSet(sb, "rx_min_usec", RxMinUsec);
        AddSet(sb, "rx_max_usec", RxMaxUsec);
        AddSet(sb, "min_check", MinCheck);
        AddSet(sb, "max_check", MaxCheck);
        AddSet(sb, "deadband", Deadband);
        AddSet(sb, "yaw_deadband", YawDeadband);
        AddSet(sb, "deadband3d_throttle", Deadband3dThrottle);
        // RssiChannel defaults to -1 and the int overload never skips a value. A freshly made
        // model therefore writes "set rssi_channel = -1".
        AddSet(sb, "rssi_channel", RssiChannel);
        AddSet(sb, "rssi_offset", RssiOffset);
        // Defaults to 100, so an untouched model writes a scale of 100 rather than 0.
        AddSet(sb, "rssi_scale", RssiScale);
        AddSet(sb, "rssi_type", RssiType);
        AddSet(sb, "telemetry_baudrate", TelemetryBaudrate);
        AddSet(sb, "telemetry_reinverted", TelemetryReinverted);
        // The bind phrase is handled here instead of through AddSet because its value is wrapped
        // in double quotes.
        if (!string.IsNullOrEmpty(BindPhrase))
        {
            // CR, LF and double quotes are removed so the phrase stays on one line and cannot
            // close the quoted value early. For example, a"b\nc is sent as "abc". A phrase made
            // only of removed characters still writes an empty quoted value.
            var phrase = BindPhrase.Replace("\r", "").Replace("\n", "").Replace("\"", "");
            sb.AppendLine($"set elrs_bind_phrase = \"{phrase}\"");
        }
        AddSet(sb, "elrs_uid", ElrsUid);
        AddSet(sb, "elrs_model_id", ElrsModelId);
        AddSet(sb, "fpv_cam_angle_degrees", FpvCamAngleDegrees);
        AddSet(sb, "rc_smoothing", RcSmoothing);
        AddSet(sb, "rc_smoothing_setpoint_cutoff", RcSmoothingSetpointCutoff);
        AddSet(sb, "rc_smoothing_throttle_cutoff", RcSmoothingThrottleCutoff);
        AddSet(sb, "rc_smoothing_feedforward_cutoff", RcSmoothingFeedforwardCutoff);
        AddSet(sb, "rc_smoothing_auto_factor", RcSmoothingAutoFactor);
        AddSet(sb, "rc_smoothing_auto_factor_throttle", RcSmoothingAutoFactorThrottle);
        AddSet(sb, "spektrum_sat_bind", SpektrumSatBind);
        // serial_mode is written as ON or OFF on every call, including when SerialModeEnabled is
        // left false.
        AddSet(sb, "serial_mode", SerialModeEnabled);
        AddSet(sb, "nlc_mode", NlcMode);
        // NlcDeadband defaults to 30 and is written even when NlcMode is null and nlc_mode is left
        // out.
        AddSet(sb, "nlc_deadband", NlcDeadband);
        return sb.ToString();
    }

    private static void AddSet(StringBuilder sb, string key, int value) =>
        sb.AppendLine($"set {key} = {value}");
    /// <summary>
    /// This overload takes nullable strings, unlike the ones in PIDConfig and RateConfig, and it
    /// cleans the value before writing.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, string? value)
    {
        // CR and LF are stripped before the empty check. This keeps one command per line, so a
        // provider or map string cannot inject a second command. A value made only of line breaks
        // ends up empty and is omitted. For example, "CRSF\r\n" is written as "CRSF".
        value = value?.Replace("\r", "").Replace("\n", "");
        if (!string.IsNullOrEmpty(value)) sb.AppendLine($"set {key} = {value}");
    }
    private static void AddSet(StringBuilder sb, string key, bool value) =>
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
}

/// <summary>
/// 单条 RC 失效保护配置记录 (Domain Model，与 MSP_RXFAIL_CONFIG 一一对齐)。
/// </summary>
public class RxFailConfig
{
    /// <summary>
    /// 通道索引。0=Roll, 1=Pitch, 2=Throttle, 3=Yaw,
    /// 4-15=AUX1-AUX12，其余通道显示为 CH{n}。
    /// </summary>
    public int Channel { get; set; }
    /// <summary>失效保护模式：0=AUTO, 1=HOLD, 2=SET（CLI 中为 a/h/s）。</summary>
    public int Mode { get; set; }
    /// <summary>通道输出值（µs）。当 Mode=SET 时有效；其他模式可忽略。</summary>
    public int Value { get; set; }

    /// <summary>The CLI line as Betaflight writes it: "rxfail 3 h", or "rxfail 5 s 1500" for SET.</summary>
    public string CliLine => $"rxfail {Channel} {"ahs"[Mode]}{(Mode == 2 ? $" {Value}" : "")}";

    /// <summary>便捷属性：通道名称，用于 UI 显示。</summary>
    public string ChannelName => Channel switch
    {
        0 => "ROLL",
        1 => "PITCH",
        2 => "THROTTLE",
        3 => "YAW",
        >= 4 and <= 15 => $"AUX{Channel - 3}",
        _ => $"CH{Channel}"
    };

    /// <summary>便捷属性：失效模式的可读名称。</summary>
    public string ModeName => Mode switch
    {
        0 => "AUTO",
        1 => "HOLD",
        2 => "SET",
        3 => "NONE",
        _ => $"MODE_{Mode}"
    };
}
