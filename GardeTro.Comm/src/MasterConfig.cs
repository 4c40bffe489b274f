/*
 * Holds a flat set of flight-controller settings and turns them into text of CLI set commands, one
 * per line, through ToCliCommands. ToCliCommands walks the properties in a fixed order of groups:
 * system, IMU hardware, craft, motors, alignment, extras, filter coefficients, filters, gyro
 * calibration, then debug, loop and mixer. Each value goes through one of three AddSet overloads,
 * picked by the value's type. The int and bool overloads always write a line, while the string
 * overload drops the line when the value is null or empty. So every number and flag is always
 * sent, and an unset string setting produces no line.
 */
using System.Collections.Generic;
using System.Text;
using GardeTro.Comm.bfconfig;

namespace GardeTro.Comm;

public class MasterConfig
{
    // ===== 飞控类型信息 (条目 1) =====
    public string BoardName { get; set; }
    public string ManufacturerId { get; set; }
    public string FirmwareVersion { get; set; }
    public string FirmwareType { get; set; } // BTFL/INAV/EMUF

    // ===== 系统配置 =====
    public int PidProcessDenom { get; set; }       // 1,2,4
    public int GyroSyncDenom { get; set; }         // 1,2,4,8
    public bool GyroUse32kHz { get; set; }              // 需重启
    public bool GyroHighFsr { get; set; }               // 需重启

    // ===== 机型信息 =====
    public string CraftName { get; set; }
    public string PilotName { get; set; }
    public int FpvCamAngleDegrees { get; set; }
    public int SmallAngle { get; set; }            // 解锁允许角度 (0-180)
    public bool GyroCalOnFirstArm { get; set; }
    public int AutoDisarmDelay { get; set; }       // 5-60秒, 0=禁用
    public bool DisarmKillSwitch { get; set; }

    // ===== 电机输出 =====
    public string MotorPwmProtocol { get; set; }
    public int MotorPoles { get; set; }
    public int DshotIdleValue { get; set; }
    public bool DshotBidir { get; set; }
    public bool YawMotorsReversed { get; set; }
    public int MinThrottle { get; set; }
    public int MaxThrottle { get; set; }
    public int MinCommand { get; set; }
    public bool UseUnsyncedPwm { get; set; }
    public int MotorPwmRate { get; set; }
    public int MotorIdle { get; set; }            // 电机怠速值 (比MinThrottle低用于解锁状态)
    public int VbatMaxCellVoltage { get; set; }
    public int VbatWarningCellVoltage { get; set; }
    public int VbatScale { get; set; }
    public int MotorCount { get; set; } = 4;

    // ===== 对准参数 =====
    public string AccHardware { get; set; } = "AUTO";    // 加速度计硬件: AUTO, NONE 或芯片名
    public string BaroHardware { get; set; } = "AUTO";   // 气压计硬件: AUTO, NONE 或芯片名
    public string MagHardware { get; set; } = "AUTO";    // 磁力计硬件: AUTO, NONE 或芯片名
    public int AlignBoardRoll { get; set; }
    public int AlignBoardPitch { get; set; }
    public int AlignBoardYaw { get; set; }
    public int AlignGyroRoll { get; set; }
    public int AlignGyroPitch { get; set; }
    public int AlignGyroYaw { get; set; }
    public int AlignMagRoll { get; set; }
    public int AlignMagPitch { get; set; }
    public int AlignMagYaw { get; set; }
    public int AccTrimRoll { get; set; }
    public int AccTrimPitch { get; set; }

    // ===== 辅助功能 =====
    public int DshotBeaconTone { get; set; }
    public int BeeperConfig { get; set; }

    // ===== 复杂配置 =====
    public string DebugMode { get; set; }    // "GYRO"/"PIDLOOP"
    public int LoopTime { get; set; }            // 循环间隔时间(µs)，500=2kHz PID基准频率
    public List<AuxChannelConfig> AuxChannels { get; set; } = new();
    /// <summary>
    /// Written with invariant culture, so the default 1.1 always comes out as set
    /// gyro_filter_coefficient = 1.1, whatever the machine's locale.
    /// </summary>
    public double GyroFilterCoefficient { get; set; } = 1.1;  // 陀螺仪滤波系数（对用户透明，对内部是Hz）
    public double DTermFilterCoefficient { get; set; } = 1.0; // D-term滤波系数（对用户透明，对内部是Hz）
    public int MixerType { get; set; }  // Mixer类型: 3=Quad X
    public bool ReverseMotorDir { get; set; } = false;  // 反转电机方向
    public List<string> Features { get; set; } = new();  // Features: STRENGTHEN_SDCARD_PROTECTION等

