/*
 * Reads a CLI dump in the Betaflight style (set lines, feature, aux and rxfail lines, and a few
 * marked comment lines) into a FlightCliConfig. Static builders then turn that parsed object into
 * views for PID, rates, master, aux, receiver, GPS rescue and failsafe, OSD and filters.
 * ParseContent walks the lines once and tracks which profile or rateprofile section is open. It
 * records every set value in the flat RawSettings map, keeps per-index maps for profile and rate
 * sections, and fills typed fields through each section's switch. The builders read those typed
 * fields and overlay values from RawSettings, or from a merged per-profile map, through TrySet
 * overloads that write only when a key is present and parses. Parsing must finish before any
 * builder runs, because the builders only read the FlightCliConfig they are given.
 */
using System.Text.RegularExpressions;
using GardeTro.Comm.bfconfig;

namespace GardeTro.Comm;

/// <summary>
/// Holds no instance state. The instance methods keep their section state in locals, so one parser
/// can be reused for many files. The builders are static and read only the config passed to them.
/// </summary>
public class CliConfigParser
{
    /// <summary>
    /// Reads the whole file as text, parses it with ParseContent, and then stores only the file
    /// name, without its directory, in SourceFile. File errors such as a missing path propagate to
    /// the caller; only ParseDirectory catches them.
    /// </summary>
    public FlightCliConfig Parse(string filePath)
    {
        // ReadAllText detects a byte order mark if one is present and otherwise reads the file as
        // UTF-8.
        string content = File.ReadAllText(filePath);
        FlightCliConfig config = ParseContent(content);
        config.SourceFile = Path.GetFileName(filePath);
        return config;
    }

    /// <summary>
    /// Builds a fresh FlightCliConfig from the dump text in one pass. Each line is tested against
    /// prefixes in a fixed order and handled by at most one branch, because every branch ends in
    /// continue. Lines that match no prefix, such as other commands or ordinary comments, are
    /// ignored. After the loop it fills the OSD elements from settings if no OSDL comment lines
    /// supplied any.
    /// </summary>
    public FlightCliConfig ParseContent(string content)
    {
        FlightCliConfig config = new();
        // Splitting on '\n' alone leaves a trailing '\r' on each line of a CRLF file. The Trim
        // below strips it, so both line endings parse the same way.
        string[] lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // The section starts as master and changes only at profile or rateprofile headers. Nothing
        // in this loop switches it back, so every set line after the first header goes to profile
        // or rateprofile handling rather than ParseMasterSetting.
        string currentSection = "master";
        // Both indices start at 0, so if the first header's number does not parse, as in 'profile
        // x', its set lines are filed under index 0.
        int currentProfile = 0;
        int currentRateProfile = 0;

        foreach (string rawLine in lines)
        {
            // Trimming both ends also lets indented lines match the prefixes below.
            string line = rawLine.Trim();
            // RemoveEmptyEntries drops only zero-length pieces, so lines made only of spaces or a
            // lone '\r' survive the split and are skipped here after trimming.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Only comment lines that begin with one of these three names go to ParseFirmwareLine.
            // Other comment lines fall through and are ignored unless they are OSDL lines.
            if (line.StartsWith("# Betaflight") || line.StartsWith("# INAV") || line.StartsWith("# ArduPilot"))
            {
                ParseFirmwareLine(config, line);
                continue;
            }

            // The trailing space in the prefix keeps a bare 'profile' line with no argument out of
            // this branch; such a line matches nothing below and is ignored.
            if (line.StartsWith("profile "))
            {
                currentSection = "profile";
                // A header whose number does not parse still changes the section but keeps the
                // previous index. For example, "profile x" after "profile 2" goes on filling index
                // 2. The last header, the dump's restore of the original selection, leaves the
                // active index.
                if (int.TryParse(line["profile ".Length..].Trim(), out int p))
                    currentProfile = config.ActiveProfileIndex = p;
                continue;
            }

            // Works like the profile header. A number that does not parse switches the section but
            // keeps the previous rate index. Each parsed header also updates
            // ActiveRateProfileIndex, so the last one in the file wins.
            if (line.StartsWith("rateprofile "))
            {
                currentSection = "rateprofile";
                if (int.TryParse(line["rateprofile ".Length..].Trim(), out int rp))
                    currentRateProfile = config.ActiveRateProfileIndex = rp;
                continue;
            }

            // Board and manufacturer values are the rest of the line after the keyword, trimmed,
            // with no quote handling or checks. A later line overwrites an earlier one.
            if (line.StartsWith("board_name "))
            {
                config.BoardName = line["board_name ".Length..].Trim();
                continue;
            }

            if (line.StartsWith("manufacturer_id "))
            {
                config.ManufacturerId = line["manufacturer_id ".Length..].Trim();
                continue;
            }

            // Each feature line is appended in file order, with its text kept as written. 'feature
            // -AIRMODE' adds '-AIRMODE', and repeats are not merged.
            if (line.StartsWith("feature "))
            {
                config.Features.Add(line["feature ".Length..].Trim());
                continue;
            }

            // Aux and rxfail lines are parsed the same way whichever section is open.
            if (line.StartsWith("aux "))
            {
                ParseAuxLine(config, line);
                continue;
            }

            if (line.StartsWith("rxfail "))
            {
                ParseRxFailLine(config, line);
                continue;
            }

            // Set lines are the only lines whose handling depends on the current section and
            // indices. Those three values are passed by value, so ParseSetCommand cannot change
            // them.
            if (line.StartsWith("set "))
            {
                ParseSetCommand(config, line, currentSection, currentProfile, currentRateProfile);
                continue;
            }

            // Element lines are handled as they are met, so their profile flags see only the
            // osd_*_pos settings that came earlier in the file. A position set later leaves the
            // element at the all-profiles default.
            if (line.StartsWith("# OSDL "))
            {
                ParseOsdElementLine(config, line);
                continue;
            }
        }

        // Runs only after the loop, so RawSettings is complete. If any OSDL lines were present,
        // they take precedence and no elements are built from settings.
        if (config.OsdElements.Count == 0)
        {
            // 30 columns is the width used when osd_canvas_width is absent or not an integer. For
            // example, 'set osd_canvas_width = 53' makes it 53.
            int canvasWidth = 30;
            if (config.RawSettings.TryGetValue("osd_canvas_width", out string? cws) &&
                int.TryParse(cws, out int parsedWidth))
            {
                canvasWidth = parsedWidth;
            }
            // This assigns a new list to OsdElements rather than adding to the existing one.
            config.OsdElements = OsdElement.ParseFromCliSettings(config.RawSettings, canvasWidth);
        }

        return config;
    }

    /// <summary>
    /// Returns an empty list for a missing directory instead of throwing. Only files directly in
    /// the directory that match the pattern are read, in the order Directory.GetFiles returns them,
    /// which is not guaranteed to be sorted.
    /// </summary>
    public List<FlightCliConfig> ParseDirectory(string directoryPath, string searchPattern = "BTFL_cli_backup*.txt")
    {
        List<FlightCliConfig> configs = new();
        if (!Directory.Exists(directoryPath))
            return configs;

        string[] files = Directory.GetFiles(directoryPath, searchPattern);
        foreach (string file in files)
        {
            // A file that fails to read or parse is reported on standard error and skipped, so one
            // bad file does not lose the others. The returned list does not show how many files
            // were skipped.
            try
            {
                configs.Add(Parse(file));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to parse {file}: {ex.Message}");
            }
        }
        return configs;
    }

    private void ParseFirmwareLine(FlightCliConfig config, string line)
    {
        // For example, '# Betaflight / BOARD (XYZ) 4.5.1 ...' gives type Betaflight and version
        // 4.5.1. The lazy '.*?' stops at the first x.y.z after the slash. Whitespace is required
        // between the name and the slash, so '# INAV/7.1.0' does not match, and a two-part version
        // such as '4.4' is not found.
        Match match = Regex.Match(line, @"#\s*(Betaflight|INAV|ArduPilot)\s+/.*?(\d+\.\d+\.\d+)");
        if (match.Success)
        {
            // On no match both fields keep their previous values, so a later banner line that
            // matches overwrites an earlier one.
            config.FirmwareType = match.Groups[1].Value;
            config.FirmwareVersion = match.Groups[2].Value;
        }
    }

    /// <summary>
    /// Every well-formed set line goes to RawSettings whatever the section, so RawSettings holds
    /// the last write of each key across master, all profiles and all rate profiles. Lines in
    /// profile and rate sections are also stored per index. The section's switch then sets the
    /// typed field.
    /// </summary>
    private void ParseSetCommand(FlightCliConfig config, string line, string section, int profileIndex, int rateProfileIndex)
    {
        // 'set p_roll = 45' gives key 'p_roll' and value '45'. 'set craft_name = MY QUAD' keeps
        // the inner space in the value. A line with nothing after '=' fails the match and is
        // dropped entirely, even from RawSettings.
        Match match = Regex.Match(line, @"^set\s+(\S+)\s*=\s*(.+)$");
        if (!match.Success)
            return;

        string key = match.Groups[1].Value;
        string value = match.Groups[2].Value.Trim();
        // Overwrites without warning. With p_roll at 45 in profile 0 and 50 in profile 1,
        // RawSettings ends with 50.
        config.RawSettings[key] = value;

        // Indices outside 0 to 3 skip the per-index store but still reach ParseProfileSetting
        // below. So lines under 'profile 5' still overwrite the typed fields.
        if (section == "profile" && profileIndex >= 0 && profileIndex < 4)
        {
            // A null slot gets a new dictionary on its first set line. A profile with no set lines
            // therefore has no entries, and BuildPidConfig treats null and empty alike.
            if (config.ProfiledSettings[profileIndex] == null)
                config.ProfiledSettings[profileIndex] = new Dictionary<string, string>();
            config.ProfiledSettings[profileIndex][key] = value;
        }

        if (section == "rateprofile" && rateProfileIndex >= 0 && rateProfileIndex < 4)
        {
            if (config.RatedSettings[rateProfileIndex] == null)
                config.RatedSettings[rateProfileIndex] = new Dictionary<string, string>();
            config.RatedSettings[rateProfileIndex][key] = value;
        }

        // The typed fields hold a single value each, so in profile sections the profile written
        // last decides them, just as in RawSettings. Only the per-index maps keep profiles apart.
        if (section == "master")
        {
            ParseMasterSetting(config, key, value);
        }
        else if (section == "profile")
        {
            ParseProfileSetting(config, key, value);
        }
        else if (section == "rateprofile")
        {
            ParseRateProfileSetting(config, key, value);
        }
    }

    /// <summary>
    /// Maps master-section keys to typed fields; keys not listed are kept only in RawSettings.
    /// Integer keys go through ParseInt, so a non-numeric value sets 0. Protocol, debug mode and
    /// craft name keep the raw text.
    /// </summary>
    private void ParseMasterSetting(FlightCliConfig config, string key, string value)
    {
        switch (key)
        {
            case "gyro_lpf1_static_hz":
                config.GyroLpf1StaticHz = ParseInt(value);
                break;
            case "gyro_lpf2_static_hz":
                config.GyroLpf2StaticHz = ParseInt(value);
                break;
            case "gyro_lpf1_dyn_min_hz":
                config.GyroLpf1DynMinHz = ParseInt(value);
                break;
            case "gyro_lpf1_dyn_max_hz":
                config.GyroLpf1DynMaxHz = ParseInt(value);
                break;
            case "dyn_notch_count":
                config.DynNotchCount = ParseInt(value);
                break;
            case "dyn_notch_q":
                config.DynNotchQ = ParseInt(value);
                break;
            case "dyn_notch_min_hz":
                config.DynNotchMinHz = ParseInt(value);
                break;
            case "dyn_notch_max_hz":
                config.DynNotchMaxHz = ParseInt(value);
                break;
            case "dterm_lpf1_static_hz":
                config.DtermLpf1StaticHz = ParseInt(value);
                break;
            case "dterm_lpf2_static_hz":
                config.DtermLpf2StaticHz = ParseInt(value);
                break;
            case "dterm_lpf1_dyn_min_hz":
                config.DtermLpf1DynMinHz = ParseInt(value);
                break;
            case "dterm_lpf1_dyn_max_hz":
                config.DtermLpf1DynMaxHz = ParseInt(value);
                break;
            case "simplified_gyro_filter_multiplier":
                config.SimplifiedGyroFilterMultiplier = ParseInt(value);
                break;
            case "motor_pwm_protocol":
                config.MotorPwmProtocol = value;
                break;
            case "motor_poles":
                config.MotorPoles = ParseInt(value);
                break;
            case "dshot_idle_value":
                config.DshotIdleValue = ParseInt(value);
                break;
            case "dshot_bidir":
                config.DshotBidir = ParseBool(value);
                break;
            case "yaw_motors_reversed":
                config.YawMotorsReversed = ParseBool(value);
                break;
            case "vbat_max_cell_voltage":
                config.VbatMaxCellVoltage = ParseInt(value);
                break;
            case "vbat_warning_cell_voltage":
                config.VbatWarningCellVoltage = ParseInt(value);
                break;
            case "vbat_scale":
                config.VbatScale = ParseInt(value);
                break;
            case "pid_process_denom":
                config.PidProcessDenom = ParseInt(value);
                break;
            case "align_board_yaw":
                config.AlignBoardYaw = ParseInt(value);
                break;
            case "small_angle":
                config.SmallAngle = ParseInt(value);
                break;
            case "dyn_idle_min_rpm":
                config.DynIdleMinRpm = ParseInt(value);
                break;
            case "debug_mode":
                config.DebugMode = value;
                break;
            case "craft_name":
                config.CraftName = value;
                break;
        }
    }

