/*
 * Holds the Betaflight filter settings and renders them as CLI text through ToCliCommands, which
 * writes one "set key = value" line per setting in a fixed order. LpfNames chooses between two
 * naming schemes for the lowpass Hz keys. Three AddSet overloads format the values: integers as
 * they are, enum names skipped only when empty, and booleans as ON or OFF. The remaining enums
 * cover launch control, I-term relax and feedforward averaging, with an extension that maps the
 * averaging values to their CLI spellings.
 */
using System.Globalization;
using System.Text;

namespace GardeTro.Comm.bfconfig
{
    /// <summary>
    /// 过滤器类型枚举
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// 二阶低通过滤器
        /// </summary>
        BIQUAD = 0,

        /// <summary>
        /// 一阶低通滤波器 (PT1)
        /// </summary>
        PT1 = 1
    }

    /// <summary>
    /// Betaflight 滤波器配置模型
    /// 对应 Betaflight Configurator 滤波器选项卡中的所有 CLI 参数
    /// </summary>
    public class FilterConfig
    {
        /// <summary>
        /// ToCliCommands writes neither of these two properties.
        /// </summary>
        public string? ProfileName { get; set; }
        public int ProfileIndex { get; set; }
        /// <summary>
        /// True when the dump holds the Betaflight 4.3+ names of the lowpass Hz settings
        /// (gyro_lpf1_static_hz and so on); ToCliCommands then writes those names.
        /// </summary>
        public bool LpfNames { get; set; }

        /// <summary>
        /// Both coefficients are written with the invariant culture, so 1.1 stays 1.1 even on
        /// systems whose decimal separator is a comma.
        /// </summary>
        public double GyroFilterCoefficient { get; set; } = 1.1;
        public double DTermFilterCoefficient { get; set; } = 1.0;

        // ==================== Gyro Lowpass ====================
        public int GyroHardwareLpf { get; set; }           // 0=normal, 1=experimental, 2=off
        /// <summary>
        /// Like every int and bool setting in this class, this is written unconditionally, so a
        /// value left at 0 is sent as 0 rather than left out.
        /// </summary>
        public int Gyro32kHzHardwareLpf { get; set; }
        public FilterType GyroLowpass1Type { get; set; }
        public int GyroLowpass1Hz { get; set; }            // gyro_lowpass_hz
        public int GyroLowpass1DynMinHz { get; set; }      // gyro_lowpass_dyn_min_hz
        public int GyroLowpass1DynMaxHz { get; set; }      // gyro_lowpass_dyn_max_hz
        public FilterType GyroLowpass2Type { get; set; }
        public int GyroLowpass2Hz { get; set; }            // gyro_lowpass2_hz

        // ==================== Gyro Notch ====================
        public int GyroNotch1Hz { get; set; }              // gyro_notch_hz
        public int GyroNotch1Cutoff { get; set; }          // gyro_notch_cutoff
        public int GyroNotch2Hz { get; set; }              // gyro_notch2_hz
        public int GyroNotch2Cutoff { get; set; }          // gyro_notch2_cutoff
        /// <summary>
        /// These defaults apply until the property is assigned. The ranges in the trailing comments
        /// are not enforced here, so any value goes to the CLI unchanged.
        /// </summary>
        public int GyroRpmNotchHarmonics { get; set; } = 3; // gyro_rpm_notch_harmonics (CLI: 0-10)
        public int GyroRpmNotchMinHz { get; set; } = 100;   // gyro_rpm_notch_min_hz (CLI: 0-rpm_notch_max_hz)

        // ==================== Dynamic Notch ====================
        public int DynNotchCount { get; set; } = 3;         // dyn_notch_count (CLI: 0-5)
        /// <summary>
        /// The value is ten times the Q factor, for example 120 means Q 12.0.
        /// </summary>
        public int DynNotchQ { get; set; } = 120;           // dyn_notch_q (CLI: 1-1000, 需除以10的Q值)
        public int DynNotchMinHz { get; set; } = 150;       // dyn_notch_min_hz (CLI: 100-500)
        public int DynNotchMaxHz { get; set; } = 600;       // dyn_notch_max_hz (CLI: 200-1000)
        /// <summary>
        /// Neither this nor DynNotchWidthPercent has a default, so both are written as 0 unless
        /// set.
        /// </summary>
        public int DynNotchRange { get; set; }
        public int DynNotchWidthPercent { get; set; }

        // ==================== D-Term Lowpass ====================
        public FilterType DtermLowpass1Type { get; set; }
        public int DtermLowpass1Hz { get; set; }            // dterm_lowpass_hz
        public int DtermLowpass1DynMinHz { get; set; }      // dterm_lowpass_dyn_min_hz
        public int DtermLowpass1DynMaxHz { get; set; }      // dterm_lowpass_dyn_max_hz
        /// <summary>
        /// This is always written as dyn_lpf_curve_expo; LpfNames does not change its name.
        /// </summary>
        public int DtermLowpass1DynExpo { get; set; } = 5;  // dyn_lpf_curve_expo (CLI: 0-10)
        public FilterType DtermLowpass2Type { get; set; }
        public int DtermLowpass2Hz { get; set; }            // dterm_lowpass2_hz

        /// <summary>Yaw 低通滤波器截止频率 (0-1000Hz, 0=disable)</summary>
        public int YawLowpassHz { get; set; } = 100;

        // ==================== D-Term Notch ====================
        public int DtermNotchHz { get; set; }              // dterm_notch_hz
        public int DtermNotchCutoff { get; set; }          // dterm_notch_cutoff

        // ==================== Simplified Filters (Betaflight 3.x/4.x) ====================
        public bool SimplifiedGyroFilter { get; set; }
        public int SimplifiedGyroFilterMultiplier { get; set; }
        public bool SimplifiedDtermFilter { get; set; }
        public int SimplifiedDtermFilterMultiplier { get; set; }

        // ==================== IMU ====================
        public int GyroSyncDenom { get; set; }
        public bool GyroUse32kHz { get; set; }
        public bool GyroHighFsr { get; set; }

        // ==================== CLI 命令生成 ====================

        /// <summary>
        /// 转换为 CLI 命令集合（用于写回飞控）
        /// </summary>
        public string ToCliCommands()
        {
            // Lines come out in the order of the property groups: coefficients, gyro lowpass and
            // notch, dynamic notch, D-term, simplified filters, then IMU.
            var sb = new StringBuilder();

            sb.AppendLine($"set gyro_filter_coefficient = {GyroFilterCoefficient.ToString(CultureInfo.InvariantCulture)}");
            sb.AppendLine($"set dterm_filter_coefficient = {DTermFilterCoefficient.ToString(CultureInfo.InvariantCulture)}");

            AddSet(sb, "gyro_hardware_lpf", GyroHardwareLpf);
            AddSet(sb, "gyro_32khz_hardware_lpf", Gyro32kHzHardwareLpf);
            // Enum ToString gives the member name, for example PT1 produces "set gyro_lowpass_type
            // = PT1"; an undefined numeric value would be written as its number.
            AddSet(sb, "gyro_lowpass_type", GyroLowpass1Type.ToString());
            // LpfNames picks the key. With GyroLowpass1Hz = 250, true gives "set
            // gyro_lpf1_static_hz = 250" and false gives "set gyro_lowpass_hz = 250".
            AddSet(sb, LpfNames ? "gyro_lpf1_static_hz" : "gyro_lowpass_hz", GyroLowpass1Hz);
            AddSet(sb, LpfNames ? "gyro_lpf1_dyn_min_hz" : "gyro_lowpass_dyn_min_hz", GyroLowpass1DynMinHz);
            AddSet(sb, LpfNames ? "gyro_lpf1_dyn_max_hz" : "gyro_lowpass_dyn_max_hz", GyroLowpass1DynMaxHz);
            AddSet(sb, "gyro_lowpass2_type", GyroLowpass2Type.ToString());
            AddSet(sb, LpfNames ? "gyro_lpf2_static_hz" : "gyro_lowpass2_hz", GyroLowpass2Hz);
            AddSet(sb, "gyro_notch_hz", GyroNotch1Hz);
            AddSet(sb, "gyro_notch_cutoff", GyroNotch1Cutoff);
            AddSet(sb, "gyro_notch2_hz", GyroNotch2Hz);
            AddSet(sb, "gyro_notch2_cutoff", GyroNotch2Cutoff);
            AddSet(sb, "gyro_rpm_notch_harmonics", GyroRpmNotchHarmonics);
            AddSet(sb, "gyro_rpm_notch_min_hz", GyroRpmNotchMinHz);

            AddSet(sb, "dyn_notch_count", DynNotchCount);
            AddSet(sb, "dyn_notch_q", DynNotchQ);
            AddSet(sb, "dyn_notch_min_hz", DynNotchMinHz);
            AddSet(sb, "dyn_notch_max_hz", DynNotchMaxHz);
            AddSet(sb, "dyn_notch_range", DynNotchRange);
            AddSet(sb, "dyn_notch_width_percent", DynNotchWidthPercent);

            AddSet(sb, "dterm_lowpass_type", DtermLowpass1Type.ToString());
            AddSet(sb, LpfNames ? "dterm_lpf1_static_hz" : "dterm_lowpass_hz", DtermLowpass1Hz);
            AddSet(sb, LpfNames ? "dterm_lpf1_dyn_min_hz" : "dterm_lowpass_dyn_min_hz", DtermLowpass1DynMinHz);
            AddSet(sb, LpfNames ? "dterm_lpf1_dyn_max_hz" : "dterm_lowpass_dyn_max_hz", DtermLowpass1DynMaxHz);
            AddSet(sb, "dyn_lpf_curve_expo", DtermLowpass1DynExpo);
            AddSet(sb, "dterm_lowpass2_type", DtermLowpass2Type.ToString());
            AddSet(sb, LpfNames ? "dterm_lpf2_static_hz" : "dterm_lowpass2_hz", DtermLowpass2Hz);
            AddSet(sb, "dterm_notch_hz", DtermNotchHz);
            AddSet(sb, "dterm_notch_cutoff", DtermNotchCutoff);
            AddSet(sb, "yaw_lowpass_hz", YawLowpassHz);

            // Booleans go through the bool overload and appear as ON or OFF.
            AddSet(sb, "simplified_gyro_filter", SimplifiedGyroFilter);
            AddSet(sb, "simplified_gyro_filter_multiplier", SimplifiedGyroFilterMultiplier);
            AddSet(sb, "simplified_dterm_filter", SimplifiedDtermFilter);
            AddSet(sb, "simplified_dterm_filter_multiplier", SimplifiedDtermFilterMultiplier);

            AddSet(sb, "gyro_sync_denom", GyroSyncDenom);
            AddSet(sb, "gyro_use_32khz", GyroUse32kHz);
            AddSet(sb, "gyro_high_fsr", GyroHighFsr);

            // Every line, including the last, ends with Environment.NewLine.
            return sb.ToString();
        }

        // ==================== 私有辅助 ====================

        private static void AddSet(StringBuilder sb, string key, int value) =>
            sb.AppendLine($"set {key} = {value}");
        /// <summary>
        /// This is the only overload that can skip a setting, and it does so only for a null or
        /// empty value.
        /// </summary>
        private static void AddSet(StringBuilder sb, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                sb.AppendLine($"set {key} = {value}");
        }
        private static void AddSet(StringBuilder sb, string key, bool value) =>
            sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");

    }


    /// <summary>
    /// The members have no explicit values, so NORMAL = 0, PITCHONLY = 1 and FULL = 2 by
    /// declaration order; reordering the members changes the numbers.
    /// </summary>
    public enum LaunchControlMode
    {
        NORMAL,  // PID加速回弹
        PITCHONLY,      // 只修改Pitch，保持Roll和Yaw不变
        FULL            // Roll, Pitch, Yaw都卡死到目标值
    }

    // ITerm相关枚举
    public enum ITermRelaxMode
    {
        /// <summary>
        /// The values are implicit, 0 to 4 in declaration order.
        /// </summary>
        OFF,
        RP,         // Roll+Pitch
        RPY,        // Roll+Pitch+Yaw
        RP_INC,     // Roll+Pitch Increased
        RPY_INC     // Roll+Pitch+Yaw Increased
    }

    public enum ITermRelaxCutoffType
    {
        GYRO = 0,
        SETPOINT = 1,
        AUTO = 2
    }

    public enum FeedforwardAveragingType
    {
        OFF = 0,
        TWO_POINT = 1,
        THREE_POINT = 2,
        FOUR_POINT = 3,
    }

    /// <summary>
    /// FeedforwardAveragingType 转 CLI 字符串
    /// </summary>
    public static class FeedforwardAveragingTypeExtensions
    {
        /// <summary>
        /// The CLI spellings start with a digit, which a C# member name cannot, hence this mapping;
        /// any value outside the four members falls back to "OFF".
        /// </summary>
        public static string ToCliString(this FeedforwardAveragingType type) => type switch
        {
            FeedforwardAveragingType.OFF => "OFF",
            FeedforwardAveragingType.TWO_POINT => "2_POINT",
            FeedforwardAveragingType.THREE_POINT => "3_POINT",
            FeedforwardAveragingType.FOUR_POINT => "4_POINT",
            _ => "OFF"
        };
    }
}