    // ===== 滤波器配置 =====
    public int GyroHardwareLpf { get; set; } = 0;              // MPU读取陀螺仪后是否软件LPF过滤
    public int Gyro32kHzHardwareLpf { get; set; }        // gyro_use_32khz=true时使用的硬件LPF
    public FilterType GyroLpf1Type { get; set; }
    public int GyroLpf1Cutoff { get; set; }             // 实际截止频率Hz (cutoff = 等效PT1时间常数的倒数Hz, freq = lowpass_hz)
    public int GyroLpf1StaticHz { get; set; }
    public int GyroLpf1DynMinHz { get; set; }          // 动态时越低滤得越干净
    public int GyroLpf1DynMaxHz { get; set; }
    public FilterType GyroLpf2Type { get; set; }
    public int GyroLpf2StaticHz { get; set; }
    /// <summary>
    /// These four default to 0, and the int overload never skips a value, so gyro_notch_hz,
    /// gyro_notch_cutoff, gyro_notch2_hz and gyro_notch2_cutoff are sent as 0 unless set.
    /// </summary>
    public int GryoNotch1Hz { get; set; } = 0;
    public int GryoNotch1Cutoff { get; set; } = 0;
    public int GryoNotch2Hz { get; set; } = 0;
    public int GryoNotch2Cutoff { get; set; } = 0;
    public int DtermLpfCutoff { get; set; }             // 实际截止频率Hz (cutoff = 等效PT1时间常数的倒数Hz, freq = lowpass_hz)
    public FilterType DtermLpfType { get; set; }
    public int DtermLpf2StaticHz { get; set; }
    public FilterType DtermLpf2Type { get; set; }
    public int DtermLpfDynMinHz { get; set; }
    public int DtermLpfDynMaxHz { get; set; }
    public int DynLpfCurveExpo { get; set; }            // D-term动态截止频率类型沿油门值变化的指数效果
    public int DynNotchCount { get; set; }
    public int DynNotchQ { get; set; }
    public int DynNotchRange { get; set; }
    public int DynNotchWidthPercent { get; set; }
    public int DynNotchMinHz { get; set; }
    public int DynNotchMaxHz { get; set; }
    public int GyroRpmFilterCount { get; set; } = 0;
    public int GyroRpmFilterMinHz { get; set; }
    public int GyroRpmFilterHarmonicFreq { get; set; } = 0;
    public bool YawLowspeedFilterEnabled { get; set; } = false;
    public FilterType YawLowspeedFilterType { get; set; }
    public int YawLpfCutoff { get; set; }             // 实际截止频率Hz (cutoff = 等效PT1时间常数的倒数Hz, freq = lowpass_hz)
    public int YawLpfStaticHz { get; set; }
    public int SimplifiedGyroFilterMultiplier { get; set; } // pt1_hz = D-term-lpf-hz-cutoff * multiplier * 0.01

    // ===== 陀螺仪校准 =====
    public int GyroCalibDuration { get; set; }          // 陀螺仪校准持续时间(ms)
    public int GyroOffsetYaw { get; set; } = 0;               // 陀螺仪偏航偏移补偿, 默认=0
    public int GyroMovementCalibThreshold { get; set; }  // 陀螺仪运动校准阈值