    /// <summary>
    /// Fills the typed PID fields from profile-section keys. An enum key falls back to its given
    /// default when the text is empty or not a member name; for example, 'tpa_mode = XYZ' gives
    /// TpaMode.PD. dyn_idle_min_rpm also appears in ParseMasterSetting and writes the same field,
    /// so the section where it was last written decides.
    /// </summary>
    private void ParseProfileSetting(FlightCliConfig config, string key, string value)
    {
        switch (key)
        {
            case "p_roll": config.P_Roll = ParseInt(value); break;
            case "i_roll": config.I_Roll = ParseInt(value); break;
            case "d_roll": config.D_Roll = ParseInt(value); break;
            case "f_roll": config.F_Roll = ParseInt(value); break;
            case "p_pitch": config.P_Pitch = ParseInt(value); break;
            case "i_pitch": config.I_Pitch = ParseInt(value); break;
            case "d_pitch": config.D_Pitch = ParseInt(value); break;
            case "f_pitch": config.F_Pitch = ParseInt(value); break;
            case "p_yaw": config.P_Yaw = ParseInt(value); break;
            case "i_yaw": config.I_Yaw = ParseInt(value); break;
            case "d_yaw": config.D_Yaw = ParseInt(value); break;
            case "f_yaw": config.F_Yaw = ParseInt(value); break;
            case "d_min_roll": config.DMin_Roll = ParseInt(value); break;
            case "d_min_pitch": config.DMin_Pitch = ParseInt(value); break;
            case "d_min_yaw": config.DMin_Yaw = ParseInt(value); break;
            case "d_max_gain": config.DMaxGain = ParseInt(value); break;
            case "d_max_advance": config.DMaxAdvance = ParseInt(value); break;
            case "throttle_boost": config.ThrottleBoost = ParseInt(value); break;
            case "throttle_boost_cutoff": config.ThrottleBoostCutoff = ParseInt(value); break;
            case "pid_at_min_throttle": config.PidAtMinThrottle = ParseBool(value); break;
            case "motor_output_limit": config.MotorOutputLimit = ParseInt(value); break;
            case "auto_profile_cell_count": config.AutoProfileCellCount = ParseInt(value); break;
            case "tpa_rate": config.TpaRate = ParseInt(value); break;
            case "tpa_breakpoint": config.TpaBreakpoint = ParseInt(value); break;
            case "tpa_mode": config.TpaMode = ParseEnum(value, TpaMode.PD); break;
            case "tpa_low_rate": config.TpaLowRate = ParseInt(value); break;
            case "tpa_low_breakpoint": config.TpaLowBreakpoint = ParseInt(value); break;
            case "tpa_low_always": config.TpaLowAlways = ParseBool(value); break;
            case "simplified_i_gain": config.SimplifiedIGain = ParseInt(value); break;
            case "simplified_d_gain": config.SimplifiedDGain = ParseInt(value); break;
            case "simplified_pi_gain": config.SimplifiedPiGain = ParseInt(value); break;
            case "simplified_dmax_gain": config.SimplifiedDmaxGain = ParseInt(value); break;
            case "simplified_feedforward_gain": config.SimplifiedFeedforwardGain = ParseInt(value); break;
            case "simplified_pitch_d_gain": config.SimplifiedPitchDGain = ParseInt(value); break;
            case "simplified_pitch_pi_gain": config.SimplifiedPitchPiGain = ParseInt(value); break;
            case "simplified_pids_mode": config.SimplifiedPidsMode = ParseEnum(value, SimplifiedPidsMode.OFF); break;
            case "simplified_master_multiplier": config.SimplifiedMasterMultiplier = ParseInt(value); break;
            case "simplified_dterm_filter": config.SimplifiedDtermFilter = ParseBool(value); break;
            case "simplified_dterm_filter_multiplier": config.SimplifiedDtermFilterMultiplier = ParseInt(value); break;
            case "feedforward_smooth_factor": config.FeedforwardSmoothFactor = ParseInt(value); break;
            case "feedforward_jitter_factor": config.FeedforwardJitterFactor = ParseInt(value); break;
            case "feedforward_averaging": config.FeedforwardAveraging = ParseFeedforwardAveraging(value); break;
            case "feedforward_max_rate_limit": config.FeedforwardMaxRateLimit = ParseInt(value); break;
            case "feedforward_transition": config.FeedforwardTransition = ParseInt(value); break;
            case "feedforward_boost": config.FeedforwardBoost = ParseInt(value); break;
            case "smart_feedforward": config.SmartFeedforward = ParseBool(value); break;
            case "dterm_lpf1_type": config.DtermLpf1Type = ParseFilterType(value); break;
            case "dterm_lpf1_dyn_expo": config.DtermLpf1DynExpo = ParseInt(value); break;
            case "dterm_lpf2_type": config.DtermLpf2Type = ParseFilterType(value); break;
            case "dterm_notch_hz": config.DtermNotchHz = ParseInt(value); break;
            case "dterm_notch_cutoff": config.DtermNotchCutoff = ParseInt(value); break;
            case "iterm_relax": config.ITermRelax = ParseEnum(value, ITermRelaxMode.OFF); break;
            case "iterm_relax_type": config.ITermRelaxType = ParseEnum(value, ITermRelaxCutoffType.GYRO); break;
            case "iterm_relax_cutoff": config.ITermRelaxCutoff = ParseInt(value); break;
            case "iterm_windup": config.ITermWindup = ParseInt(value); break;
            case "iterm_limit": config.ITermLimit = ParseInt(value); break;
            case "iterm_rotation": config.ITermRotation = ParseBool(value); break;
            case "pidsum_limit": config.PidsumLimit = ParseInt(value); break;
            case "pidsum_limit_yaw": config.PidsumLimitYaw = ParseInt(value); break;
            case "yaw_lowpass_hz": config.YawLowpassHz = ParseInt(value); break;
            case "anti_gravity_gain": config.AntiGravityGain = ParseInt(value); break;
            case "anti_gravity_cutoff_hz": config.AntiGravityCutoffHz = ParseInt(value); break;
            case "anti_gravity_p_gain": config.AntiGravityPGain = ParseInt(value); break;
            case "acc_limit_yaw": config.AccLimitYaw = ParseInt(value); break;
            case "acc_limit": config.AccLimit = ParseInt(value); break;
            case "crash_dthreshold": config.CrashDthreshold = ParseInt(value); break;
            case "crash_gthreshold": config.CrashGthreshold = ParseInt(value); break;
            case "crash_setpoint_threshold": config.CrashSetpointThreshold = ParseInt(value); break;
            case "crash_time": config.CrashTime = ParseInt(value); break;
            case "crash_delay": config.CrashDelay = ParseInt(value); break;
            case "crash_recovery_angle": config.CrashRecoveryAngle = ParseInt(value); break;
            case "crash_recovery_rate": config.CrashRecoveryRate = ParseInt(value); break;
            case "crash_limit_yaw": config.CrashLimitYaw = ParseInt(value); break;
            case "crash_recovery": config.CrashRecovery = ParseBool(value); break;
            case "acro_trainer_angle_limit": config.AcroTrainerAngleLimit = ParseInt(value); break;
            case "acro_trainer_lookahead_ms": config.AcroTrainerLookaheadMs = ParseInt(value); break;
            case "acro_trainer_debug_axis": config.AcroTrainerDebugAxis = ParseEnum(value, AcroTrainerDebugAxis.ROLL); break;
            case "acro_trainer_gain": config.AcroTrainerGain = ParseInt(value); break;
            case "angle_p_gain": config.AnglePGain = ParseInt(value); break;
            case "angle_feedforward": config.AngleFeedforward = ParseInt(value); break;
            case "angle_feedforward_smoothing_ms": config.AngleFeedforwardSmoothingMs = ParseInt(value); break;
            case "angle_limit": config.AngleLimit = ParseInt(value); break;
            case "angle_earth_ref": config.AngleEarthRef = ParseInt(value); break;
            case "horizon_level_strength": config.HorizonLevelStrength = ParseInt(value); break;
            case "horizon_limit_sticks": config.HorizonLimitSticks = ParseInt(value); break;
            case "horizon_limit_degrees": config.HorizonLimitDegrees = ParseInt(value); break;
            case "horizon_ignore_sticks": config.HorizonIgnoreSticks = ParseBool(value); break;
            case "horizon_delay_ms": config.HorizonDelayMs = ParseInt(value); break;
            case "abs_control_gain": config.AbsControlGain = ParseInt(value); break;
            case "abs_control_limit": config.AbsControlLimit = ParseInt(value); break;
            case "abs_control_error_limit": config.AbsControlErrorLimit = ParseInt(value); break;
            case "abs_control_cutoff": config.AbsControlCutoff = ParseInt(value); break;
            case "use_integrated_yaw": config.UseIntegratedYaw = ParseBool(value); break;
            case "integrated_yaw_relax": config.IntegratedYawRelax = ParseInt(value); break;
            case "vbat_sag_compensation": config.VbatSagCompensation = ParseInt(value); break;
            case "launch_control_mode": config.LaunchControlMode = ParseEnum(value, LaunchControlMode.NORMAL); break;
            case "launch_trigger_allow_reset": config.LaunchTriggerAllowReset = ParseBool(value); break;
            case "launch_trigger_throttle_percent": config.LaunchTriggerThrottlePercent = ParseInt(value); break;
            case "launch_angle_limit": config.LaunchAngleLimit = ParseInt(value); break;
            case "launch_control_gain": config.LaunchControlGain = ParseInt(value); break;
            case "thrust_linear": config.ThrustLinear = ParseInt(value); break;
            case "transient_throttle_limit": config.TransientThrottleLimit = ParseInt(value); break;
            case "dyn_idle_min_rpm": config.DynIdleMinRpm = ParseInt(value); break;
            case "dyn_idle_p_gain": config.DynIdlePGain = ParseInt(value); break;
            case "dyn_idle_i_gain": config.DynIdleIGain = ParseInt(value); break;
            case "dyn_idle_d_gain": config.DynIdleDGain = ParseInt(value); break;
            case "dyn_idle_max_increase": config.DynIdleMaxIncrease = ParseInt(value); break;
            case "dyn_idle_start_increase": config.DynIdleStartIncrease = ParseInt(value); break;
            case "level_race_mode": config.LevelRaceMode = ParseBool(value); break;
            case "ez_landing_threshold": config.EzLandingThreshold = ParseInt(value); break;
            case "ez_landing_limit": config.EzLandingLimit = ParseInt(value); break;
            case "ez_landing_speed": config.EzLandingSpeed = ParseInt(value); break;
            case "throttle_limit_type": config.ThrottleLimitType = ParseInt(value); break;
            case "throttle_limit_percent": config.ThrottleLimitPercent = ParseInt(value); break;
            case "profile_name": config.ProfileName = value; break;
        }
    }

    /// <summary>
    /// Fills typed rate fields from rateprofile-section keys. ParseProfileSetting also handles
    /// throttle_limit_type and throttle_limit_percent and writes the same fields, so whichever
    /// section comes later in the file decides their typed values.
    /// </summary>
    private void ParseRateProfileSetting(FlightCliConfig config, string key, string value)
    {
        switch (key)
        {
            case "rates_type": config.RatesType = ParseEnum(value, RatesTypeEnum.ACTUAL); break;
            case "roll_rc_rate": config.RollRcRate = ParseInt(value); break;
            case "pitch_rc_rate": config.PitchRcRate = ParseInt(value); break;
            case "yaw_rc_rate": config.YawRcRate = ParseInt(value); break;
            case "roll_expo": config.RollExpo = ParseInt(value); break;
            case "pitch_expo": config.PitchExpo = ParseInt(value); break;
            case "yaw_expo": config.YawExpo = ParseInt(value); break;
            case "roll_srate": config.RollSRate = ParseInt(value); break;
            case "pitch_srate": config.PitchSRate = ParseInt(value); break;
            case "yaw_srate": config.YawSRate = ParseInt(value); break;
            case "quickrates_rc_expo": config.QuickratesRcExpo = ParseBool(value); break;
            case "roll_rate_limit": config.RollRateLimit = ParseInt(value); break;
            case "pitch_rate_limit": config.PitchRateLimit = ParseInt(value); break;
            case "yaw_rate_limit": config.YawRateLimit = ParseInt(value); break;
            case "throttle_limit_type": config.ThrottleLimitType = ParseInt(value); break;
            case "throttle_limit_percent": config.ThrottleLimitPercent = ParseInt(value); break;
        }
    }

    /// <summary>
    /// Returns 0 for text that is not an integer, so '1.5' or 'ON' becomes 0 and cannot be told
    /// apart from a real 0. The builders' TrySet helpers instead leave their target unchanged on
    /// such input.
    /// </summary>
    private static int ParseInt(string value)
    {
        if (int.TryParse(value, out int result))
            return result;
        return 0;
    }

    /// <summary>
    /// Case-insensitive. 'on', 'Yes', '1' and 'true' give true; anything else, including 'OFF',
    /// '0', '2' and the empty string, gives false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        string upper = value.ToUpperInvariant();
        return upper == "ON" || upper == "YES" || upper == "1" || upper == "TRUE";
    }

    /// <summary>
    /// Expects 'aux' followed by at least six fields: index, mode id, channel, range low, range
    /// high and mode logic, with an optional seventh for the link. For example, 'aux 0 0 0 1700
    /// 2100 0 0' gives Index 0, ModeId 0, Channel 0, range 1700 to 2100, ModeLogic 0 and LinkedTo
    /// 0.
    /// </summary>
    private static void ParseAuxLine(FlightCliConfig config, string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 7 || parts[0] != "aux")
            return;

        // A non-integer among the first five numbers drops the whole line. A non-integer mode
        // logic or link falls back to 0.
        if (!int.TryParse(parts[1], out int index)) return;
        if (!int.TryParse(parts[2], out int modeId)) return;
        if (!int.TryParse(parts[3], out int channel)) return;
        if (!int.TryParse(parts[4], out int rangeLow)) return;
        if (!int.TryParse(parts[5], out int rangeHigh)) return;

        int modeLogic = parts.Length > 6 && int.TryParse(parts[6], out int ml) ? ml : 0;
        int linkedTo = parts.Length > 7 && int.TryParse(parts[7], out int lt) ? lt : 0;

        // Entries are appended in file order. A repeated index adds a second entry rather than
        // replacing the first.
        config.AuxChannels.Add(new AuxChannelConfig
        {
            Index = index,
            ModeId = modeId,
            Channel = channel,
            RangeLow = rangeLow,
            RangeHigh = rangeHigh,
            ModeLogic = modeLogic,
            LinkedTo = linkedTo
        });
    }

    private static void ParseRxFailLine(FlightCliConfig config, string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Betaflight writes the mode as a letter: a (AUTO, 0), h (HOLD, 1) or s (SET, 2). For
        // example, "rxfail 5 s 1500" gives Channel 5, Mode 2 and Value 1500, and "rxfail 3 h"
        // gives Mode 1 and Value 0. A channel that is not an integer, or any other mode, drops
        // the line.
        if (parts.Length < 3 || parts[0] != "rxfail")
            return;

        if (!int.TryParse(parts[1], out int channel)) return;
        // The letters are matched case-sensitively, so 'S' is rejected and the line dropped.
        int mode = Array.IndexOf(["a", "h", "s"], parts[2]);
        if (mode < 0) return;
        int value = parts.Length > 3 && int.TryParse(parts[3], out int v) ? v : 0;

        // Appended in file order. A repeated channel gives a second entry.
        config.RxFailChannels.Add(new RxFailConfig
        {
            Channel = channel,
            Mode = mode,
            Value = value
        });
    }

    /// <summary>
    /// Builds the PID view in two layers: the initializer copies the typed fields, then
    /// FillPidFromRaw overlays RawSettings. FillPidFromRaw always assigns the enum fields, the
    /// filter types and ProfileName. So when RawSettings is not empty, a missing key resets those
    /// to their defaults, or the name to null, whatever the typed value was. ProfileIndex is 0 even
    /// when the values came from another profile.
    /// </summary>
    public static PIDConfig BuildPidConfig(FlightCliConfig cli)
    {
        PIDConfig pid = new()
        {
            ProfileName = cli.ProfileName,
            ProfileIndex = 0,
            P_Roll = cli.P_Roll, I_Roll = cli.I_Roll, D_Roll = cli.D_Roll, F_Roll = cli.F_Roll,
            P_Pitch = cli.P_Pitch, I_Pitch = cli.I_Pitch, D_Pitch = cli.D_Pitch, F_Pitch = cli.F_Pitch,
            P_Yaw = cli.P_Yaw, I_Yaw = cli.I_Yaw, D_Yaw = cli.D_Yaw, F_Yaw = cli.F_Yaw,
            DMin_Roll = cli.DMin_Roll, DMin_Pitch = cli.DMin_Pitch, DMin_Yaw = cli.DMin_Yaw,
            DMaxGain = cli.DMaxGain, DMaxAdvance = cli.DMaxAdvance,
            FeedforwardSmoothFactor = cli.FeedforwardSmoothFactor,
            FeedforwardJitterFactor = cli.FeedforwardJitterFactor,
            FeedforwardAveraging = cli.FeedforwardAveraging,
            FeedforwardMaxRateLimit = cli.FeedforwardMaxRateLimit,
            FeedforwardTransition = cli.FeedforwardTransition,
            FeedforwardBoost = cli.FeedforwardBoost,
            DtermLpf1Type = cli.DtermLpf1Type,
            DtermLpf1StaticHz = cli.DtermLpf1StaticHz,
            DtermLpf1DynMinHz = cli.DtermLpf1DynMinHz,
            DtermLpf1DynMaxHz = cli.DtermLpf1DynMaxHz,
            DtermLpf1DynExpo = cli.DtermLpf1DynExpo,
            DtermLpf2Type = cli.DtermLpf2Type,
            DtermLpf2StaticHz = cli.DtermLpf2StaticHz,
            DtermNotchHz = cli.DtermNotchHz,
            DtermNotchCutoff = cli.DtermNotchCutoff,
            ITermRelax = cli.ITermRelax,
            ITermRelaxType = cli.ITermRelaxType,
            ITermRelaxCutoff = cli.ITermRelaxCutoff,
            ITermWindup = cli.ITermWindup,
            ITermLimit = cli.ITermLimit,
            ITermRotation = cli.ITermRotation,
            PidsumLimit = cli.PidsumLimit,
            PidsumLimitYaw = cli.PidsumLimitYaw,
            YawLowpassHz = cli.YawLowpassHz,
            AntiGravityGain = cli.AntiGravityGain,
            AntiGravityCutoffHz = cli.AntiGravityCutoffHz,
            AntiGravityPGain = cli.AntiGravityPGain,
            AccLimitYaw = cli.AccLimitYaw,
            AccLimit = cli.AccLimit,
            PidAtMinThrottle = cli.PidAtMinThrottle,
            CrashDthreshold = cli.CrashDthreshold,
            CrashGthreshold = cli.CrashGthreshold,
            CrashSetpointThreshold = cli.CrashSetpointThreshold,
            CrashTime = cli.CrashTime,
            CrashDelay = cli.CrashDelay,
            CrashRecoveryAngle = cli.CrashRecoveryAngle,
            CrashRecoveryRate = cli.CrashRecoveryRate,
            CrashLimitYaw = cli.CrashLimitYaw,
            CrashRecovery = cli.CrashRecovery,
            ThrottleBoost = cli.ThrottleBoost,
            ThrottleBoostCutoff = cli.ThrottleBoostCutoff,
            AcroTrainerAngleLimit = cli.AcroTrainerAngleLimit,
            AcroTrainerLookaheadMs = cli.AcroTrainerLookaheadMs,
            AcroTrainerDebugAxis = cli.AcroTrainerDebugAxis,
            AcroTrainerGain = cli.AcroTrainerGain,
            AnglePGain = cli.AnglePGain,
            AngleFeedforward = cli.AngleFeedforward,
            AngleFeedforwardSmoothingMs = cli.AngleFeedforwardSmoothingMs,
            AngleLimit = cli.AngleLimit,
            AngleEarthRef = cli.AngleEarthRef,
            HorizonLevelStrength = cli.HorizonLevelStrength,
            HorizonLimitSticks = cli.HorizonLimitSticks,
            HorizonLimitDegrees = cli.HorizonLimitDegrees,
            HorizonIgnoreSticks = cli.HorizonIgnoreSticks,
            HorizonDelayMs = cli.HorizonDelayMs,
            AbsControlGain = cli.AbsControlGain,
            AbsControlLimit = cli.AbsControlLimit,
            AbsControlErrorLimit = cli.AbsControlErrorLimit,
            AbsControlCutoff = cli.AbsControlCutoff,
            UseIntegratedYaw = cli.UseIntegratedYaw,
            IntegratedYawRelax = cli.IntegratedYawRelax,
            MotorOutputLimit = cli.MotorOutputLimit,
            AutoProfileCellCount = cli.AutoProfileCellCount,
            VbatSagCompensation = cli.VbatSagCompensation,
            LaunchControlMode = cli.LaunchControlMode,
            LaunchTriggerAllowReset = cli.LaunchTriggerAllowReset,
            LaunchTriggerThrottlePercent = cli.LaunchTriggerThrottlePercent,
            LaunchAngleLimit = cli.LaunchAngleLimit,
            LaunchControlGain = cli.LaunchControlGain,
            ThrustLinear = cli.ThrustLinear,
            TransientThrottleLimit = cli.TransientThrottleLimit,
            DynIdleMinRpm = cli.DynIdleMinRpm,
            DynIdlePGain = cli.DynIdlePGain,
            DynIdleIGain = cli.DynIdleIGain,
            DynIdleDGain = cli.DynIdleDGain,
            DynIdleMaxIncrease = cli.DynIdleMaxIncrease,
            DynIdleStartIncrease = cli.DynIdleStartIncrease,
            LevelRaceMode = cli.LevelRaceMode,
            SimplifiedPidsMode = cli.SimplifiedPidsMode,
            SimplifiedMasterMultiplier = cli.SimplifiedMasterMultiplier,
            SimplifiedIGain = cli.SimplifiedIGain,
            SimplifiedDGain = cli.SimplifiedDGain,
            SimplifiedPiGain = cli.SimplifiedPiGain,
            SimplifiedDmaxGain = cli.SimplifiedDmaxGain,
            SimplifiedFeedforwardGain = cli.SimplifiedFeedforwardGain,
            SimplifiedPitchDGain = cli.SimplifiedPitchDGain,
            SimplifiedPitchPiGain = cli.SimplifiedPitchPiGain,
            SimplifiedDtermFilter = cli.SimplifiedDtermFilter,
            SimplifiedDtermFilterMultiplier = cli.SimplifiedDtermFilterMultiplier,
            TpaMode = cli.TpaMode,
            TpaRate = cli.TpaRate,
            TpaBreakpoint = cli.TpaBreakpoint,
            TpaLowRate = cli.TpaLowRate,
            TpaLowBreakpoint = cli.TpaLowBreakpoint,
            TpaLowAlways = cli.TpaLowAlways,
            EzLandingThreshold = cli.EzLandingThreshold,
            EzLandingLimit = cli.EzLandingLimit,
            EzLandingSpeed = cli.EzLandingSpeed,
            ThrottleLimitType = cli.ThrottleLimitType,
            ThrottleLimitPercent = cli.ThrottleLimitPercent
        };
        // Only the flat map is used here, so each value is the last write of its key across all
        // profiles. The overload that takes an index gives one profile's values.
        FillPidFromRaw(pid, cli.RawSettings);
        return pid;
    }

    public static PIDConfig BuildPidConfig(FlightCliConfig cli, int profileIndex)
    {
        // An index outside 0-3 and a profile with no recorded overrides fall back to the base
        // build, whose ProfileIndex is 0 rather than the requested index.
        if (profileIndex < 0 || profileIndex >= 4)
            return BuildPidConfig(cli);

        // ElementAtOrDefault returns null for an index past the end of ProfiledSettings instead of
        // throwing.
        var profileOverrides = cli.ProfiledSettings.ElementAtOrDefault(profileIndex);
        if (profileOverrides == null || profileOverrides.Count == 0)
            return BuildPidConfig(cli);

        // The copy starts from the flat map so that keys the profile never set still get a value,
        // and then the profile's own lines overwrite. With p_roll at 45 in profile 0 and 50 in
        // profile 1, RawSettings holds 50, but the merged map for index 0 holds 45. A key set only
        // in profile 1 still shows through for index 0. cli.RawSettings itself is not changed.
        Dictionary<string, string> merged = new Dictionary<string, string>(cli.RawSettings);
        foreach (var kvp in profileOverrides)
            merged[kvp.Key] = kvp.Value;

        // No typed fields are copied here, unlike the single-argument build. Every value comes
        // from the merged map, so properties that FillPidFromRaw does not read keep PIDConfig's
        // own defaults.
        PIDConfig pid = new()
        {
            ProfileName = merged.GetValueOrDefault("profile_name"),
            ProfileIndex = profileIndex
        };
        FillPidFromRaw(pid, merged);
        return pid;
    }

    /// <summary>
    /// Writes each PID field from the map when its key is present. Integer keys use the int TrySet,
    /// which skips absent or non-integer values. Bool properties bind to the bool overload by their
    /// type and take ParseBool's result whenever the key exists. An empty map returns at once, so
    /// the caller's initializer values are kept whole.
    /// </summary>
    private static void FillPidFromRaw(PIDConfig pid, Dictionary<string, string> raw)
    {
        if (raw.Count == 0)
            return;

        // Assigned unconditionally, so a map without profile_name sets the name to null.
        pid.ProfileName = GetRawString(raw, "profile_name");

        TrySet(pid, raw, "p_roll", v => pid.P_Roll = v);
        TrySet(pid, raw, "i_roll", v => pid.I_Roll = v);
        TrySet(pid, raw, "d_roll", v => pid.D_Roll = v);
        TrySet(pid, raw, "f_roll", v => pid.F_Roll = v);
        TrySet(pid, raw, "p_pitch", v => pid.P_Pitch = v);
        TrySet(pid, raw, "i_pitch", v => pid.I_Pitch = v);
        TrySet(pid, raw, "d_pitch", v => pid.D_Pitch = v);
        TrySet(pid, raw, "f_pitch", v => pid.F_Pitch = v);
        TrySet(pid, raw, "p_yaw", v => pid.P_Yaw = v);
        TrySet(pid, raw, "i_yaw", v => pid.I_Yaw = v);
        TrySet(pid, raw, "d_yaw", v => pid.D_Yaw = v);
        TrySet(pid, raw, "f_yaw", v => pid.F_Yaw = v);
        TrySet(pid, raw, "d_min_roll", v => pid.DMin_Roll = v);
        TrySet(pid, raw, "d_min_pitch", v => pid.DMin_Pitch = v);
        TrySet(pid, raw, "d_min_yaw", v => pid.DMin_Yaw = v);
        TrySet(pid, raw, "d_max_gain", v => pid.DMaxGain = v);
        TrySet(pid, raw, "d_max_advance", v => pid.DMaxAdvance = v);
        TrySet(pid, raw, "feedforward_max_rate_limit", v => pid.FeedforwardMaxRateLimit = v);
        TrySet(pid, raw, "feedforward_smooth_factor", v => pid.FeedforwardSmoothFactor = v);
        TrySet(pid, raw, "feedforward_jitter_factor", v => pid.FeedforwardJitterFactor = v);
        // An absent key becomes the empty string and so OFF, which replaces any earlier value.
        pid.FeedforwardAveraging = ParseFeedforwardAveraging(GetRawString(raw, "feedforward_averaging") ?? "");
        TrySet(pid, raw, "feedforward_transition", v => pid.FeedforwardTransition = v);
        TrySet(pid, raw, "feedforward_boost", v => pid.FeedforwardBoost = v);
        // ParseFilterType turns a missing key into BIQUAD, so this always overwrites the filter
        // type copied from the config.
        pid.DtermLpf1Type = ParseFilterType(GetRawString(raw, "dterm_lpf1_type"));
        TrySet(pid, raw, "dterm_lpf1_static_hz", v => pid.DtermLpf1StaticHz = v);
        TrySet(pid, raw, "dterm_lpf1_dyn_min_hz", v => pid.DtermLpf1DynMinHz = v);
        TrySet(pid, raw, "dterm_lpf1_dyn_max_hz", v => pid.DtermLpf1DynMaxHz = v);
        TrySet(pid, raw, "dterm_lpf1_dyn_expo", v => pid.DtermLpf1DynExpo = v);
        pid.DtermLpf2Type = ParseFilterType(GetRawString(raw, "dterm_lpf2_type"));
        TrySet(pid, raw, "dterm_lpf2_static_hz", v => pid.DtermLpf2StaticHz = v);
        TrySet(pid, raw, "dterm_notch_hz", v => pid.DtermNotchHz = v);
        TrySet(pid, raw, "dterm_notch_cutoff", v => pid.DtermNotchCutoff = v);
        // Like the other ParseEnum lines here, a missing or unrecognised value sets the stated
        // default rather than leaving the field alone.
        pid.ITermRelax = ParseEnum(GetRawString(raw, "iterm_relax"), ITermRelaxMode.OFF);
        pid.ITermRelaxType = ParseEnum(GetRawString(raw, "iterm_relax_type"), ITermRelaxCutoffType.GYRO);
        TrySet(pid, raw, "iterm_relax_cutoff", v => pid.ITermRelaxCutoff = v);
        TrySet(pid, raw, "iterm_windup", v => pid.ITermWindup = v);
        TrySet(pid, raw, "iterm_limit", v => pid.ITermLimit = v);
        TrySet(pid, raw, "iterm_rotation", v => pid.ITermRotation = v);
        TrySet(pid, raw, "pidsum_limit", v => pid.PidsumLimit = v);
        TrySet(pid, raw, "pidsum_limit_yaw", v => pid.PidsumLimitYaw = v);
        TrySet(pid, raw, "yaw_lowpass_hz", v => pid.YawLowpassHz = v);
        TrySet(pid, raw, "anti_gravity_gain", v => pid.AntiGravityGain = v);
        TrySet(pid, raw, "anti_gravity_cutoff_hz", v => pid.AntiGravityCutoffHz = v);
        TrySet(pid, raw, "anti_gravity_p_gain", v => pid.AntiGravityPGain = v);
        TrySet(pid, raw, "acc_limit_yaw", v => pid.AccLimitYaw = v);
        TrySet(pid, raw, "acc_limit", v => pid.AccLimit = v);
        // PidAtMinThrottle is a bool property, so this call binds to the bool overload and 'OFF'
        // writes false.
        TrySet(pid, raw, "pid_at_min_throttle", v => pid.PidAtMinThrottle = v);
        TrySet(pid, raw, "crash_dthreshold", v => pid.CrashDthreshold = v);
        TrySet(pid, raw, "crash_gthreshold", v => pid.CrashGthreshold = v);
        TrySet(pid, raw, "crash_setpoint_threshold", v => pid.CrashSetpointThreshold = v);
        TrySet(pid, raw, "crash_time", v => pid.CrashTime = v);
        TrySet(pid, raw, "crash_delay", v => pid.CrashDelay = v);
        TrySet(pid, raw, "crash_recovery_angle", v => pid.CrashRecoveryAngle = v);
        TrySet(pid, raw, "crash_recovery_rate", v => pid.CrashRecoveryRate = v);
        TrySet(pid, raw, "crash_limit_yaw", v => pid.CrashLimitYaw = v);
        TrySet(pid, raw, "crash_recovery", v => pid.CrashRecovery = v);
        TrySet(pid, raw, "throttle_boost", v => pid.ThrottleBoost = v);
        TrySet(pid, raw, "throttle_boost_cutoff", v => pid.ThrottleBoostCutoff = v);
        TrySet(pid, raw, "acro_trainer_angle_limit", v => pid.AcroTrainerAngleLimit = v);
        TrySet(pid, raw, "acro_trainer_lookahead_ms", v => pid.AcroTrainerLookaheadMs = v);
        pid.AcroTrainerDebugAxis = ParseEnum(GetRawString(raw, "acro_trainer_debug_axis"), AcroTrainerDebugAxis.ROLL);
        TrySet(pid, raw, "acro_trainer_gain", v => pid.AcroTrainerGain = v);
        TrySet(pid, raw, "angle_p_gain", v => pid.AnglePGain = v);
        TrySet(pid, raw, "angle_feedforward", v => pid.AngleFeedforward = v);
        TrySet(pid, raw, "angle_feedforward_smoothing_ms", v => pid.AngleFeedforwardSmoothingMs = v);
        TrySet(pid, raw, "angle_limit", v => pid.AngleLimit = v);
        TrySet(pid, raw, "angle_earth_ref", v => pid.AngleEarthRef = v);
        TrySet(pid, raw, "horizon_level_strength", v => pid.HorizonLevelStrength = v);
        TrySet(pid, raw, "horizon_limit_sticks", v => pid.HorizonLimitSticks = v);
        TrySet(pid, raw, "horizon_limit_degrees", v => pid.HorizonLimitDegrees = v);
        TrySet(pid, raw, "horizon_ignore_sticks", v => pid.HorizonIgnoreSticks = v);
        TrySet(pid, raw, "horizon_delay_ms", v => pid.HorizonDelayMs = v);
        TrySet(pid, raw, "abs_control_gain", v => pid.AbsControlGain = v);
        TrySet(pid, raw, "abs_control_limit", v => pid.AbsControlLimit = v);
        TrySet(pid, raw, "abs_control_error_limit", v => pid.AbsControlErrorLimit = v);
        TrySet(pid, raw, "abs_control_cutoff", v => pid.AbsControlCutoff = v);
        TrySet(pid, raw, "use_integrated_yaw", v => pid.UseIntegratedYaw = v);
        TrySet(pid, raw, "integrated_yaw_relax", v => pid.IntegratedYawRelax = v);
        TrySet(pid, raw, "motor_output_limit", v => pid.MotorOutputLimit = v);
        TrySet(pid, raw, "auto_profile_cell_count", v => pid.AutoProfileCellCount = v);
        TrySet(pid, raw, "vbat_sag_compensation", v => pid.VbatSagCompensation = v);
        pid.LaunchControlMode = ParseEnum(GetRawString(raw, "launch_control_mode"), LaunchControlMode.NORMAL);
        TrySet(pid, raw, "launch_trigger_allow_reset", v => pid.LaunchTriggerAllowReset = v);
        TrySet(pid, raw, "launch_trigger_throttle_percent", v => pid.LaunchTriggerThrottlePercent = v);
        TrySet(pid, raw, "launch_angle_limit", v => pid.LaunchAngleLimit = v);
        TrySet(pid, raw, "launch_control_gain", v => pid.LaunchControlGain = v);
        TrySet(pid, raw, "thrust_linear", v => pid.ThrustLinear = v);
        TrySet(pid, raw, "transient_throttle_limit", v => pid.TransientThrottleLimit = v);
        TrySet(pid, raw, "dyn_idle_min_rpm", v => pid.DynIdleMinRpm = v);
        TrySet(pid, raw, "dyn_idle_p_gain", v => pid.DynIdlePGain = v);
        TrySet(pid, raw, "dyn_idle_i_gain", v => pid.DynIdleIGain = v);
        TrySet(pid, raw, "dyn_idle_d_gain", v => pid.DynIdleDGain = v);
        TrySet(pid, raw, "dyn_idle_max_increase", v => pid.DynIdleMaxIncrease = v);
        TrySet(pid, raw, "dyn_idle_start_increase", v => pid.DynIdleStartIncrease = v);
        TrySet(pid, raw, "level_race_mode", v => pid.LevelRaceMode = v);
        pid.SimplifiedPidsMode = ParseEnum(GetRawString(raw, "simplified_pids_mode"), SimplifiedPidsMode.OFF);
        TrySet(pid, raw, "simplified_master_multiplier", v => pid.SimplifiedMasterMultiplier = v);
        TrySet(pid, raw, "simplified_i_gain", v => pid.SimplifiedIGain = v);
        TrySet(pid, raw, "simplified_d_gain", v => pid.SimplifiedDGain = v);
        TrySet(pid, raw, "simplified_pi_gain", v => pid.SimplifiedPiGain = v);
        TrySet(pid, raw, "simplified_dmax_gain", v => pid.SimplifiedDmaxGain = v);
        TrySet(pid, raw, "simplified_feedforward_gain", v => pid.SimplifiedFeedforwardGain = v);
        TrySet(pid, raw, "simplified_pitch_d_gain", v => pid.SimplifiedPitchDGain = v);
        TrySet(pid, raw, "simplified_pitch_pi_gain", v => pid.SimplifiedPitchPiGain = v);
        TrySet(pid, raw, "simplified_dterm_filter", v => pid.SimplifiedDtermFilter = v);
        TrySet(pid, raw, "simplified_dterm_filter_multiplier", v => pid.SimplifiedDtermFilterMultiplier = v);
        pid.TpaMode = ParseEnum(GetRawString(raw, "tpa_mode"), TpaMode.PD);
        TrySet(pid, raw, "tpa_rate", v => pid.TpaRate = v);
        TrySet(pid, raw, "tpa_breakpoint", v => pid.TpaBreakpoint = v);
        TrySet(pid, raw, "tpa_low_rate", v => pid.TpaLowRate = v);
        TrySet(pid, raw, "tpa_low_breakpoint", v => pid.TpaLowBreakpoint = v);
        TrySet(pid, raw, "tpa_low_always", v => pid.TpaLowAlways = v);
        TrySet(pid, raw, "ez_landing_threshold", v => pid.EzLandingThreshold = v);
        TrySet(pid, raw, "ez_landing_limit", v => pid.EzLandingLimit = v);
        TrySet(pid, raw, "ez_landing_speed", v => pid.EzLandingSpeed = v);
        TrySet(pid, raw, "throttle_limit_type", v => pid.ThrottleLimitType = v);
        TrySet(pid, raw, "throttle_limit_percent", v => pid.ThrottleLimitPercent = v);
    }

    /// <summary>
    /// Uses the same two layers as the PID build: the typed rate fields first, then FillRateFromRaw
    /// overlays the flat map, which holds the last write of each key in the file. RateProfileName
    /// is not set here, and RateProfileIndex is 0.
    /// </summary>
    public static RateConfig BuildRateConfig(FlightCliConfig cli)
    {
        RateConfig rate = new()
        {
            RateProfileIndex = 0,
            RatesType = cli.RatesType,
            QuickratesRcExpo = cli.QuickratesRcExpo,
            RollRcRate = cli.RollRcRate,
            PitchRcRate = cli.PitchRcRate,
            YawRcRate = cli.YawRcRate,
            RollSRate = cli.RollSRate,
            PitchSRate = cli.PitchSRate,
            YawSRate = cli.YawSRate,
            RollExpo = cli.RollExpo,
            PitchExpo = cli.PitchExpo,
            YawExpo = cli.YawExpo,
            RollRateLimit = cli.RollRateLimit,
            PitchRateLimit = cli.PitchRateLimit,
            YawRateLimit = cli.YawRateLimit,
            ThrottleLimitType = cli.ThrottleLimitType,
            ThrottleLimitPercent = cli.ThrottleLimitPercent
        };
        FillRateFromRaw(rate, cli.RawSettings);
        return rate;
    }

    /// <summary>
    /// An index outside 0 to 3, or a rate profile with no recorded lines, falls back to the base
    /// build with index 0. Otherwise the rate profile's own lines overlay a copy of the flat map.
    /// </summary>
    public static RateConfig BuildRateConfig(FlightCliConfig cli, int rateProfileIndex)
    {
        if (rateProfileIndex < 0 || rateProfileIndex >= 4)
            return BuildRateConfig(cli);

        var rateOverrides = cli.RatedSettings.ElementAtOrDefault(rateProfileIndex);
        if (rateOverrides == null || rateOverrides.Count == 0)
            return BuildRateConfig(cli);

        // Copying leaves cli.RawSettings unchanged while this rate profile's lines take priority.
        // Keys it never set come from the last write anywhere in the file.
        Dictionary<string, string> merged = new Dictionary<string, string>(cli.RawSettings);
        foreach (var kvp in rateOverrides)
            merged[kvp.Key] = kvp.Value;

        // The name comes only from this rate profile's own lines, not the merged map. A rate
        // profile without rateprofile_name gets null even when another has a name, and
        // FillRateFromRaw never touches it.
        RateConfig rate = new()
        {
            RateProfileIndex = rateProfileIndex,
            RateProfileName = rateOverrides.GetValueOrDefault("rateprofile_name")
        };
        FillRateFromRaw(rate, merged);
        return rate;
    }

    /// <summary>
    /// Overlays rate fields from the map, and integer keys change a field only when present and an
    /// integer. An empty map returns at once. Otherwise RatesType is assigned every time and
    /// becomes ACTUAL when its key is missing or unknown.
    /// </summary>
    private static void FillRateFromRaw(RateConfig rate, Dictionary<string, string> raw)
    {
        if (raw.Count == 0)
            return;

        rate.RatesType = ParseEnum(GetRawString(raw, "rates_type"), RatesTypeEnum.ACTUAL);
        TrySet(rate, raw, "quickrates_rc_expo", v => rate.QuickratesRcExpo = v);
        TrySet(rate, raw, "roll_rc_rate", v => rate.RollRcRate = v);
        TrySet(rate, raw, "pitch_rc_rate", v => rate.PitchRcRate = v);
        TrySet(rate, raw, "yaw_rc_rate", v => rate.YawRcRate = v);
        TrySet(rate, raw, "roll_srate", v => rate.RollSRate = v);
        TrySet(rate, raw, "pitch_srate", v => rate.PitchSRate = v);
        TrySet(rate, raw, "yaw_srate", v => rate.YawSRate = v);
        TrySet(rate, raw, "roll_expo", v => rate.RollExpo = v);
        TrySet(rate, raw, "pitch_expo", v => rate.PitchExpo = v);
        TrySet(rate, raw, "yaw_expo", v => rate.YawExpo = v);
        // thr_mid and thr_expo are read first, and throttle_mid and throttle_expo are tried only
        // when the field is still 0 after that. So thr_mid 0 with throttle_mid 50 gives 50, while
        // thr_mid 35 stays 35 whatever throttle_mid holds.
        TrySet(rate, raw, "thr_mid", v => rate.ThrottleMid = v);
        TrySet(rate, raw, "thr_expo", v => rate.ThrottleExpo = v);
        if (rate.ThrottleMid == 0) TrySet(rate, raw, "throttle_mid", v => rate.ThrottleMid = v);
        if (rate.ThrottleExpo == 0) TrySet(rate, raw, "throttle_expo", v => rate.ThrottleExpo = v);
        TrySet(rate, raw, "throttle_limit_type", v => rate.ThrottleLimitType = v);
        TrySet(rate, raw, "throttle_limit_percent", v => rate.ThrottleLimitPercent = v);
        TrySet(rate, raw, "roll_rate_limit", v => rate.RollRateLimit = v);
        TrySet(rate, raw, "pitch_rate_limit", v => rate.PitchRateLimit = v);
        TrySet(rate, raw, "yaw_rate_limit", v => rate.YawRateLimit = v);
        TrySet(rate, raw, "roll_rate_acc_limit", v => rate.RollRateAccLimit = v);
        TrySet(rate, raw, "pitch_rate_acc_limit", v => rate.PitchRateAccLimit = v);
        TrySet(rate, raw, "yaw_rate_acc_limit", v => rate.YawRateAccLimit = v);
        TrySet(rate, raw, "dterm_hysteresis", v => rate.DtermHysteresis = v);
        TrySet(rate, raw, "dterm_jitter_amount", v => rate.DtermJitterAmount = v);
        TrySet(rate, raw, "dterm_expo", v => rate.DtermExpo = v);
        TrySet(rate, raw, "dterm_feel", v => rate.DtermFeelPercent = v);
        TrySet(rate, raw, "dterm_lpf_cutoff", v => rate.DtermLpfCutoff = v);
        TrySet(rate, raw, "angle_mode_range_low", v => rate.AngleModeRangeLow = v);
        TrySet(rate, raw, "angle_mode_range_high", v => rate.AngleModeRangeHigh = v);
        TrySet(rate, raw, "horizon_t_effector", v => rate.HorizonTEffector = v);
        TrySet(rate, raw, "horizon_t_transition", v => rate.HorizonTTransition = v);
        TrySet(rate, raw, "horizon_limit", v => rate.HorizonLimit = v);
        TrySet(rate, raw, "rc_rate_yaw", v => rate.RcRateYaw = v);
        TrySet(rate, raw, "rc_rate_pitch", v => rate.RcRatePitch = v);
        TrySet(rate, raw, "rc_pitch_expo", v => rate.RcPitchExpo = v);
        TrySet(rate, raw, "rc_yaw_expo", v => rate.RcYawExpo = v);
        TrySet(rate, raw, "roll_pitch_rate", v => rate.RollPitchRate = v);
    }

    /// <summary>
    /// The first argument is not read by the body. A missing key or a non-integer value leaves the
    /// target unchanged, unlike ParseInt, which writes 0.
    /// </summary>
    private static void TrySet(RateConfig rate, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    /// <summary>
    /// Writes whenever the key exists, so 'OFF' or any unrecognised word gives false.
    /// </summary>
    private static void TrySet(RateConfig rate, Dictionary<string, string> raw, string key, Action<bool> setter)
    {
        if (raw.TryGetValue(key, out string? s))
            setter(ParseBool(s));
    }

    /// <summary>
    /// Copies the typed master fields, then reads many keys that exist only in RawSettings. Unlike
    /// the PID and rate builds, the map does not overlay the typed fields again, so they reflect
    /// master-section lines only.
    /// </summary>
    public static MasterConfig BuildMasterConfig(FlightCliConfig cli)
    {
        MasterConfig master = new()
        {
            BoardName = cli.BoardName,
            ManufacturerId = cli.ManufacturerId,
            CraftName = cli.CraftName,
            FirmwareVersion = cli.FirmwareVersion,
            FirmwareType = cli.FirmwareType,
            PidProcessDenom = cli.PidProcessDenom,
            SmallAngle = cli.SmallAngle,
            MotorPwmProtocol = cli.MotorPwmProtocol,
            MotorPoles = cli.MotorPoles,
            DshotIdleValue = cli.DshotIdleValue,
            DshotBidir = cli.DshotBidir,
            YawMotorsReversed = cli.YawMotorsReversed,
            VbatMaxCellVoltage = cli.VbatMaxCellVoltage,
            VbatWarningCellVoltage = cli.VbatWarningCellVoltage,
            VbatScale = cli.VbatScale,
            DynNotchCount = cli.DynNotchCount,
            DynNotchQ = cli.DynNotchQ,
            DynNotchMinHz = cli.DynNotchMinHz,
            DynNotchMaxHz = cli.DynNotchMaxHz,
            AlignBoardYaw = cli.AlignBoardYaw,
            DebugMode = cli.DebugMode,
            Features = cli.Features,
            AuxChannels = cli.AuxChannels
        };

        var raw = cli.RawSettings;
        // With no settings at all, the typed values from the initializer are returned as they are,
        // and every property read only from the map keeps MasterConfig's default.
        if (raw.Count == 0) return master;

        // Hardware names are kept as raw text and set only when present.
        if (raw.TryGetValue("acc_hardware", out string? acc)) master.AccHardware = acc;
        if (raw.TryGetValue("baro_hardware", out string? baro)) master.BaroHardware = baro;
        if (raw.TryGetValue("mag_hardware", out string? mag)) master.MagHardware = mag;
        TrySet(master, raw, "gyro_sync_denom", v => master.GyroSyncDenom = v);
        if (raw.TryGetValue("gyro_use_32khz", out string? g32)) master.GyroUse32kHz = ParseBool(g32);
        if (raw.TryGetValue("gyro_high_fsr", out string? fsr)) master.GyroHighFsr = ParseBool(fsr);
        // Assigned unconditionally, so a missing pilot_name sets null.
        master.PilotName = GetRawString(raw, "pilot_name");
        TrySet(master, raw, "fpv_cam_angle_degrees", v => master.FpvCamAngleDegrees = v);
        TrySet(master, raw, "auto_disarm_delay", v => master.AutoDisarmDelay = v);
        if (raw.TryGetValue("disarm_kill_switch", out string? dks)) master.DisarmKillSwitch = ParseBool(dks);
        if (raw.TryGetValue("gyro_cal_on_first_arm", out string? gcoa)) master.GyroCalOnFirstArm = ParseBool(gcoa);
        TrySet(master, raw, "align_board_roll", v => master.AlignBoardRoll = v);
        TrySet(master, raw, "align_board_pitch", v => master.AlignBoardPitch = v);
        TrySet(master, raw, "gyro_align_roll", v => master.AlignGyroRoll = v);
        TrySet(master, raw, "gyro_align_pitch", v => master.AlignGyroPitch = v);
        TrySet(master, raw, "gyro_align_yaw", v => master.AlignGyroYaw = v);
        TrySet(master, raw, "mag_align_roll", v => master.AlignMagRoll = v);
        TrySet(master, raw, "mag_align_pitch", v => master.AlignMagPitch = v);
        TrySet(master, raw, "mag_align_yaw", v => master.AlignMagYaw = v);
        TrySet(master, raw, "acc_trim_roll", v => master.AccTrimRoll = v);
        TrySet(master, raw, "acc_trim_pitch", v => master.AccTrimPitch = v);
        TrySet(master, raw, "dshot_beacon_tone", v => master.DshotBeaconTone = v);
        TrySet(master, raw, "beeper", v => master.BeeperConfig = v);
        // Parsed with the invariant culture so that '0.5' reads the same under any system locale.
        // A value such as '0,5' fails and leaves the field unchanged.
        if (raw.TryGetValue("gyro_filter_coefficient", out string? gfc) && double.TryParse(gfc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gfcd)) master.GyroFilterCoefficient = gfcd;
        if (raw.TryGetValue("dterm_filter_coefficient", out string? dfc) && double.TryParse(dfc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dfcd)) master.DTermFilterCoefficient = dfcd;
        // Both gyro filter types are always overwritten and become BIQUAD when their key is
        // absent.
        master.GyroLpf1Type = ParseFilterType(GetRawString(raw, "gyro_lpf1_type"));
        TrySet(master, raw, "gyro_lpf1_cutoff", v => master.GyroLpf1Cutoff = v);
        master.GyroLpf2Type = ParseFilterType(GetRawString(raw, "gyro_lpf2_type"));
        TrySet(master, raw, "gyro_rpm_filter_count", v => master.GyroRpmFilterCount = v);
        TrySet(master, raw, "gyro_rpm_filter_min_hz", v => master.GyroRpmFilterMinHz = v);
        TrySet(master, raw, "gyro_rpm_filter_harmonic_freq", v => master.GyroRpmFilterHarmonicFreq = v);
        {
            // The type is read only when yaw_lowspeed_filter has a non-empty value. It then
            // defaults to PT1, not the BIQUAD that a missing key gives elsewhere, but a present
            // yet unrecognised type still gives BIQUAD. The bare braces keep these locals in their
            // own scope.
            var yawLowspeed = GetRawString(raw, "yaw_lowspeed_filter");
            if (!string.IsNullOrEmpty(yawLowspeed))
            {
                master.YawLowspeedFilterEnabled = ParseBool(yawLowspeed);
                var yawType = GetRawString(raw, "yaw_lowspeed_filter_type");
                master.YawLowspeedFilterType = yawType != null ? ParseFilterType(yawType) : FilterType.PT1;
            }
        }
        TrySet(master, raw, "yaw_lpf_cutoff", v => master.YawLpfCutoff = v);
        TrySet(master, raw, "yaw_lpf_static_hz", v => master.YawLpfStaticHz = v);
        TrySet(master, raw, "gyro_hardware_lpf", v => master.GyroHardwareLpf = v);
        TrySet(master, raw, "gyro_32khz_hardware_lpf", v => master.Gyro32kHzHardwareLpf = v);
        TrySet(master, raw, "gyro_notch_hz", v => master.GryoNotch1Hz = v);
        TrySet(master, raw, "gyro_notch_cutoff", v => master.GryoNotch1Cutoff = v);
        TrySet(master, raw, "gyro_notch2_hz", v => master.GryoNotch2Hz = v);
        TrySet(master, raw, "gyro_notch2_cutoff", v => master.GryoNotch2Cutoff = v);
        TrySet(master, raw, "dterm_lowpass_hz", v => master.DtermLpfCutoff = v);
        // The lowpass key name is preferred, and the lpf name is used only when the first is
        // absent. The result is always assigned and is BIQUAD when neither key exists.
        master.DtermLpfType = ParseFilterType(GetRawString(raw, "dterm_lowpass_type") ?? GetRawString(raw, "dterm_lpf_type"));
        TrySet(master, raw, "dterm_lowpass2_hz", v => master.DtermLpf2StaticHz = v);
        master.DtermLpf2Type = ParseFilterType(GetRawString(raw, "dterm_lowpass2_type") ?? GetRawString(raw, "dterm_lpf2_type"));
        TrySet(master, raw, "dterm_lowpass_dyn_min_hz", v => master.DtermLpfDynMinHz = v);
        TrySet(master, raw, "dterm_lowpass_dyn_max_hz", v => master.DtermLpfDynMaxHz = v);
        TrySet(master, raw, "dyn_lpf_curve_expo", v => master.DynLpfCurveExpo = v);
        TrySet(master, raw, "dyn_notch_range", v => master.DynNotchRange = v);
        TrySet(master, raw, "dyn_notch_width_percent", v => master.DynNotchWidthPercent = v);
        TrySet(master, raw, "gyro_calib_duration", v => master.GyroCalibDuration = v);
        TrySet(master, raw, "gyro_offset_yaw", v => master.GyroOffsetYaw = v);
        TrySet(master, raw, "gyro_movement_calib_threshold", v => master.GyroMovementCalibThreshold = v);
        TrySet(master, raw, "min_throttle", v => master.MinThrottle = v);
        TrySet(master, raw, "max_throttle", v => master.MaxThrottle = v);
        TrySet(master, raw, "min_command", v => master.MinCommand = v);
        if (raw.TryGetValue("use_unsynced_pwm", out string? uup)) master.UseUnsyncedPwm = ParseBool(uup);
        TrySet(master, raw, "motor_pwm_rate", v => master.MotorPwmRate = v);
        TrySet(master, raw, "motor_idle", v => master.MotorIdle = v);
        TrySet(master, raw, "loop_time", v => master.LoopTime = v);
        // mixer goes through the int TrySet, so a value such as 'QUADX' leaves MixerType
        // unchanged. Only numeric text is stored.
        TrySet(master, raw, "mixer", v => master.MixerType = v);
        if (raw.TryGetValue("reverse_motor_dir", out string? rmd)) master.ReverseMotorDir = ParseBool(rmd);

        return master;
    }

    /// <summary>
    /// Unlike the PID, rate and master builds, this has no early return for an empty map. On an
    /// empty map every string property becomes null, and the integer properties keep their
    /// defaults.
    /// </summary>
    public static AuxChannelsConfig BuildAuxChannelsConfig(FlightCliConfig cli)
    {
        AuxChannelsConfig aux = new()
        {
            AuxChannels = cli.AuxChannels
        };

        var raw = cli.RawSettings;
        aux.RcInterp = GetRawString(raw, "rc_interp");
        aux.RcInterpCh = GetRawString(raw, "rc_interp_ch");
        aux.RcSmoothingType = GetRawString(raw, "rc_smoothing_type");
        TrySet(aux, raw, "rc_smoothing_input_cutoff", v => aux.RcSmoothingInputCutoff = v);
        TrySet(aux, raw, "rc_smoothing_derivative_cutoff", v => aux.RcSmoothingDerivativeCutoff = v);
        aux.RcSmoothingInputType = GetRawString(raw, "rc_smoothing_input_type");
        aux.RcSmoothingDerivativeType = GetRawString(raw, "rc_smoothing_derivative_type");
        TrySet(aux, raw, "rc_smoothing_auto_smoothness", v => aux.RcSmoothingAutoSmoothness = v);
        TrySet(aux, raw, "rc_deadband", v => aux.RcDeadband = v);
        TrySet(aux, raw, "yaw_deadband", v => aux.YawDeadband = v);
        TrySet(aux, raw, "deadband3d", v => aux.Deadband3d = v);
        TrySet(aux, raw, "stick_deadband", v => aux.StickDeadband = v);
        TrySet(aux, raw, "stick_deadband_threshold", v => aux.StickDeadbandThreshold = v);
        {
            // StickCommandsEnabled changes only for a non-empty value. A missing key keeps
            // AuxChannelsConfig's default rather than forcing false.
            var sce = GetRawString(raw, "stick_commands_enable");
            if (!string.IsNullOrEmpty(sce)) aux.StickCommandsEnabled = ParseBool(sce);
        }
        TrySet(aux, raw, "rc_smoothing_setpoint_cutoff", v => aux.RcSmoothingSetpointCutoff = v);
        TrySet(aux, raw, "rc_smoothing_throttle_cutoff", v => aux.RcSmoothingThrottleCutoff = v);
        TrySet(aux, raw, "rc_smoothing_feedforward_cutoff", v => aux.RcSmoothingFeedforwardCutoff = v);
        TrySet(aux, raw, "rc_smoothing_auto_factor_throttle", v => aux.RcSmoothingAutoFactorThrottle = v);
        TrySet(aux, raw, "alt_hold_deadband", v => aux.AltHoldDeadband = v);
        TrySet(aux, raw, "stick_min", v => aux.StickMin = v);
        TrySet(aux, raw, "stick_center", v => aux.StickCenter = v);
        TrySet(aux, raw, "stick_max", v => aux.StickMax = v);
        TrySet(aux, raw, "air_mode_activate_threshold", v => aux.AirModeActivateThreshold = v);
        // fpv_cam_angle_degrees is read into the master, aux and receiver views alike, so all
        // three carry the same value.
        TrySet(aux, raw, "fpv_cam_angle_degrees", v => aux.FpvCamAngleDegrees = v);
        TrySet(aux, raw, "rc_interpolation_interval", v => aux.RcInterpolationInterval = v);
        TrySet(aux, raw, "rc_interpolation_channels", v => aux.RcInterpolationChannels = v);

        return aux;
    }

    /// <summary>
    /// Takes the failsafe channel entries from the parsed config and reads receiver keys from the
    /// flat map. String keys are assigned unconditionally and become null when absent; integer keys
    /// change only when present and an integer.
    /// </summary>
    public static ReceiverConfig BuildReceiverConfig(FlightCliConfig cli)
    {
        ReceiverConfig rx = new()
        {
            RxFailChannels = cli.RxFailChannels
        };

        var raw = cli.RawSettings;
        // Both provider keys are read independently, and neither falls back to the other.
        rx.SerialRxProvider = GetRawString(raw, "serialrx_provider");
        rx.RxProvider = GetRawString(raw, "rx_provider");
        rx.RcMap = GetRawString(raw, "rc_map");
        rx.RxMap = GetRawString(raw, "rx_map");
        TrySet(rx, raw, "mid_rc", v => rx.MidRc = v);
        TrySet(rx, raw, "rx_min_usec", v => rx.RxMinUsec = v);
        TrySet(rx, raw, "rx_max_usec", v => rx.RxMaxUsec = v);
        TrySet(rx, raw, "min_check", v => rx.MinCheck = v);
        TrySet(rx, raw, "max_check", v => rx.MaxCheck = v);
        TrySet(rx, raw, "deadband", v => rx.Deadband = v);
        TrySet(rx, raw, "yaw_deadband", v => rx.YawDeadband = v);
        TrySet(rx, raw, "deadband3d_throttle", v => rx.Deadband3dThrottle = v);
        TrySet(rx, raw, "rssi_channel", v => rx.RssiChannel = v);
        TrySet(rx, raw, "rssi_offset", v => rx.RssiOffset = v);
        TrySet(rx, raw, "rssi_scale", v => rx.RssiScale = v);
        rx.RssiType = GetRawString(raw, "rssi_type");
        rx.TelemetryBaudrate = GetRawString(raw, "telemetry_baudrate");
        {
            // Only a non-empty value changes TelemetryReinverted. The same pattern guards
            // SerialModeEnabled below.
            var rt = GetRawString(raw, "telemetry_reinverted");
            if (!string.IsNullOrEmpty(rt)) rx.TelemetryReinverted = ParseBool(rt);
        }
        rx.BindPhrase = GetRawString(raw, "elrs_bind_phrase");
        rx.ElrsUid = GetRawString(raw, "elrs_uid");
        TrySet(rx, raw, "elrs_model_id", v => rx.ElrsModelId = v);
        TrySet(rx, raw, "fpv_cam_angle_degrees", v => rx.FpvCamAngleDegrees = v);
        TrySet(rx, raw, "rc_smoothing", v => rx.RcSmoothing = v);
        TrySet(rx, raw, "rc_smoothing_setpoint_cutoff", v => rx.RcSmoothingSetpointCutoff = v);
        TrySet(rx, raw, "rc_smoothing_throttle_cutoff", v => rx.RcSmoothingThrottleCutoff = v);
        TrySet(rx, raw, "rc_smoothing_feedforward_cutoff", v => rx.RcSmoothingFeedforwardCutoff = v);
        TrySet(rx, raw, "rc_smoothing_auto_factor", v => rx.RcSmoothingAutoFactor = v);
        TrySet(rx, raw, "rc_smoothing_auto_factor_throttle", v => rx.RcSmoothingAutoFactorThrottle = v);
        // Works like the int TrySet: the value is set only when the key is present and an integer.
        if (raw.TryGetValue("rx_spi_protocol", out string? rsp) && int.TryParse(rsp, out int rspInt)) rx.RxSpiProtocol = rspInt;
        TrySet(rx, raw, "spektrum_sat_bind", v => rx.SpektrumSatBind = v);
        {
            var ss = GetRawString(raw, "serial_mode");
            if (!string.IsNullOrEmpty(ss)) rx.SerialModeEnabled = ParseBool(ss);
        }
        rx.NlcMode = GetRawString(raw, "nlc_mode");
        TrySet(rx, raw, "nlc_deadband", v => rx.NlcDeadband = v);

        return rx;
    }

    /// <summary>
    /// Builds the failsafe and GPS rescue view. Several string keys are assigned unconditionally
    /// and become null when absent. FailsafeProcedure and the bool flags change only when their key
    /// has a non-empty value.
    /// </summary>
    public static GPSRescueConfig BuildGPSRescueConfig(FlightCliConfig cli)
    {
        GPSRescueConfig fs = new()
        {
            RxFailChannels = cli.RxFailChannels
        };

        var raw = cli.RawSettings;
        // failsafe_delay is copied into GuardTime as read, with no scaling.
        TrySet(fs, raw, "failsafe_delay", v => fs.GuardTime = v);
        // rx_min_usec and rx_max_usec are read here as well as in BuildReceiverConfig, so both
        // views get the same values.
        TrySet(fs, raw, "rx_min_usec", v => fs.RxMinUsec = v);
        TrySet(fs, raw, "rx_max_usec", v => fs.RxMaxUsec = v);
        TrySet(fs, raw, "failsafe_throttle", v => fs.FailsafeThrottle = v);
        TrySet(fs, raw, "failsafe_off_delay", v => fs.FailsafeOffDelay = v);
        TrySet(fs, raw, "failsafe_throttle_low_delay", v => fs.FailsafeThrottleLowDelay = v);
        TrySet(fs, raw, "failsafe_stage_2_delay", v => fs.FailsafeStage2Delay = v);
        TrySet(fs, raw, "failsafe_stage_2_throttle", v => fs.FailsafeStage2Throttle = v);
        fs.FailsafeSwitchMode = GetRawString(raw, "failsafe_switch_mode");
        // failsafe_kill_switch is used when failsafe_switch_mode is missing or empty. If both are
        // missing the property is null.
        if (string.IsNullOrEmpty(fs.FailsafeSwitchMode)) fs.FailsafeSwitchMode = GetRawString(raw, "failsafe_kill_switch");
        {
            var fp = GetRawString(raw, "failsafe_procedure");
            // A missing or empty procedure keeps GPSRescueConfig's own default rather than setting
            // null.
            if (!string.IsNullOrEmpty(fp)) fs.FailsafeProcedure = fp;
        }
        TrySet(fs, raw, "gps_rescue_angle", v => fs.GpsRescueAngle = v);
        TrySet(fs, raw, "gps_rescue_initial_climb", v => fs.GpsRescueInitialClimbM = v);
        TrySet(fs, raw, "gps_rescue_return_altitude", v => fs.GpsRescueReturnAltitudeM = v);
        TrySet(fs, raw, "gps_rescue_descent_distance", v => fs.GpsRescueDescentDistanceM = v);
        TrySet(fs, raw, "gps_rescue_ground_speed", v => fs.GpsRescueGroundSpeed = v);
        TrySet(fs, raw, "gps_rescue_throttle_min", v => fs.GpsRescueThrottleMin = v);
        TrySet(fs, raw, "gps_rescue_throttle_max", v => fs.GpsRescueThrottleMax = v);
        TrySet(fs, raw, "gps_rescue_throttle_hover", v => fs.GpsRescueThrottleHover = v);
        TrySet(fs, raw, "gps_rescue_min_sats", v => fs.GpsRescueMinSats = v);
        fs.GpsRescueSanityChecks = GetRawString(raw, "gps_rescue_sanity_checks");
        fs.GpsRescueAltitudeMode = GetRawString(raw, "gps_rescue_altitude_mode");
        TrySet(fs, raw, "gps_rescue_ascend_rate", v => fs.GpsRescueAscendRate = v);
        TrySet(fs, raw, "gps_rescue_descend_rate", v => fs.GpsRescueDescendRate = v);
        {
            var aaw = GetRawString(raw, "gps_rescue_allow_arming_without_fix");
            // Gives true for ON, YES, 1 or TRUE in any case. Any other non-empty value sets false.
            if (!string.IsNullOrEmpty(aaw)) fs.GpsRescueAllowArmingWithoutFix = ParseBool(aaw) || aaw == "1";
        }
        TrySet(fs, raw, "gps_rescue_min_start_dist", v => fs.GpsRescueMinStartDistM = v);
        {
            var up = GetRawString(raw, "gps_rescue_use_pitch");
            if (!string.IsNullOrEmpty(up)) fs.GpsRescueUsePitch = ParseBool(up);
        }

        return fs;
    }

    /// <summary>
    /// Fills OSD settings from the flat map, then copies the parsed elements into a new list.
    /// Adding or removing elements on the result does not change cli.OsdElements.
    /// </summary>
    public static OSDConfig BuildOsdConfig(FlightCliConfig cli)
    {
        OSDConfig osd = new();

        var raw = cli.RawSettings;

        // CanvasColumns keeps OSDConfig's default unless osd_canvas_width is an integer.
        // ParseContent uses its own fallback of 30 when it builds elements.
        if (raw.TryGetValue("osd_canvas_width", out string? cw) && int.TryParse(cw, out int canvasCols))
        {
            osd.CanvasColumns = canvasCols;
        }

        // Accepts ON, YES or 1 in any case. Unlike ParseBool, 'TRUE' gives false here. A missing
        // key gives false because null does not match the pattern.
        osd.OsdEnabled = GetRawString(raw, "osd_enabled")?.ToUpperInvariant() is "ON" or "YES" or "1";

        // units and the other string settings here are copied as text and become null when absent.
        osd.Units = GetRawString(raw, "units");

        if (raw.TryGetValue("time_format", out string? tf) && int.TryParse(tf, out int tfInt))
            osd.TimeFormat = tfInt;

        TrySet(osd, raw, "osd_vbat_warn", v => osd.OsdVbatWarn = v);
        TrySet(osd, raw, "osd_vbat_critical", v => osd.OsdVbatCritical = v);
        TrySet(osd, raw, "vbat_precision", v => osd.VbatPrecision = v);
        osd.AmperageUnit = GetRawString(raw, "amperage_unit");
        TrySet(osd, raw, "amperage_offset", v => osd.AmperageOffset = v);
        TrySet(osd, raw, "amperage_scale", v => osd.AmperageScale = v);
        osd.WattageUnit = GetRawString(raw, "wattage_unit");
        TrySet(osd, raw, "max_altitude", v => osd.MaxAltitude = v);
        TrySet(osd, raw, "distance_alarm", v => osd.DistanceAlarm = v);
        TrySet(osd, raw, "osd_alt_alarm", v => osd.AltitudeAlarm = v);
        TrySet(osd, raw, "osd_rssi_dbm_alarm", v => osd.RssiDbmAlarm = v);
        // Defaults to 'ON' when timer_1_mode is absent. timer_2_mode, below, has no default and is
        // null when absent.
        osd.TimerMode = GetRawString(raw, "timer_1_mode") ?? "ON";
        osd.Timer1Source = GetRawString(raw, "osd_tim1_source");
        TrySet(osd, raw, "osd_tim1", v => osd.Timer1Alarm = v);
        osd.Timer2Source = GetRawString(raw, "osd_tim2_source");
        TrySet(osd, raw, "osd_tim2", v => osd.Timer2Alarm = v);
        TrySet(osd, raw, "total_flight_seconds", v => osd.TotalFlightSeconds = v);
        TrySet(osd, raw, "last_flight_seconds", v => osd.LastFlightSeconds = v);
        TrySet(osd, raw, "flight_counter", v => osd.FlightCounter = v);
        TrySet(osd, raw, "battery_counter", v => osd.BatteryCounter = v);
        osd.GpsFormat = GetRawString(raw, "gps_format");
        TrySet(osd, raw, "time_zone", v => osd.TimeZone = v);
        TrySet(osd, raw, "warn_display_time", v => osd.WarnDisplayTime = v);
        TrySet(osd, raw, "logo_on_time", v => osd.LogoOnTime = v);
        TrySet(osd, raw, "arm_display_time", v => osd.ArmDisplayTime = v);
        TrySet(osd, raw, "camera_frame_width", v => osd.CameraFrameWidth = v);
        TrySet(osd, raw, "camera_frame_height", v => osd.CameraFrameHeight = v);
        osd.FontName = GetRawString(raw, "font_name");
        osd.Timer2Mode = GetRawString(raw, "timer_2_mode");
        TrySet(osd, raw, "timer_1_precision", v => osd.Timer1Precision = v);
        TrySet(osd, raw, "timer_2_precision", v => osd.Timer2Precision = v);
        osd.VideoFormat = GetRawString(raw, "osd_video_format");
        TrySet(osd, raw, "rssi_alarm", v => osd.RssiAlarm = v);
        TrySet(osd, raw, "capacity_alert", v => osd.CapacityAlert = v);
        TrySet(osd, raw, "link_quality_alert", v => osd.LinkQualityAlert = v);
        TrySet(osd, raw, "osd_profile_count", v => osd.OsdProfileCount = v);
        // Stored zero-based: 'set osd_profile = 1' gives 0 and '3' gives 2. osd_profile_count
        // above is stored as written.
        if (raw.TryGetValue("osd_profile", out string? k) && int.TryParse(k, out int pr)) osd.OsdProfileSelected = pr - 1;
        osd.OverlayRadioMode = GetRawString(raw, "overlay_radio_mode");

        osd.Elements = cli.OsdElements.ToList();

        return osd;
    }

    /// <summary>
    /// Reads a '# OSDL' comment line with at least four space-separated fields after the marker:
    /// item id, x, y and a name that may contain spaces. For example, '# OSDL 7 1 10 Flight Timer'
    /// gives ItemId 7, X 1, Y 10 and, if 7 has no map entry, the name 'Flight Timer'. A field that
    /// is not an integer leaves that property at the element's default. Fewer than four fields
    /// drops the line.
    /// </summary>
    private static void ParseOsdElementLine(FlightCliConfig config, string line)
    {
        string[] parts = line.Substring("# OSDL ".Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4)
            return;

        var element = new OsdElement();

        // ItemId is parsed first because both the map lookup and the position-setting key below
        // depend on it.
        if (int.TryParse(parts[0], out int itemId))
            element.ItemId = itemId;

        if (int.TryParse(parts[1], out int x))
            element.X = x;

        if (int.TryParse(parts[2], out int y))
            element.Y = y;

        // Prefer mapping from ID, fall back to text.
        if (OsdElement.ElementMap.TryGetValue(element.ItemId, out var meta))
        {
            element.DisplayName = meta.DisplayName;
            element.ChineseName = meta.ChineseName;
            element.Group = meta.Group;
        }
        else if (parts.Length >= 4)
        {
            // Any run of spaces separates fields, so the name is rebuilt with single spaces:
            // 'Flight  Timer' becomes 'Flight Timer'.
            element.DisplayName = string.Join(" ", parts[3..]);
            // With no map entry, both names are the line's text and the group is Other.
            element.ChineseName = element.DisplayName;
            element.Group = OsdElementGroup.Other;
        }

        // Profile visibility flags are bits 11-13 of osd_<key>_pos; all profiles when unknown.
        string? cliKey = OsdElement.GetCliKeySuffix(element.ItemId);
        if (cliKey != null)
        {
            // A suffix 'abc' gives the key 'osd_abc_pos'.
            string posKey = $"osd_{cliKey}_pos";
            if (config.RawSettings.TryGetValue(posKey, out string? posStr) && int.TryParse(posStr, out int posRaw))
            {
                // Shifting right by 11 and masking with 0x07 keeps three bits. For example, 2058
                // (2048 + 10) gives 1, and 14336 (7 × 2048) gives 7.
                element.ProfileFlags = (posRaw >> 11) & 0x07;
            }
            else
            {
                // A missing or non-integer position setting sets all three bits.
                element.ProfileFlags = 0x07;
            }
        }
        else
        {
            // Without a key suffix there is no setting to read, and the element gets all three
            // bits.
            element.ProfileFlags = 0x07;
        }

        // Appended in file order. A repeated item id adds a second element.
        config.OsdElements.Add(element);
    }

    /// <summary>
    /// The int overloads here share one body: the key must exist and parse as an integer, otherwise
    /// nothing is written. The typed first argument is not read.
    /// </summary>
    private static void TrySet(AuxChannelsConfig aux, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    private static void TrySet(ReceiverConfig rx, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    private static void TrySet(OSDConfig osd, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    private static void TrySet(MasterConfig master, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    private static void TrySet(GPSRescueConfig fs, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    /// <summary>
    /// The bool form writes whenever the key exists, giving false for any word ParseBool does not
    /// accept.
    /// </summary>
    private static void TrySet(GPSRescueConfig fs, Dictionary<string, string> raw, string key, Action<bool> setter)
    {
        if (raw.TryGetValue(key, out string? s))
            setter(ParseBool(s));
    }

    /// <summary>
    /// Case-insensitive, because MasterKnownKeys uses an ordinal ignore-case comparer, so
    /// 'Board_Name' matches. The three checks below behave the same with their own sets.
    /// </summary>
    private static bool IsMasterKey(string key)
    {
        return MasterKnownKeys.Contains(key);
    }

    private static bool IsRateKey(string key)
    {
        return RateKnownKeys.Contains(key);
    }

    private static bool IsAuxKey(string key)
    {
        return AuxKnownKeys.Contains(key);
    }

    private static bool IsReceiverKey(string key)
    {
        return ReceiverKnownKeys.Contains(key);
    }

    /// <summary>
    /// Returns null instead of throwing for a missing key. Callers that assign its result directly
    /// therefore set null.
    /// </summary>
    private static string? GetRawString(Dictionary<string, string> raw, string key)
    {
        return raw.TryGetValue(key, out string? s) ? s : null;
    }

    private static void TrySet(PIDConfig pid, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    /// <summary>
    /// A present key always writes: ON and the other ParseBool true words give true.
    /// </summary>
    private static void TrySet(PIDConfig pid, Dictionary<string, string> raw, string key, Action<bool> setter)
    {
        if (raw.TryGetValue(key, out string? s))
            setter(ParseBool(s));
    }

    /// <summary>
    /// KnownKeys is a separate list, not the union of the other sets. For example, 'mixer' is in
    /// MasterKnownKeys but not here.
    /// </summary>
    private static bool IsKnownKey(string key)
    {
        return KnownKeys.Contains(key);
    }

    /// <summary>
    /// An ordinal, case-insensitive set. align_board_yaw is listed twice, but the collection
    /// initializer calls Add for each entry and HashSet.Add ignores a repeat, so the duplicate has
    /// no effect. Old lowpass names and newer lpf names both appear.
    /// </summary>
    private static readonly HashSet<string> MasterKnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "acc_hardware", "baro_hardware", "mag_hardware",
        "gyro_sync_denom", "gyro_use_32khz", "gyro_high_fsr",
        "pilot_name", "name", "fpv_cam_angle_degrees",
        "auto_disarm_delay", "disarm_kill_switch", "gyro_cal_on_first_arm",
        "align_board_roll", "align_board_pitch", "align_board_yaw",
        "gyro_align_roll", "gyro_align_pitch", "gyro_align_yaw",
        "mag_align_roll", "mag_align_pitch", "mag_align_yaw",
        "acc_trim_roll", "acc_trim_pitch",
        "dshot_beacon_tone", "beeper",
        "gyro_filter_coefficient", "dterm_filter_coefficient",
        "gyro_hardware_lpf", "gyro_32khz_hardware_lpf",
        "gyro_lpf1_type", "gyro_lpf1_cutoff", "gyro_lpf1_static_hz",
        "gyro_lpf1_dyn_min_hz", "gyro_lpf1_dyn_max_hz",
        "gyro_lowpass_type", "gyro_lowpass_hz",
        "gyro_lowpass_dyn_min_hz", "gyro_lowpass_dyn_max_hz",
        "gyro_lpf2_type", "gyro_lpf2_static_hz",
        "gyro_lowpass2_type", "gyro_lowpass2_hz",
        "gyro_notch_hz", "gyro_notch_cutoff", "gyro_notch2_hz", "gyro_notch2_cutoff",
        "gyro_rpm_filter_count", "gyro_rpm_filter_min_hz", "gyro_rpm_filter_harmonic_freq",
        "gyro_rpm_notch_harmonics", "gyro_rpm_notch_min_hz",
        "dyn_notch_count", "dyn_notch_q", "dyn_notch_min_hz", "dyn_notch_max_hz", "dyn_notch_range", "dyn_notch_width_percent",
        "dterm_lowpass_type", "dterm_lowpass_hz",
        "dterm_lowpass_dyn_min_hz", "dterm_lowpass_dyn_max_hz", "dyn_lpf_curve_expo",
        "dterm_lowpass2_type", "dterm_lowpass2_hz", "dterm_notch_hz", "dterm_notch_cutoff",
        "yaw_lowspeed_filter", "yaw_lowspeed_filter_type", "yaw_lpf_cutoff", "yaw_lpf_static_hz", "yaw_lowpass_hz",
        "simplified_gyro_filter", "simplified_gyro_filter_multiplier", "simplified_dterm_filter", "simplified_dterm_filter_multiplier",
        "gyro_calib_duration", "gyro_offset_yaw", "gyro_movement_calib_threshold",
        "pid_process_denom", "small_angle", "align_board_yaw",
        "debug_mode", "motor_pwm_protocol", "motor_poles",
        "dshot_idle_value", "dshot_bidir", "yaw_motors_reversed",
        "vbat_max_cell_voltage", "vbat_warning_cell_voltage", "vbat_scale",
        "dyn_idle_min_rpm", "craft_name", "manufacturer_id", "board_name",
        "min_throttle", "max_throttle", "min_command",
        "use_unsynced_pwm", "motor_pwm_rate", "motor_idle", "loop_time",
        "mixer", "reverse_motor_dir",
    };

    /// <summary>
    /// Holds both the srate and super_rate spellings of the per-axis rate keys, as well as keys
    /// that FillRateFromRaw reads, such as dterm_feel.
    /// </summary>
    private static readonly HashSet<string> RateKnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "rates_type", "roll_rc_rate", "pitch_rc_rate", "yaw_rc_rate",
        "roll_expo", "pitch_expo", "yaw_expo",
        "roll_srate", "pitch_srate", "yaw_srate",
        "roll_super_rate", "pitch_super_rate", "yaw_super_rate",
        "roll_rate_acc_limit", "pitch_rate_acc_limit", "yaw_rate_acc_limit",
        "rateprofile_name",
        "dterm_lpf_cutoff", "dterm_lpf1_static_hz",
        "dterm_hysteresis", "dterm_jitter_amount", "dterm_expo", "dterm_feel",
        "angle_mode_range_low", "angle_mode_range_high",
        "horizon_t_effector", "horizon_t_transition", "horizon_limit",
    };

    /// <summary>
    /// Case-insensitive set of the smoothing, deadband and stick-command names that
    /// BuildAuxChannelsConfig reads.
    /// </summary>
    private static readonly HashSet<string> AuxKnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "rc_interp", "rc_interp_ch", "rc_smoothing_type",
        "rc_smoothing_input_cutoff", "rc_smoothing_derivative_cutoff",
        "rc_smoothing_input_type", "rc_smoothing_derivative_type",
        "rc_smoothing_auto_smoothness",
        "rc_deadband", "yaw_deadband", "deadband3d",
        "stick_deadband", "stick_deadband_threshold", "stick_commands_enable",
    };

    /// <summary>
    /// Some keys appear in more than one set, for example min_throttle here and in MasterKnownKeys,
    /// so membership in one set does not rule out another. This set also holds several failsafe
    /// keys.
    /// </summary>
    private static readonly HashSet<string> ReceiverKnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "serialrx_provider", "rx_provider", "rc_map", "rx_map",
        "mid_rc", "rx_min_usec", "rx_max_usec", "min_check", "max_check",
        "deadband", "yaw_deadband", "deadband3d_throttle", "min_throttle", "max_throttle", "min_command",
        "rssi_channel", "rssi_offset", "rssi_scale", "rssi_type",
        "telemetry_baudrate", "telemetry_reinverted",
        "elrs_bind_phrase", "elrs_uid", "elrs_model_id",
        "fpv_cam_angle_degrees",
        "rc_smoothing", "rc_smoothing_setpoint_cutoff",
        "rc_smoothing_throttle_cutoff", "rc_smoothing_feedforward_cutoff",
        "rc_smoothing_auto_factor", "rc_smoothing_auto_factor_throttle",
        "failsafe_throttle", "failsafe_off_delay", "failsafe_stage_2_delay",
        "failsafe_stage_2_throttle", "failsafe_kill_switch", "failsafe_procedure",
    };

    /// <summary>
    /// A case-insensitive set spanning PID, filter, master, rate and receiver names, with both old
    /// and new spellings.
    /// </summary>
    private static readonly HashSet<string> KnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "p_roll", "p_pitch", "p_yaw", "i_roll", "i_pitch", "i_yaw",
        "d_roll", "d_pitch", "d_yaw", "f_roll", "f_pitch", "f_yaw",
        "d_min_roll", "d_min_pitch", "d_max_gain",
        "feedforward_smooth_factor", "feedforward_jitter_factor",
        "feedforward_averaging", "feedforward_max_rate_limit",
        "feedforward_transition",
        "dterm_lpf_type", "dterm_lpf1_static_hz", "dterm_lpf2_static_hz",
        "dterm_lpf1_dyn_min_hz", "dterm_lpf1_dyn_max_hz",
        "i_gain_range", "iterm_lpf_hz",
        "iterm_relax_type", "iterm_relax_cutoff",
        "iterm_accelerator_gain", "iterm_accelerator_limit",
        "iterm_ignore_range", "iterm_rotation",
        "anti_gravity_mode", "anti_gravity_gain",
        "throttle_boost", "throttle_trans", "throttle_curve",
        "tpa_rate", "tpa_breakpoint", "tpa_mode",
        "simplified_i_gain", "simplified_d_gain", "simplified_pi_gain",
        "simplified_dmax_gain", "simplified_feedforward_gain",
        "simplified_pitch_d_gain", "simplified_pitch_pi_gain",
        "motor_output_limit", "dyn_idle_max_rpm",
        "vbat_compensation", "vbat_sag_compensation",
        "auto_profile_cell_count",
        "auto_level_angle_limit", "horizon_angle_limit",
        "use_dshot_telemetry", "use_esc_sensor", "digital_idle_value", "motor_stop",
        "acro_trainer_angle_limit", "gyro_lpf1_static_hz", "gyro_lpf2_static_hz",
        "gyro_lpf1_dyn_min_hz", "gyro_lpf1_dyn_max_hz",
        "dyn_notch_count", "dyn_notch_q", "dyn_notch_min_hz", "dyn_notch_max_hz",
        "motor_pwm_protocol", "motor_poles", "dshot_idle_value", "dshot_bidir", "yaw_motors_reversed",
        "vbat_max_cell_voltage", "vbat_warning_cell_voltage", "vbat_scale",
        "align_board_yaw", "debug_mode", "craft_name", "profile_name",
        "gyro_filter_coefficient", "dterm_filter_coefficient",
        "gyro_lpf1_type", "gyro_lpf1_cutoff", "gyro_lpf2_type",
        "gyro_rpm_filter_count", "gyro_rpm_filter_min_hz", "gyro_rpm_filter_harmonic_freq",
        "yaw_lowspeed_filter", "yaw_lpf_cutoff", "yaw_lpf_static_hz",
        "simplified_gyro_filter_multiplier",
        "pid_process_denom", "small_angle", "dyn_idle_min_rpm", "manufacturer_id", "board_name",
        "rateprofile_name", "roll_super_rate", "pitch_super_rate", "yaw_super_rate",
        "roll_rate_acc_limit", "pitch_rate_acc_limit", "yaw_rate_acc_limit",
        "dterm_lpf_cutoff", "dterm_hysteresis", "dterm_jitter_amount", "dterm_expo", "dterm_feel",
        "angle_mode_range_low", "angle_mode_range_high",
        "horizon_t_effector", "horizon_t_transition", "horizon_limit",
        "rates_type", "roll_rc_rate", "pitch_rc_rate", "yaw_rc_rate",
        "roll_expo", "pitch_expo", "yaw_expo", "roll_srate", "pitch_srate", "yaw_srate",
        // Extended master keys
        "gyro_hardware_lpf", "gyro_32khz_hardware_lpf",
        "gyro_lowpass_type", "gyro_lowpass2_type",
        "gyro_lowpass_hz", "gyro_lowpass2_hz",
        "gyro_lowpass_dyn_min_hz", "gyro_lowpass_dyn_max_hz",
        "gyro_notch_hz", "gyro_notch_cutoff", "gyro_notch2_hz", "gyro_notch2_cutoff",
        "gyro_rpm_notch_harmonics", "gyro_rpm_notch_min_hz",
        "dyn_notch_range", "dyn_notch_width_percent",
        "dterm_lowpass_type", "dterm_lowpass_hz",
        "dterm_lowpass_dyn_min_hz", "dterm_lowpass_dyn_max_hz", "dyn_lpf_curve_expo",
        "dterm_lowpass2_type", "dterm_lowpass2_hz",
        "dterm_notch_hz", "dterm_notch_cutoff",
        "yaw_lowpass_hz", "yaw_lowspeed_filter_type",
        "simplified_gyro_filter", "simplified_dterm_filter", "simplified_dterm_filter_multiplier",
        "gyro_sync_denom", "gyro_use_32khz", "gyro_high_fsr",
        "acc_hardware", "baro_hardware", "mag_hardware", "pilot_name",
        "gyro_align_roll", "gyro_align_pitch", "gyro_align_yaw",
        "mag_align_roll", "mag_align_pitch", "mag_align_yaw",
        "acc_trim_roll", "acc_trim_pitch",
        "dshot_beacon_tone", "beeper",
        "min_check", "max_check", "deadband", "yaw_deadband",
        "deadband3d_throttle", "elrs_model_id", "fpv_cam_angle_degrees",
        "rc_smoothing", "rc_smoothing_setpoint_cutoff",
        "rc_smoothing_throttle_cutoff", "rc_smoothing_feedforward_cutoff",
        "rc_smoothing_auto_factor", "rc_smoothing_auto_factor_throttle",
    };

    public static FilterConfig ParseFilterConfig(FlightCliConfig cli)
    {
        // This builds the filter view from the flat settings only, so the values reflect the last
        // write of each key in the file. Unlike BuildMasterConfig, it reads the lowpass (or lpf)
        // and rpm-notch key names.
        FilterConfig filter = new FilterConfig();

        var raw = cli.RawSettings;

        if (raw.TryGetValue("gyro_filter_coefficient", out string? gfc) && double.TryParse(gfc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gfcd))
            filter.GyroFilterCoefficient = gfcd;
        if (raw.TryGetValue("dterm_filter_coefficient", out string? dfc) && double.TryParse(dfc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dfcd))
            filter.DTermFilterCoefficient = dfcd;
        TrySet(filter, raw, "gyro_hardware_lpf", v => filter.GyroHardwareLpf = v);
        TrySet(filter, raw, "gyro_32khz_hardware_lpf", v => filter.Gyro32kHzHardwareLpf = v);

        // gyro_lowpass_type takes precedence and gyro_lpf1_type is the fallback. The lowpass type
        // lookups below follow the same order, and so do the Hz values through Hz: Betaflight 4.3
        // renamed gyro_lowpass_hz to gyro_lpf1_static_hz and so on. A value found under its new
        // name sets LpfNames, so ToCliCommands writes the names the dump holds.
        string Hz(string oldName, string newName)
        {
            if (raw.ContainsKey(oldName) || !raw.ContainsKey(newName)) return oldName;
            filter.LpfNames = true;
            return newName;
        }
        filter.GyroLowpass1Type = ParseFilterType(GetRawString(raw, "gyro_lowpass_type") ?? GetRawString(raw, "gyro_lpf1_type"));
        // With only gyro_lpf1_static_hz = 250 present, Hz returns the new name and sets LpfNames,
        // and GyroLowpass1Hz becomes 250. With both names present the old one is read and LpfNames
        // is left as it was. Once any call sets LpfNames, it stays true.
        TrySet(filter, raw, Hz("gyro_lowpass_hz", "gyro_lpf1_static_hz"), v => filter.GyroLowpass1Hz = v);
        TrySet(filter, raw, Hz("gyro_lowpass_dyn_min_hz", "gyro_lpf1_dyn_min_hz"), v => filter.GyroLowpass1DynMinHz = v);
        TrySet(filter, raw, Hz("gyro_lowpass_dyn_max_hz", "gyro_lpf1_dyn_max_hz"), v => filter.GyroLowpass1DynMaxHz = v);
        filter.GyroLowpass2Type = ParseFilterType(GetRawString(raw, "gyro_lowpass2_type") ?? GetRawString(raw, "gyro_lpf2_type"));
        TrySet(filter, raw, Hz("gyro_lowpass2_hz", "gyro_lpf2_static_hz"), v => filter.GyroLowpass2Hz = v);
        TrySet(filter, raw, "gyro_notch_hz", v => filter.GyroNotch1Hz = v);
        TrySet(filter, raw, "gyro_notch_cutoff", v => filter.GyroNotch1Cutoff = v);
        TrySet(filter, raw, "gyro_notch2_hz", v => filter.GyroNotch2Hz = v);
        TrySet(filter, raw, "gyro_notch2_cutoff", v => filter.GyroNotch2Cutoff = v);
        TrySet(filter, raw, "gyro_rpm_notch_harmonics", v => filter.GyroRpmNotchHarmonics = v);
        TrySet(filter, raw, "gyro_rpm_notch_min_hz", v => filter.GyroRpmNotchMinHz = v);
        TrySet(filter, raw, "dyn_notch_count", v => filter.DynNotchCount = v);
        TrySet(filter, raw, "dyn_notch_q", v => filter.DynNotchQ = v);
        TrySet(filter, raw, "dyn_notch_min_hz", v => filter.DynNotchMinHz = v);
        TrySet(filter, raw, "dyn_notch_max_hz", v => filter.DynNotchMaxHz = v);
        TrySet(filter, raw, "dyn_notch_range", v => filter.DynNotchRange = v);
        TrySet(filter, raw, "dyn_notch_width_percent", v => filter.DynNotchWidthPercent = v);

        filter.DtermLowpass1Type = ParseFilterType(GetRawString(raw, "dterm_lowpass_type") ?? GetRawString(raw, "dterm_lpf_type"));
        TrySet(filter, raw, Hz("dterm_lowpass_hz", "dterm_lpf1_static_hz"), v => filter.DtermLowpass1Hz = v);
        TrySet(filter, raw, Hz("dterm_lowpass_dyn_min_hz", "dterm_lpf1_dyn_min_hz"), v => filter.DtermLowpass1DynMinHz = v);
        TrySet(filter, raw, Hz("dterm_lowpass_dyn_max_hz", "dterm_lpf1_dyn_max_hz"), v => filter.DtermLowpass1DynMaxHz = v);
        // Only dyn_lpf_curve_expo fills the D-term lowpass 1 expo; no second name is tried for it.
        TrySet(filter, raw, "dyn_lpf_curve_expo", v => filter.DtermLowpass1DynExpo = v);
        filter.DtermLowpass2Type = ParseFilterType(GetRawString(raw, "dterm_lowpass2_type") ?? GetRawString(raw, "dterm_lpf2_type"));
        TrySet(filter, raw, Hz("dterm_lowpass2_hz", "dterm_lpf2_static_hz"), v => filter.DtermLowpass2Hz = v);
        TrySet(filter, raw, "dterm_notch_hz", v => filter.DtermNotchHz = v);
        TrySet(filter, raw, "dterm_notch_cutoff", v => filter.DtermNotchCutoff = v);
        TrySet(filter, raw, "yaw_lowpass_hz", v => filter.YawLowpassHz = v);

        // The simplified and gyro flags below change only when their key exists, and then any
        // value other than the ParseBool true words gives false.
        if (raw.TryGetValue("simplified_gyro_filter", out string? sgf))
            filter.SimplifiedGyroFilter = ParseBool(sgf);
        TrySet(filter, raw, "simplified_gyro_filter_multiplier", v => filter.SimplifiedGyroFilterMultiplier = v);
        if (raw.TryGetValue("simplified_dterm_filter", out string? sdf))
            filter.SimplifiedDtermFilter = ParseBool(sdf);
        TrySet(filter, raw, "simplified_dterm_filter_multiplier", v => filter.SimplifiedDtermFilterMultiplier = v);

        TrySet(filter, raw, "gyro_sync_denom", v => filter.GyroSyncDenom = v);
        if (raw.TryGetValue("gyro_use_32khz", out string? g32))
            filter.GyroUse32kHz = ParseBool(g32);
        if (raw.TryGetValue("gyro_high_fsr", out string? fsr))
            filter.GyroHighFsr = ParseBool(fsr);

        return filter;
    }

    private static void TrySet(FilterConfig filter, Dictionary<string, string> raw, string key, Action<int> setter)
    {
        if (raw.TryGetValue(key, out string? s) && int.TryParse(s, out int v))
            setter(v);
    }

    /// <summary>
    /// Matches member names case-insensitively, so 'pd' gives TpaMode.PD. Enum.TryParse also
    /// accepts numeric text, so '1' yields the value 1 of the enum whether or not a member has it.
    /// Empty or null text gives the default without a parse attempt.
    /// </summary>
    private static T ParseEnum<T>(string? value, T defaultValue) where T : struct, Enum
    {
        if (string.IsNullOrEmpty(value)) return defaultValue;
        return Enum.TryParse<T>(value, ignoreCase: true, out T result) ? result : defaultValue;
    }

    /// <summary>
    /// Written out because a name such as '2_POINT' starts with a digit and cannot be an enum
    /// member name, so Enum.TryParse could not match it. Case-insensitive; empty and unknown text
    /// give OFF.
    /// </summary>
    private static FeedforwardAveragingType ParseFeedforwardAveraging(string value)
    {
        if (string.IsNullOrEmpty(value)) return FeedforwardAveragingType.OFF;
        return value.ToUpperInvariant() switch
        {
            "OFF" => FeedforwardAveragingType.OFF,
            "2_POINT" => FeedforwardAveragingType.TWO_POINT,
            "3_POINT" => FeedforwardAveragingType.THREE_POINT,
            "4_POINT" => FeedforwardAveragingType.FOUR_POINT,
            _ => FeedforwardAveragingType.OFF
        };
    }

    /// <summary>
    /// Only PT1 is told apart. BIQUAD, empty, null and any other name, such as 'PT2', give BIQUAD.
    /// </summary>
    private static FilterType ParseFilterType(string? value)
    {
        if (string.IsNullOrEmpty(value)) return FilterType.BIQUAD;
        return value.ToUpperInvariant() switch
        {
            "PT1" => FilterType.PT1,
            "BIQUAD" => FilterType.BIQUAD,
            _ => FilterType.BIQUAD
        };
    }
}