    /// <summary>
    /// 将配置转换为CLI命令序列
    /// </summary>
    public string ToCliCommands()
    {
        // One builder collects every line, and each append uses AppendLine, so the returned text
        // ends with a line break.
        var sb = new StringBuilder();

        // ===== 系统配置 =====
        AddSet(sb, "pid_process_denom", PidProcessDenom);
        AddSet(sb, "gyro_sync_denom", GyroSyncDenom);
        // Bools turn into ON or OFF; for example, GyroUse32kHz = true gives set gyro_use_32khz =
        // ON.
        AddSet(sb, "gyro_use_32khz", GyroUse32kHz);
        AddSet(sb, "gyro_high_fsr", GyroHighFsr);

        // ===== IMU 硬件 =====
        AddSet(sb, "acc_hardware", AccHardware);
        AddSet(sb, "baro_hardware", BaroHardware);
        AddSet(sb, "mag_hardware", MagHardware);

        // ===== 机型信息 =====
        sb.AppendLine($"set craft_name = {CraftName ?? string.Empty}");
        if (!string.IsNullOrEmpty(PilotName))
            sb.AppendLine($"set pilot_name = {PilotName}");
        // name repeats CraftName under a second key, but only when it has text; a craft named X
        // yields both set craft_name = X and set name = X.
        if (!string.IsNullOrEmpty(CraftName))
            sb.AppendLine($"set name = {CraftName}");
        AddSet(sb, "fpv_cam_angle_degrees", FpvCamAngleDegrees);
        AddSet(sb, "small_angle", SmallAngle);
        AddSet(sb, "gyro_cal_on_first_arm", GyroCalOnFirstArm);
        AddSet(sb, "auto_disarm_delay", AutoDisarmDelay);
        AddSet(sb, "disarm_kill_switch", DisarmKillSwitch);

        // ===== 电机输出 =====
        AddSet(sb, "motor_pwm_protocol", MotorPwmProtocol);
        AddSet(sb, "motor_poles", MotorPoles);
        AddSet(sb, "dshot_idle_value", DshotIdleValue);
        AddSet(sb, "dshot_bidir", DshotBidir);
        AddSet(sb, "yaw_motors_reversed", YawMotorsReversed);
        AddSet(sb, "min_throttle", MinThrottle);
        AddSet(sb, "max_throttle", MaxThrottle);
        AddSet(sb, "min_command", MinCommand);
        AddSet(sb, "use_unsynced_pwm", UseUnsyncedPwm);
        AddSet(sb, "motor_pwm_rate", MotorPwmRate);
        AddSet(sb, "motor_idle", MotorIdle);
        AddSet(sb, "vbat_max_cell_voltage", VbatMaxCellVoltage);
        AddSet(sb, "vbat_warning_cell_voltage", VbatWarningCellVoltage);
        AddSet(sb, "vbat_scale", VbatScale);

        // ===== 对准参数 =====
        AddSet(sb, "align_board_roll", AlignBoardRoll);
        AddSet(sb, "align_board_pitch", AlignBoardPitch);
        AddSet(sb, "align_board_yaw", AlignBoardYaw);
        AddSet(sb, "gyro_align_roll", AlignGyroRoll);
        AddSet(sb, "gyro_align_pitch", AlignGyroPitch);
        AddSet(sb, "gyro_align_yaw", AlignGyroYaw);
        AddSet(sb, "mag_align_roll", AlignMagRoll);
        AddSet(sb, "mag_align_pitch", AlignMagPitch);
        AddSet(sb, "mag_align_yaw", AlignMagYaw);
        AddSet(sb, "acc_trim_roll", AccTrimRoll);
        AddSet(sb, "acc_trim_pitch", AccTrimPitch);

        // ===== 辅助功能 =====
        AddSet(sb, "dshot_beacon_tone", DshotBeaconTone);
        AddSet(sb, "beeper", BeeperConfig);

        // 滤波系数
        sb.AppendLine($"set gyro_filter_coefficient = {GyroFilterCoefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"set dterm_filter_coefficient = {DTermFilterCoefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

        // ===== 滤波器配置 =====
        AddSet(sb, "gyro_hardware_lpf", GyroHardwareLpf);
        AddSet(sb, "gyro_32khz_hardware_lpf", Gyro32kHzHardwareLpf);
        // Filter types are sent as their ToString() text through the string overload, which skips
        // the line if that text is null or empty.
        AddSet(sb, "gyro_lpf_type", GyroLpf1Type.ToString());
        // GyroLpf1Cutoff feeds gyro_lowpass_hz, while GyroLpf1StaticHz feeds a separate
        // gyro_lowpass_static_hz key, and both are always written.
        AddSet(sb, "gyro_lowpass_hz", GyroLpf1Cutoff);
        AddSet(sb, "gyro_lowpass_static_hz", GyroLpf1StaticHz);
        AddSet(sb, "gyro_lowpass_dyn_min_hz", GyroLpf1DynMinHz);
        AddSet(sb, "gyro_lowpass_dyn_max_hz", GyroLpf1DynMaxHz);
        AddSet(sb, "gyro_lowpass2_type", GyroLpf2Type.ToString());
        AddSet(sb, "gyro_lowpass2_hz", GyroLpf2StaticHz);
        AddSet(sb, "gyro_notch_hz", GryoNotch1Hz);
        AddSet(sb, "gyro_notch_cutoff", GryoNotch1Cutoff);
        AddSet(sb, "gyro_notch2_hz", GryoNotch2Hz);
        AddSet(sb, "gyro_notch2_cutoff", GryoNotch2Cutoff);
        AddSet(sb, "dterm_lowpass_hz", DtermLpfCutoff);
        AddSet(sb, "dterm_lowpass_type", DtermLpfType.ToString());
        AddSet(sb, "dterm_lowpass2_hz", DtermLpf2StaticHz);
        AddSet(sb, "dterm_lowpass2_type", DtermLpf2Type.ToString());
        AddSet(sb, "dterm_lowpass_dyn_min_hz", DtermLpfDynMinHz);
        AddSet(sb, "dterm_lowpass_dyn_max_hz", DtermLpfDynMaxHz);
        AddSet(sb, "dyn_lpf_curve_expo", DynLpfCurveExpo);
        AddSet(sb, "dyn_notch_count", DynNotchCount);
        AddSet(sb, "dyn_notch_q", DynNotchQ);
        AddSet(sb, "dyn_notch_range", DynNotchRange);
        AddSet(sb, "dyn_notch_width_percent", DynNotchWidthPercent);
        AddSet(sb, "dyn_notch_min_hz", DynNotchMinHz);
        AddSet(sb, "dyn_notch_max_hz", DynNotchMaxHz);
        AddSet(sb, "gyro_rpm_filter_count", GyroRpmFilterCount);
        AddSet(sb, "gyro_rpm_filter_min_hz", GyroRpmFilterMinHz);
        AddSet(sb, "gyro_rpm_filter_harmonic_freq", GyroRpmFilterHarmonicFreq);
        AddSet(sb, "yaw_lowspeed_filter", YawLowspeedFilterEnabled);
        AddSet(sb, "yaw_lowspeed_filter_type", YawLowspeedFilterType.ToString());
        AddSet(sb, "yaw_lpf_cutoff", YawLpfCutoff);
        AddSet(sb, "yaw_lpf_static_hz", YawLpfStaticHz);
        AddSet(sb, "simplified_gyro_filter_multiplier", SimplifiedGyroFilterMultiplier);

        // ===== 陀螺仪校准 =====
        AddSet(sb, "gyro_calib_duration", GyroCalibDuration);
        AddSet(sb, "gyro_offset_yaw", GyroOffsetYaw);
        AddSet(sb, "gyro_movement_calib_threshold", GyroMovementCalibThreshold);
        // ===== 复杂配置 =====
        AddSet(sb, "debug_mode", DebugMode);
        AddSet(sb, "loop_time", LoopTime);          // 循环间隔时间(µs), 500=2kHz PID基准频率
        AddSet(sb, "mixer", MixerType);  // Mixer类型
        AddSet(sb, "reverse_motor_dir", ReverseMotorDir);  // 反转电机方向

        // The text is returned as built; nothing is sent from here.
        return sb.ToString();
    }

    // 辅助方法：添加set命令
    private static void AddSet(StringBuilder sb, string key, int value)
    {
        // Always writes the line, so a zero is sent as = 0 rather than skipped.
        sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// Null or empty is treated as not set, and then no line is written for that key.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value))
            sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// Writes ON for true and OFF for false; for example, DshotBidir = false gives set dshot_bidir
    /// = OFF.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, bool value)
    {
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
    }

}
