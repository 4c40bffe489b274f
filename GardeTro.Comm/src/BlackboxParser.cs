/*
 * Turns flight-controller blackbox logs into a list of BlackBoxFrame objects, then derives
 * statistics and a summary from them. ParseFile, ParseContent and ParseCsvContent each start by
 * clearing the parser's lists and field map. Each then collects header text and builds a map from
 * column name to position. Only after that does it read the data rows through the map, so the map
 * must be complete before any row is parsed. ParseFile handles H/I/P/S prefixed rows, ParseContent
 * handles digit-leading rows, and ParseCsvContent handles an export whose first row names the
 * columns. CalculateStatistics and GenerateSummary read the frames afterwards, and the statistics
 * pass can write integrated velocities back into those frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GardeTro.Comm
{
    /// <summary>
    /// 单帧黑盒数据
    /// </summary>
    public class BlackBoxFrame : IBlackBoxFrame
    {
        /// <summary>
        /// 原始字段值字典 - 存储所有解析的字段
        /// </summary>
        public Dictionary<string, long> RawValues { get; set; } = new();

        /// <summary>
        /// Sticks start centred at 1500 and the throttle channel at 1000. A frame whose row lacks
        /// the rcCommand columns therefore keeps these values rather than 0.
        /// </summary>
        public BlackBoxFrame()
        {
            RcRoll = 1500;
            RcPitch = 1500;
            RcYaw = 1500;
            RcThrottle = 1000;
        }

        // ========== 基础数据 ==========
        /// <summary>
        /// 飞行时间（毫秒）
        /// </summary>
        public long Time { get; set; }
        /// <summary>
        /// Time value exactly as read from the row. Time holds the same value divided by 1000 and
        /// truncated, so 12345678 here gives Time 12345.
        /// </summary>
        public long RawTime { get; set; }
        /// <summary>
        /// 迭代次数
        /// </summary>
        public int Iteration { get; set; }

        // ========== 姿态数据 ==========
        public float Roll { get; set; }      // 滚转
        public float Pitch { get; set; }     // 俯仰
        public float Yaw { get; set; }       // 偏航
        /// <summary>
        /// The three rate properties are filled from the gyroADC columns by ParseFrameData,
        /// unscaled. CalculateStatistics tracks the maximum of their absolute values.
        /// </summary>
        public float RollRate { get; set; }  // 滚转速率
        public float PitchRate { get; set; } // 俯仰速率
        public float YawRate { get; set; }   // 偏航速率

        // ========== 电机数据 ==========
        public int Motor1 { get; set; }      // 电机1
        public int Motor2 { get; set; }      // 电机2
        public int Motor3 { get; set; }      // 电机3
        public int Motor4 { get; set; }      // 电机4
        /// <summary>
        /// Set from a "throttle" column, then overwritten by rcCommand[3] when that column is
        /// present, so when both exist it equals RcThrottle.
        /// </summary>
        public int Throttle { get; set; }    // 油门

        // ========== 遥控数据 ==========
        public int RcRoll { get; set; }      // 遥控滚转
        public int RcPitch { get; set; }     // 遥控俯仰
        public int RcYaw { get; set; }       // 遥控偏航
        public int RcThrottle { get; set; }  // 遥控油门
        public int RcAUX1 { get; set; }      // AUX1
        public int RcAUX2 { get; set; }      // AUX2

        // ========== 传感器数据 ==========
        public float AccX { get; set; }      // 加速度X
        public float AccY { get; set; }      // 加速度Y
        public float AccZ { get; set; }      // 加速度Z
        public float GyroX { get; set; }     // 陀螺仪X
        public float GyroY { get; set; }     // 陀螺仪Y
        public float GyroZ { get; set; }     // 陀螺仪Z

        // ========== 速度/位置 ==========
        public float VelocityX { get; set; } // 速度X
        public float VelocityY { get; set; } // 速度Y
        public float VelocityZ { get; set; } // 速度Z
        public float PositionX { get; set; } // 位置X
        public float PositionY { get; set; } // 位置Y
        /// <summary>
        /// PositionZ is the only position value CalculateStatistics reads, as the source of
        /// MaxAltitude.
        /// </summary>
        public float PositionZ { get; set; } // 位置Z (高度)

        // ========== 电池 ==========
        /// <summary>
        /// 电池电压 (V)
        /// </summary>
        public float Voltage { get; set; }
        /// <summary>
        /// 电池电流 (A)
        /// </summary>
        public float Current { get; set; }

        // ========== GPS - Betaflight (完整版) ==========
        /// <summary>
        /// GPS经度
        /// </summary>
        public double GPSLon { get; set; }
        /// <summary>
        /// GPS纬度
        /// </summary>
        public double GPSLat { get; set; }
        /// <summary>
        /// GPS高度 (cm)
        /// </summary>
        public int GPSAlt { get; set; }
        /// <summary>
        /// GPS速度 (cm/s)
        /// </summary>
        public int GPSSpeed { get; set; }
        /// <summary>
        /// GPS航向 (deg)
        /// </summary>
        public int GPSHeading { get; set; }
        /// <summary>
        /// GPS卫星数
        /// </summary>
        public int GPSNumSats { get; set; }

        // ========== 事件 ==========
        public int EventMarker { get; set; }
        public int FlightMode { get; set; }  // 飞行模式

        // ========== iNav扩展字段 ==========
        /// <summary>
        /// 磁航向0
        /// </summary>
        public double Heading0 { get; set; }
        /// <summary>
        /// 磁航向1
        /// </summary>
        public double Heading1 { get; set; }
        /// <summary>
        /// 磁航向2
        /// </summary>
        public double Heading2 { get; set; }
        /// <summary>
        /// 轴总和0
        /// </summary>
        public double AxisSum0 { get; set; }
        /// <summary>
        /// 轴总和1
        /// </summary>
        public double AxisSum1 { get; set; }
        /// <summary>
        /// 轴总和2
        /// </summary>
        public double AxisSum2 { get; set; }
        /// <summary>
        /// 遥控命令0
        /// </summary>
        public double RcCommand0 { get; set; }
        /// <summary>
        /// 遥控命令1
        /// </summary>
        public double RcCommand1 { get; set; }
        /// <summary>
        /// 遥控命令2
        /// </summary>
        public double RcCommand2 { get; set; }
        /// <summary>
        /// 遥控命令3
        /// </summary>
        public double RcCommand3 { get; set; }
        /// <summary>
        /// 轴误差0
        /// </summary>
        public double AxisError0 { get; set; }
        /// <summary>
        /// 轴误差1
        /// </summary>
        public double AxisError1 { get; set; }
        /// <summary>
        /// 轴误差2
        /// </summary>
        public double AxisError2 { get; set; }
        /// <summary>
        /// GPS笛卡尔X
        /// </summary>
        public double GpsCartesianX { get; set; }
        /// <summary>
        /// GPS笛卡尔Y
        /// </summary>
        public double GpsCartesianY { get; set; }
        /// <summary>
        /// GPS笛卡尔Z
        /// </summary>
        public double GpsCartesianZ { get; set; }
        /// <summary>
        /// GPS距离
        /// </summary>
        public double GpsDistance { get; set; }
        /// <summary>
        /// GPS家方位角
        /// </summary>
        public double GpsHomeAzimuth { get; set; }
    }

    /// <summary>
    /// 黑盒统计信息
    /// </summary>
    public class BlackBoxStatistics
    {
        /// <summary>
        /// 总帧数
        /// </summary>
        public int TotalFrames { get; set; }
        /// <summary>
        /// 飞行时长(秒)
        /// </summary>
        public double Duration { get; set; }
        /// <summary>
        /// 最大速度 (m/s)
        /// </summary>
        public float MaxSpeed { get; set; }
        /// <summary>
        /// 平均速度 (m/s)
        /// </summary>
        public float AvgSpeed { get; set; }
        /// <summary>
        /// 最大G力
        /// </summary>
        public float MaxG { get; set; }
        /// <summary>
        /// 平均G力
        /// </summary>
        public float AvgG { get; set; }
        /// <summary>
        /// 最大高度 (m)
        /// </summary>
        public float MaxAltitude { get; set; }
        /// <summary>
        /// 起始电压
        /// </summary>
        public float StartVoltage { get; set; }
        /// <summary>
        /// 结束电压
        /// </summary>
        public float EndVoltage { get; set; }
        /// <summary>
        /// 压降
        /// </summary>
        public float VoltageDrop => StartVoltage - EndVoltage;
        /// <summary>
        /// 最大电机输出
        /// </summary>
        public int MaxMotorOutput { get; set; }
        /// <summary>
        /// 最小电机输出
        /// </summary>
        public int MinMotorOutput { get; set; }
        /// <summary>
        /// 最大油门
        /// </summary>
        public int MaxThrottle { get; set; }
        /// <summary>
        /// 平均油门
        /// </summary>
        public int AvgThrottle { get; set; }
        /// <summary>
        /// 最大滚转速率
        /// </summary>
        public float MaxRollRate { get; set; }
        /// <summary>
        /// 最大俯仰速率
        /// </summary>
        public float MaxPitchRate { get; set; }
        /// <summary>
        /// 最大偏航速率
        /// </summary>
        public float MaxYawRate { get; set; }
    }

    /// <summary>
    /// 黑盒摘要信息
    /// </summary>
    public class BlackBoxSummary
    {
        /// <summary>
        /// 飞手姓名
        /// </summary>
        public string? PilotName { get; set; }
        /// <summary>
        /// 飞机名称
        /// </summary>
        public string? CraftName { get; set; }
        /// <summary>
        /// 固件版本
        /// </summary>
        public string? FirmwareVersion { get; set; }
        /// <summary>
        /// 固件类型
        /// </summary>
        public string? FirmwareType { get; set; }
        /// <summary>
        /// 飞控板型号
        /// </summary>
        public string? BoardType { get; set; }
        /// <summary>
        /// 飞行开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 日志条目数
        /// </summary>
        public int LogCount { get; set; }
        /// <summary>
        /// 总数据点数
        /// </summary>
        public long TotalDataPoints { get; set; }
        /// <summary>
        /// 采样率(Hz)
        /// </summary>
        public int SampleRate { get; set; }
        /// <summary>
        /// 是否有GPS轨迹
        /// </summary>
        public bool HasGPS { get; set; }
        /// <summary>
        /// 统计信息
        /// </summary>
        public BlackBoxStatistics Statistics { get; set; } = new();
        /// <summary>
        /// 油门最小值
        /// </summary>
        public int MinThrottle { get; set; }
        /// <summary>
        /// 油门最大值
        /// </summary>
        public int MaxThrottle { get; set; }

        /// <summary>
        /// 所有配置参数存储 (用于动态添加)
        /// </summary>
        public Dictionary<string, string> AllConfig { get; } = new();

        // ========== PID 参数 ==========

        /// <summary>
        /// Roll轴PID参数 (格式: p,i,d)
        /// </summary>
        public string? PidRoll { get; set; }

        /// <summary>
        /// Pitch轴PID参数 (格式: p,i,d)
        /// </summary>
        public string? PidPitch { get; set; }

        /// <summary>
        /// Yaw轴PID参数 (格式: p,i,d)
        /// </summary>
        public string? PidYaw { get; set; }

        /// <summary>
        /// PID控制器类型
        /// </summary>
        public string? PidController { get; set; }

        /// <summary>
        /// 陀螺仪同步频率 (Hz)
        /// </summary>
        public int GyroSync { get; set; }

        /// <summary>
        /// PID Rate
        /// </summary>
        public int PidRate { get; set; }

        // ========== 遥控参数 ==========

        /// <summary>
        /// RC Rates (格式: roll,pitch,yaw)
        /// </summary>
        public string? RcRates { get; set; }

        /// <summary>
        /// RC Expo (格式: roll,pitch,yaw)
        /// </summary>
        public string? RcExpo { get; set; }

        /// <summary>
        /// Super Rate (格式: roll,pitch,yaw)
        /// </summary>
        public string? SuperRate { get; set; }

        // ========== 其他系统配置 ==========

        /// <summary>
        /// 固件特性 (Features)
        /// </summary>
        public string? Features { get; set; }

        /// <summary>
        /// 电机输出
        /// </summary>
        public string? MotorOutput { get; set; }

        /// <summary>
        /// 电池参考电压
        /// </summary>
        public int VbatRef { get; set; }

        /// <summary>
        /// 加速度计刻度
        /// </summary>
        public string? AccelScale { get; set; }

        /// <summary>
        /// 磁力计刻度
        /// </summary>
        public string? MagScale { get; set; }

        /// <summary>
        /// 日志备注
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// 数据版本
        /// </summary>
        public int DataVersion { get; set; }

        /// <summary>
        /// I帧间隔
        /// </summary>
        public int IInterval { get; set; }

        /// <summary>
        /// P帧间隔
        /// </summary>
        public string? PInterval { get; set; }

        /// <summary>
        /// 获取配置参数摘要
        /// </summary>
        public string GetConfigSummary()
        {
            // Builds one line per populated setting and joins them with "\n". The three section
            // headings are always added, so even an empty summary yields those headings plus the
            // system lines.
            var lines = new List<string>();

            // FirmwareType is printed inside the parentheses even when it is null, which leaves
            // "()" after the version.
            if (!string.IsNullOrEmpty(FirmwareVersion))
                lines.Add($"固件: {FirmwareVersion} ({FirmwareType})");
            if (!string.IsNullOrEmpty(BoardType))
                lines.Add($"飞控: {BoardType}");
            if (!string.IsNullOrEmpty(CraftName))
                lines.Add($"飞机: {CraftName}");

            // PID
            lines.Add("--- PID参数 ---");
            if (!string.IsNullOrEmpty(PidRoll)) lines.Add($"Roll: {PidRoll}");
            if (!string.IsNullOrEmpty(PidPitch)) lines.Add($"Pitch: {PidPitch}");
            if (!string.IsNullOrEmpty(PidYaw)) lines.Add($"Yaw: {PidYaw}");
            if (!string.IsNullOrEmpty(PidController)) lines.Add($"控制器: {PidController}");

            // 遥控
            lines.Add("--- 遥控参数 ---");
            if (!string.IsNullOrEmpty(RcRates)) lines.Add($"Rates: {RcRates}");
            if (!string.IsNullOrEmpty(RcExpo)) lines.Add($"Expo: {RcExpo}");
            if (!string.IsNullOrEmpty(SuperRate)) lines.Add($"Super Rate: {SuperRate}");

            // 系统
            lines.Add("--- 系统参数 ---");
            // GyroSync, PidRate and the throttle range have no emptiness check and are printed
            // even when 0, for example "油门: 0 - 0".
            lines.Add($"陀螺仪: {GyroSync}Hz");
            lines.Add($"PID Rate: {PidRate}");
            lines.Add($"油门: {MinThrottle} - {MaxThrottle}");
            if (!string.IsNullOrEmpty(Features)) lines.Add($"特性: {Features}");

            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// 播放进度
    /// </summary>
    public class PlaybackProgress
    {
        /// <summary>
        /// 播放状态
        /// </summary>
        public PlaybackState State { get; set; }
        /// <summary>
        /// 当前帧索引
        /// </summary>
        public int CurrentFrameIndex { get; set; }
        /// <summary>
        /// 当前时间(秒)
        /// </summary>
        public double CurrentTime { get; set; }
        /// <summary>
        /// 总时长(秒)
        /// </summary>
        public double TotalTime { get; set; }
        /// <summary>
        /// 进度百分比0-100
        /// </summary>
        public double ProgressPercent { get; set; }
    }

    /// <summary>
    /// 事件标记
    /// </summary>
    public class EventMarker
    {
        /// <summary>
        /// 时间戳(秒)
        /// </summary>
        public double Time { get; set; }
        /// <summary>
        /// 事件类型
        /// </summary>
        public string? Type { get; set; }
        /// <summary>
        /// 事件描述
        /// </summary>
        public string? Description { get; set; }
        /// <summary>
        /// 帧索引
        /// </summary>
        public int FrameIndex { get; set; }
    }

    /// <summary>
    /// Betaflight/iNav黑盒日志解析器
    /// </summary>
    public class BlackBoxParser
    {
        /// <summary>
        /// Header text with the "H " or "I " prefix removed. ParseHeaders reads it to build the
        /// field map, and GenerateSummary reads it for the craft and pilot names.
        /// </summary>
        private readonly List<string> _headerLines = new();
        /// <summary>
        /// Parsed frames in the order their rows appear. The public Frames view exposes this same
        /// list rather than a copy made here.
        /// </summary>
        private readonly List<BlackBoxFrame> _frames = new();
        private readonly List<EventMarker> _eventMarkers = new();
        /// <summary>
        /// Maps a column name to its zero-based position in a data row. ParseHeaders stores both
        /// "I:name" and bare "name" keys, while ParseCsvContent stores lower-cased header text.
        /// Lookups are exact-string, so the case must match the source that filled it.
        /// </summary>
        private Dictionary<string, int> _fieldIndexMap = new();
        /// <summary>
        /// Incremented once for each frame ParseFrameData builds, and reset at the start of
        /// ParseFile.
        /// </summary>
        private int _debugFrameCounter = 0;
        /// <summary>
        /// Holds the latest frame built by ParseIFrame or ParsePFrame.
        /// </summary>
        private BlackBoxFrame? _lastIFrame = null;  // 最近解析的帧

        /// <summary>
        /// 从文件加载并解析黑盒日志
        /// </summary>
        public bool ParseFile(string filePath)
        {
            try
            {
                // Every parse starts from empty lists and an empty map, so an earlier file never
                // mixes with this one. If an exception occurs later, frames already added stay in
                // Frames even though the method returns false.
                _headerLines.Clear();
                _frames.Clear();
                _eventMarkers.Clear();
                _fieldIndexMap.Clear();
                _debugFrameCounter = 0;

                // 尝试读取为文本
                var data = File.ReadAllBytes(filePath);

                // 检测是否是二进制格式
                int nullCount = 0;
                // Looks at no more than the first 1000 bytes and counts control characters other
                // than LF, CR and tab. More than 50 of them selects the binary branch below.
                foreach (var b in data.Take(System.Math.Min(1000, data.Length)))
                {
                    if (b < 32 && b != 10 && b != 13 && b != 9)
                        nullCount++;
                }

                string[] lines;
                // Both branches decode the whole file as UTF-8 and split on CR and LF with empty
                // entries removed, so CRLF endings never leave blank lines.
                if (nullCount > 50)
                {
                    // 二进制格式，转为连续文本
                    lines = System.Text.Encoding.UTF8.GetString(data)
                        .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    lines = System.Text.Encoding.UTF8.GetString(data)
                        .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                }

                // 查找数据开始位置 - 支持 H, I, P 前缀的数据行
                int dataStartIndex = -1;
                // First pass: collects header text until the first data row. Rows before it that
                // are neither header nor data are ignored.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();

                    // Header行
                    if (line.StartsWith("H ") && line.Contains(":"))
                    {
                        _headerLines.Add(line.Substring(2));
                    }
                    // Betaflight格式: I行是字段定义
                    else if (line.StartsWith("I ") && line.Length > 2 && !char.IsDigit(line[2]))
                    {
                        // I行是定义，不是数据
                        _headerLines.Add(line.Substring(2));
                    }
                    // 数据行检测 - 支持 H, I, P 前缀和纯数字开头
                    else if (line.Length > 0)
                    {
                        // 纯数字开头的行
                        if (char.IsDigit(line[0]))
                        {
                            // A row starting with a digit is unprefixed data, and its index is
                            // where the second pass begins.
                            dataStartIndex = i;
                            break;
                        }
                        // Betaflight/iNav带前缀的数据行 (I, P, H, S)
                        if (line.Length > 2 && (line.StartsWith("I ") || line.StartsWith("P ") || line.StartsWith("H ") || line.StartsWith("S ")))
                        {
                            // 检查第二个字符是否是数字（数据行）
                            if (char.IsDigit(line[2]))
                            {
                                dataStartIndex = i;
                                break;
                            }
                        }
                    }
                }

                // With no data row the method returns false before ParseHeaders runs, so the field
                // map stays empty while the collected header lines remain.
                if (dataStartIndex < 0)
                {
                    return false;
                }

                // 解析头部
                ParseHeaders();

                // 解析数据 - 支持带前缀(I/P)的BlackBox格式
                for (int i = dataStartIndex; i < lines.Length; i++)
                {
                    // By this point ParseHeaders has filled the field map, which ParseFrameData
                    // needs for every column lookup.
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    // 跳过可能的重复Header行 (形如 "H key:value")
                    if (line.StartsWith("H ") && line.Contains(":"))
                    {
                        // Header-style rows must be skipped before the prefix checks below,
                        // because "H " also counts as a data prefix there.
                        continue;
                    }

                    // 跳过 I 行字段定义 (但不跳过 I 数据行)
                    if (line.StartsWith("I ") && line.Length > 2 && !char.IsDigit(line[2]))
                    {
                        continue;
                    }

                    // 解析事件标记
                    if (line.StartsWith("@ "))
                    {
                        // Hands over the row without its "@ " prefix; ParseEventMarker explains
                        // the column layout.
                        ParseEventMarker(line.Substring(2));
                        continue;
                    }

                    // 解析GPS数据
                    if (line.StartsWith("GPS "))
                    {
                        // Rows starting with "GPS " are consumed here and never reach frame
                        // parsing.
                        ParseGPSEvent(line.Substring(4));
                        continue;
                    }

                    // 解析数据帧 (纯数字或带前缀的)
                    if (line.Length > 0)
                    {
                        bool isDataLine = char.IsDigit(line[0]) ||
                                          line.StartsWith("I ") ||
                                          line.StartsWith("P ") ||
                                          line.StartsWith("H ") ||
                                          line.StartsWith("S ");
                        if (isDataLine)
                        {
                            // For unprefixed rows the whole line, including the leading value, is
                            // parsed. This keeps column positions in line with the header field
                            // list.
                            string dataContent = line;
                            bool isIFrame = false;

                            // 处理带前缀的行 (I=完整帧, P=预测帧)
                            if (line.StartsWith("I "))
                            {
                                // Strips "I " so that index 0 is the first value, matching the
                                // positions taken from the field definition.
                                dataContent = line.Substring(2);
                                isIFrame = true;
                            }
                            else if (line.StartsWith("P "))
                            {
                                dataContent = line.Substring(2);
                                isIFrame = false;
                            }
                            else if (line.StartsWith("H ") || line.StartsWith("S "))
                            {
                                // H行是统计帧，S行是系统帧
                                ParseHFrame(line.Substring(2));
                                // H and S rows that appear after the data start go to ParseHFrame
                                // and add no frame.
                                continue;
                            }
                            else
                            {
                                // 检查第一个字段是否是0（条件帧）
                                int commaIdx = line.IndexOf(',');
                                if (commaIdx > 0)
                                {
                                    if (int.TryParse(line.Substring(0, commaIdx), out int frameType) && frameType == 0)
                                    {
                                        isIFrame = true;
                                    }
                                }
                            }

                            // Both paths build the frame with ParseFrameData, append it and set
                            // _lastIFrame, so the I/P choice only decides which of the two methods
                            // is called.
                            if (isIFrame)
                            {
                                ParseIFrame(dataContent);
                            }
                            else
                            {
                                ParsePFrame(dataContent);
                            }
                            continue;
                        }
                    }
                }

                // Returns true even when no row produced a frame.
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as a missing file or an unreadable path, makes the method
                // return false instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// 从文本内容直接解析 (同时支持两种格式)
        /// </summary>
        public bool ParseContent(string content)
        {
            try
            {
                _headerLines.Clear();
                _frames.Clear();
                _eventMarkers.Clear();
                _fieldIndexMap.Clear();

                // Splits on LF only; the Trim below removes the trailing CR left by CRLF endings.
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                int dataStart = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    
                    // Every "H " and "I " row before the first digit-leading row becomes header
                    // text, without the colon or digit checks ParseFile applies. Prefixed data
                    // rows in this text are therefore kept as header text and never become frames.
                    if (line.StartsWith("H "))
                    {
                        _headerLines.Add(line.Substring(2));
                    }
                    else if (line.StartsWith("I "))
                    {
                        _headerLines.Add(line.Substring(2));
                    }
                    // 数字开头的数据行
                    else if (line.Length > 0 && char.IsDigit(line[0]))
                    {
                        // If no digit-leading row exists, dataStart stays 0 and the second loop
                        // scans the whole text. Header rows there are not digit-leading, so they
                        // are passed over.
                        dataStart = i;
                        break;
                    }
                }

                // Runs before the data loop so the field map is ready for ParseBaseFrame.
                ParseHeaders();

                for (int i = dataStart; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    // 事件标记
                    if (line.StartsWith("@ "))
                    {
                        ParseEventMarker(line.Substring(2));
                        continue;
                    }

                    // GPS数据
                    if (line.StartsWith("GPS "))
                    {
                        ParseGPSEvent(line.Substring(4));
                        continue;
                    }

                    // 数据帧 (纯数字开头)
                    if (line.Length > 0 && char.IsDigit(line[0]))
                    {
                        // Each digit-leading row is parsed as a whole, and a row that fails inside
                        // ParseFrameData is dropped.
                        ParseBaseFrame(line);
                    }
                }

                // Returns true whether or not any frame was parsed.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 解析CSV格式内容 (betaflight导出格式: time_us,motor[0],motor[1]...)
        /// </summary>
        public bool ParseCsvContent(string content)
        {
            try
            {
                _headerLines.Clear();
                _frames.Clear();
                _eventMarkers.Clear();
                _fieldIndexMap.Clear();

                // Splits on LF only. Header names are trimmed, which removes a CR at the end of
                // the header row.
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Empty text, or a header row with no data rows, gives false.
                if (lines.Length < 2) return false;

                // 第一行是字段名
                var headerLine = lines[0];
                // Map keys are lower-cased, so the lookups below must use lower-case names such as
                // "time (us)" and "rccommand[0]".
                var fields = headerLine.Split(',', StringSplitOptions.None).Select(f => f.Trim().ToLower()).ToArray();
                // RawValues keep the names as written, without a unit suffix: "time (us)" is "time".
                var rawNames = headerLine.Split(',', StringSplitOptions.None).Select(f => f.Trim().Split(' ')[0]).ToArray();

                for (int i = 0; i < fields.Length; i++)
                {
                    // A repeated column name keeps the position of its last occurrence.
                    _fieldIndexMap[fields[i]] = i;
                }

                // 解析数据行
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split(',', StringSplitOptions.None);
                    // Rows with fewer than five columns are skipped without error.
                    if (parts.Length < 5) continue;

                    var frame = new BlackBoxFrame();
                    // Whole-number columns, for the exports; decimal ones are left out.
                    for (int j = 0; j < parts.Length && j < rawNames.Length; j++)
                        if (long.TryParse(parts[j], out long raw)) frame.RawValues[rawNames[j]] = raw;
                    // RawTime is 0 when there is no "time" column or its cell is not a whole
                    // number.
                    frame.RawTime = frame.RawValues.GetValueOrDefault("time");

                    // time_us -> 转换为毫秒（业务统一使用毫秒）
                    if (_fieldIndexMap.TryGetValue("time (us)", out int timeIdx) && timeIdx < parts.Length)
                    {
                        // "time (us)" holds microseconds; dividing by 1000 and truncating gives
                        // milliseconds, so 1500999 becomes 1500.
                        if (long.TryParse(parts[timeIdx], out long timeLong))
                            frame.Time = (int)(timeLong / 1000L);
                    }

                    // 姿态
                    if (_fieldIndexMap.TryGetValue("roll", out int rIdx) && rIdx < parts.Length && float.TryParse(parts[rIdx], NumberStyles.Any, CultureInfo.InvariantCulture, out float r))
                        frame.Roll = r;
                    // Attitude cells are parsed with the invariant culture, so "12.5" reads the
                    // same on any system locale. A cell that does not parse leaves the property at
                    // 0.
                    if (_fieldIndexMap.TryGetValue("pitch", out int pIdx) && pIdx < parts.Length && float.TryParse(parts[pIdx], NumberStyles.Any, CultureInfo.InvariantCulture, out float p))
                        frame.Pitch = p;
                    if (_fieldIndexMap.TryGetValue("yaw", out int yIdx) && yIdx < parts.Length && float.TryParse(parts[yIdx], NumberStyles.Any, CultureInfo.InvariantCulture, out float y))
                        frame.Yaw = y;

                    // 电机
                    if (_fieldIndexMap.TryGetValue("motor[0]", out int m0Idx) && m0Idx < parts.Length && int.TryParse(parts[m0Idx], out int m0))
                        frame.Motor1 = m0;
                    // Motor cells must hold whole numbers; a decimal cell leaves the motor at 0.
                    if (_fieldIndexMap.TryGetValue("motor[1]", out int m1Idx) && m1Idx < parts.Length && int.TryParse(parts[m1Idx], out int m1))
                        frame.Motor2 = m1;
                    if (_fieldIndexMap.TryGetValue("motor[2]", out int m2Idx) && m2Idx < parts.Length && int.TryParse(parts[m2Idx], out int m2))
                        frame.Motor3 = m2;
                    if (_fieldIndexMap.TryGetValue("motor[3]", out int m3Idx) && m3Idx < parts.Length && int.TryParse(parts[m3Idx], out int m3))
                        frame.Motor4 = m3;

                    // 油门
                    if (_fieldIndexMap.TryGetValue("throttle", out int thIdx) && thIdx < parts.Length && int.TryParse(parts[thIdx], out int throttle))
                        frame.Throttle = throttle;

                    // RC (字段名已转为小写)
                    if (_fieldIndexMap.TryGetValue("rccommand[0]", out int rc0Idx) && rc0Idx < parts.Length && int.TryParse(parts[rc0Idx], out int rc0))
                        frame.RcRoll = rc0;
                    // The rccommand columns replace the 1500 constructor defaults only when their
                    // cell parses.
                    if (_fieldIndexMap.TryGetValue("rccommand[1]", out int rc1Idx) && rc1Idx < parts.Length && int.TryParse(parts[rc1Idx], out int rc1))
                        frame.RcPitch = rc1;
                    if (_fieldIndexMap.TryGetValue("rccommand[2]", out int rc2Idx) && rc2Idx < parts.Length && int.TryParse(parts[rc2Idx], out int rc2))
                        frame.RcYaw = rc2;
                    // rccommand[3] overwrites any value taken from the throttle column, and it
                    // also sets RcThrottle.
                    if (_fieldIndexMap.TryGetValue("rccommand[3]", out int rc3Idx) && rc3Idx < parts.Length && int.TryParse(parts[rc3Idx], out int rc3))
                    {
                        frame.Throttle = rc3;
                        frame.RcThrottle = rc3;
                    }

                    _frames.Add(frame);
                }

                // Returns false when every data row was too short to use.
                return _frames.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ========== 解析方法 ==========

        private void ParseHeaders()
        {
            // Only "Field <type> name" keys change the map. Other header lines, including "Field
            // <type> unit", are read and left alone.
            foreach (var line in _headerLines)
            {
                // Splits at the first colon, so any colons inside the value stay in the value.
                var idx = line.IndexOf(':');
                if (idx < 0) continue;

                var key = line.Substring(0, idx);
                var value = line.Substring(idx + 1);

                // Betaflight字段定义: "Field I name" 和 "Field I unit" 是字段信息
                var fieldMatch = Regex.Match(key, @"^Field\s+(\w+)\s+(\w+)$");
                if (fieldMatch.Success)
                {
                    var frameType = fieldMatch.Groups[1].Value; // I或P
                    var infoType = fieldMatch.Groups[2].Value; // name或unit

                    if (infoType == "name")
                    {
                        // 字段列表
                        var fields = value.Split(',', StringSplitOptions.None);
                        // Positions count empty entries too, so a blank name between commas still
                        // occupies its column and later names keep their true positions.
                        for (int i = 0; i < fields.Length; i++)
                        {
                            var fieldName = fields[i].Trim();
                            if (!string.IsNullOrEmpty(fieldName))
                            {
                                // 同时保存带前缀和不带前缀的版本
                                _fieldIndexMap[frameType + ":" + fieldName] = i;
                                if (!_fieldIndexMap.ContainsKey(fieldName))
                                {
                                    _fieldIndexMap[fieldName] = i;
                                }
                            }
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Reads "time,type,description", where time is in microseconds and is stored as seconds,
        /// so 2500000 becomes 2.5. A missing type becomes "event" and a missing description an
        /// empty string. Values after the third are dropped, FrameIndex stays 0, and a row whose
        /// first value is not a number adds no marker.
        /// </summary>
        private void ParseEventMarker(string data)
        {
            var parts = data.Split(',', StringSplitOptions.None);
            if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double time))
            {
                var marker = new EventMarker
                {
                    Time = time / 1000000.0,
                    Type = parts.Length > 1 ? parts[1] : "event",
                    Description = parts.Length > 2 ? parts[2] : ""
                };
                _eventMarkers.Add(marker);
            }
        }

        private void ParseGPSEvent(string data)
        {
        }

        // I帧 - 完整数据帧
        private void ParseIFrame(string data)
        {
            // Sets _lastIFrame even when parsing fails; it then becomes null and nothing is added.
            _lastIFrame = ParseFrameData(data);
            if (_lastIFrame != null)
            {
                _frames.Add(_lastIFrame);
            }
        }

        // P帧 - 预测帧（按完整帧解析）
        private void ParsePFrame(string data)
        {
            var partialFrame = ParseFrameData(data);
            if (partialFrame != null)
            {
                _lastIFrame = partialFrame;
                _frames.Add(partialFrame);
            }
        }

        private void ParseHFrame(string data)
        {
        }

        private void ParseSFrame(string data)
        {
        }

        // Base帧（兼容旧格式）
        private void ParseBaseFrame(string data)
        {
            // Used by ParseContent; appends the frame without touching _lastIFrame.
            var frame = ParseFrameData(data);
            if (frame != null)
            {
                _frames.Add(frame);
            }
        }

        /// <summary>
        /// Builds one frame from a comma-separated row by looking columns up in _fieldIndexMap by
        /// exact, case-sensitive name such as "gyroADC[0]". A column that is absent, out of range
        /// or unparsable leaves its property at the default. Any exception returns null, which
        /// every caller treats as no frame.
        /// </summary>
        private BlackBoxFrame? ParseFrameData(string data)
        {
            try
            {
                var values = data.Split(',', StringSplitOptions.None);

                var frame = new BlackBoxFrame();

                // 使用字段映射来解析
                int timeIdx = -1;
                // When there is no "time" entry, the second value (index 1) is taken as the time.
                if (_fieldIndexMap.TryGetValue("time", out int tIdx))
                {
                    timeIdx = tIdx;
                }
                else
                {
                    // Betaflight格式: 第二个字段通常是时间
                    timeIdx = 1;
                }

                // 解析时间
                if (timeIdx >= 0 && timeIdx < values.Length)
                {
                    // The cell is trimmed before parsing. A non-integer time leaves both Time and
                    // RawTime at 0.
                    if (long.TryParse(values[timeIdx].Trim(), out long time))
                    {
                        // Converts microseconds to milliseconds by truncating, so 3999 becomes 3.
                        frame.Time = (int)(time / 1000); // 微秒转毫秒
                        frame.RawTime = time;
                    }
                }

                // Whole-number columns under their unprefixed names, for the exports, as the CSV
                // parser keeps them.
                foreach (var field in _fieldIndexMap)
                    if (!field.Key.Contains(':') && field.Value < values.Length && long.TryParse(values[field.Value].Trim(), out long raw))
                        frame.RawValues[field.Key] = raw;



                // 解析motor
                if (_fieldIndexMap.TryGetValue("motor[0]", out int m0Idx) && m0Idx < values.Length && int.TryParse(values[m0Idx].Trim(), out int m0))
                    frame.Motor1 = m0;
                // RawValues above skips keys containing ':', so the "I:" and "P:" duplicates from
                // ParseHeaders don't appear there. Motor cells must be whole numbers to be taken.
                if (_fieldIndexMap.TryGetValue("motor[1]", out int m1Idx) && m1Idx < values.Length && int.TryParse(values[m1Idx].Trim(), out int m1))
                    frame.Motor2 = m1;
                if (_fieldIndexMap.TryGetValue("motor[2]", out int m2Idx) && m2Idx < values.Length && int.TryParse(values[m2Idx].Trim(), out int m2))
                    frame.Motor3 = m2;
                if (_fieldIndexMap.TryGetValue("motor[3]", out int m3Idx) && m3Idx < values.Length && int.TryParse(values[m3Idx].Trim(), out int m3))
                    frame.Motor4 = m3;

                // 解析gyroADC (Betaflight主要姿态数据)
                if (_fieldIndexMap.TryGetValue("gyroADC[0]", out int g0Idx) && g0Idx < values.Length && float.TryParse(values[g0Idx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float gx))
                    frame.RollRate = gx;
                // Gyro readings are stored unscaled as the roll, pitch and yaw rates.
                if (_fieldIndexMap.TryGetValue("gyroADC[1]", out int g1Idx) && g1Idx < values.Length && float.TryParse(values[g1Idx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float gy))
                    frame.PitchRate = gy;
                if (_fieldIndexMap.TryGetValue("gyroADC[2]", out int g2Idx) && g2Idx < values.Length && float.TryParse(values[g2Idx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float gz))
                    frame.YawRate = gz;

                // 电池 - vbatLatest单位是0.01V
                if (_fieldIndexMap.TryGetValue("vbatLatest", out int vbIdx) && vbIdx < values.Length && float.TryParse(values[vbIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float vb))
                    frame.Voltage = vb / 100f;

                // Both battery columns are divided by 100: vbatLatest 1620 gives Voltage 16.2, and
                // amperageLatest 850 gives Current 8.5.
                if (_fieldIndexMap.TryGetValue("amperageLatest", out int ampIdx) && ampIdx < values.Length && float.TryParse(values[ampIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float amp))
                    frame.Current = amp / 100f;

                // 解析rcCommand (遥控输入)
                if (_fieldIndexMap.TryGetValue("throttle", out int rcTIdx) && rcTIdx < values.Length && int.TryParse(values[rcTIdx].Trim(), out int rcT))
                    frame.Throttle = rcT;

                // The first three rcCommand columns keep the 1500 constructor defaults when they
                // are missing or unparsable.
                if (_fieldIndexMap.TryGetValue("rcCommand[0]", out int rc0Idx) && rc0Idx < values.Length && int.TryParse(values[rc0Idx].Trim(), out int rc0))
                    frame.RcRoll = rc0;
                if (_fieldIndexMap.TryGetValue("rcCommand[1]", out int rc1Idx) && rc1Idx < values.Length && int.TryParse(values[rc1Idx].Trim(), out int rc1))
                    frame.RcPitch = rc1;
                if (_fieldIndexMap.TryGetValue("rcCommand[2]", out int rc2Idx) && rc2Idx < values.Length && int.TryParse(values[rc2Idx].Trim(), out int rc2))
                    frame.RcYaw = rc2;
                // rcCommand[3] is applied after "throttle", so it wins when both are present.
                if (_fieldIndexMap.TryGetValue("rcCommand[3]", out int rc3Idx) && rc3Idx < values.Length && int.TryParse(values[rc3Idx].Trim(), out int rc3))
                {
                    frame.Throttle = rc3;
                    frame.RcThrottle = rc3;
                }

                // 解析GPS坐标
                if (_fieldIndexMap.TryGetValue("GPS_coord[0]", out int gcLatIdx) && gcLatIdx < values.Length && long.TryParse(values[gcLatIdx].Trim(), out long gcLat))
                    frame.GPSLat = gcLat / 1e7;
                // GPS_coord cells are whole numbers divided by 1e7, so 473977418 becomes
                // 47.3977418. Index 0 is latitude and index 1 longitude.
                if (_fieldIndexMap.TryGetValue("GPS_coord[1]", out int gcLonIdx) && gcLonIdx < values.Length && long.TryParse(values[gcLonIdx].Trim(), out long gcLon))
                    frame.GPSLon = gcLon / 1e7;

                _debugFrameCounter++;
                return frame;
            }
            catch (Exception)
            {
                // An exception drops only this row; the surrounding parse continues with the next
                // one.
                return null;
            }
        }

        /// <summary>
        /// 获取所有帧
        /// </summary>
        public IReadOnlyList<BlackBoxFrame> Frames => _frames;
        /// <summary>
        /// 获取事件标记列表
        /// </summary>
        public IReadOnlyList<EventMarker> EventMarkers => _eventMarkers;

        /// <summary>
        /// 获取所有帧数量
        /// </summary>
        public int FrameCount => _frames.Count;

        /// <summary>
        /// 获取统计信息
        /// </summary>
        public BlackBoxStatistics CalculateStatistics()
        {
            // A single pass over the frames gathers maxima, sums and first/last voltages, and the
            // averages are divided out after the loop. With no frames, only TotalFrames (0) is
            // set.
            var stats = new BlackBoxStatistics { TotalFrames = _frames.Count };

            if (_frames.Count == 0) return stats;

            // 时间
            var lastFrame = _frames[^1];
            // Duration in seconds from the first frame: first 5000 ms, last 65000 ms give 60.0.
            stats.Duration = (lastFrame.Time - _frames[0].Time) / 1000.0;

            // 计算最大速度和平均速度（基于速度数据或加速度积分）
            float totalSpeed = 0;
            float totalG = 0;
            int speedFrameCount = 0;

            // 积分计算速度（基于加速度）
            float velX = 0, velY = 0, velZ = 0;
            float lastTime = 0;
            // Becomes true at the first frame with any non-zero velocity component, and stays true
            // for the rest of the pass.
            bool hasVelocityData = false;

            for (int i = 0; i < _frames.Count; i++)
            {
                var frame = _frames[i];

                // 检查是否有原始速度数据
                if (frame.VelocityX != 0 || frame.VelocityY != 0 || frame.VelocityZ != 0)
                {
                    hasVelocityData = true;
                }

                // 使用原始速度数据（如果可用）
                if (hasVelocityData)
                {
                    // From that frame on, velocities are copied from the frames instead of
                    // integrated.
                    velX = frame.VelocityX;
                    velY = frame.VelocityY;
                    velZ = frame.VelocityZ;
                }
                else if (i > 0)
                {
                    // 否则通过加速度积分计算速度
                    float dt = (frame.Time - lastTime) / 1000f; // 转为秒
                    // A time step of zero, a negative step, or a step of one second or more is
                    // skipped. Velocity then stays as it was and the frame is left untouched.
                    if (dt > 0 && dt < 1.0f) // 忽略异常的时间间隔
                    {
                        // Trapezoidal step: the average of this and the previous frame's
                        // acceleration, times dt. For example, AccX of 2 and 4 with dt 0.02 s adds
                        // 0.06 to velX.
                        var prevFrame = _frames[i - 1];
                        // 梯形积分
                        velX += (frame.AccX + prevFrame.AccX) / 2f * dt;
                        velY += (frame.AccY + prevFrame.AccY) / 2f * dt;
                        velZ += (frame.AccZ + prevFrame.AccZ - 9.81f) / 2f * dt; // Z轴减去重力

                        // Writes the integrated velocity into the frame itself, so it shows
                        // through Frames afterwards. A later call then finds non-zero velocity and
                        // takes the copy branch from that frame on.
                        frame.VelocityX = velX;
                        frame.VelocityY = velY;
                        frame.VelocityZ = velZ;
                    }
                }
                // Updated on every frame, including skipped steps, so the next dt is always
                // measured from the frame just before.
                lastTime = frame.Time;

                // 计算速度
                var speed = (float)System.Math.Sqrt(
                    frame.VelocityX * frame.VelocityX +
                    frame.VelocityY * frame.VelocityY +
                    frame.VelocityZ * frame.VelocityZ);

                if (speed > stats.MaxSpeed)
                    stats.MaxSpeed = speed;

                // Only frames with non-zero speed count toward AvgSpeed, so stationary frames
                // don't pull the average down.
                if (speed > 0)
                {
                    totalSpeed += speed;
                    speedFrameCount++;
                }

                // 计算G力
                var g = (float)System.Math.Sqrt(
                    frame.AccX * frame.AccX +
                    frame.AccY * frame.AccY +
                    frame.AccZ * frame.AccZ) / 9.81f;

                // G is the acceleration magnitude divided by 9.81, so (0, 0, 19.62) gives 2.0.
                // AvgG averages over all frames, including those with zero acceleration.
                if (g > stats.MaxG)
                    stats.MaxG = g;
                totalG += g;

                // 高度最大值
                if (frame.PositionZ > stats.MaxAltitude)
                    stats.MaxAltitude = frame.PositionZ;

                // 电机输出
                if (frame.Motor1 > stats.MaxMotorOutput)
                    stats.MaxMotorOutput = frame.Motor1;
                // Only Motor1 is considered. MinMotorOutput is its smallest positive value, with 0
                // meaning not yet set.
                if (frame.Motor1 > 0 && (frame.Motor1 < stats.MinMotorOutput || stats.MinMotorOutput == 0))
                    stats.MinMotorOutput = frame.Motor1;

                // 油门
                if (frame.Throttle > stats.MaxThrottle)
                    stats.MaxThrottle = frame.Throttle;
                // AvgThrottle holds the running sum until after the loop, when an integer division
                // turns it into the average. For example, 1000, 1200 and 1500 give 3700 / 3 =
                // 1233.
                stats.AvgThrottle += frame.Throttle;

                // 电压
                if (frame.Voltage > 0 && stats.StartVoltage == 0)
                    stats.StartVoltage = frame.Voltage;
                // StartVoltage is the first positive reading and EndVoltage the last, so frames
                // without a voltage are ignored at both ends.
                if (frame.Voltage > 0)
                    stats.EndVoltage = frame.Voltage;

                // 姿态速度
                if (System.Math.Abs(frame.RollRate) > stats.MaxRollRate)
                    stats.MaxRollRate = System.Math.Abs(frame.RollRate);
                // All three rate maxima compare absolute values, so a roll rate of -800 gives
                // MaxRollRate 800.
                if (System.Math.Abs(frame.PitchRate) > stats.MaxPitchRate)
                    stats.MaxPitchRate = System.Math.Abs(frame.PitchRate);
                if (System.Math.Abs(frame.YawRate) > stats.MaxYawRate)
                    stats.MaxYawRate = System.Math.Abs(frame.YawRate);
            }

            // 计算平均速度
            if (speedFrameCount > 0)
            {
                stats.AvgSpeed = totalSpeed / speedFrameCount;
            }

            if (_frames.Count > 0)
            {
                stats.AvgG = totalG / _frames.Count;
                stats.AvgThrottle /= _frames.Count;
            }

            return stats;
        }

        /// <summary>
        /// 获取摘要信息
        /// </summary>
        public BlackBoxSummary GenerateSummary()
        {
            // Calls CalculateSampleRate and CalculateStatistics, so building a summary can also
            // write integrated velocities into the frames. HasGPS is true when any frame has a
            // non-zero coordinate or altitude, or a positive speed.
            var summary = new BlackBoxSummary
            {
                LogCount = 1,
                TotalDataPoints = _frames.Count,
                SampleRate = CalculateSampleRate(),
                Statistics = CalculateStatistics(),
                HasGPS = _frames.Any(f => f.GPSLat != 0 || f.GPSLon != 0 || f.GPSSpeed > 0 || f.GPSAlt != 0)
            };

            // 从Headers中提取飞机和飞手名称
            foreach (var line in _headerLines)
            {
                // Craft name
                if (line.Contains("name="))
                {
                    // Takes the text between the first and second '=' of any header line
                    // containing "name=". Later matching lines overwrite earlier ones.
                    var parts = line.Split('=', StringSplitOptions.None);
                    if (parts.Length > 1)
                        summary.CraftName = parts[1].Trim();
                }

                // Pilot
                if (line.Contains("pilot="))
                {
                    // Reads the pilot name the same way from lines containing "pilot=", again with
                    // the last match winning.
                    var parts = line.Split('=', StringSplitOptions.None);
                    if (parts.Length > 1)
                        summary.PilotName = parts[1].Trim();
                }
            }

            return summary;
        }

        /// <summary>
        /// Frames per second, from the frame count and the first-to-last span in milliseconds: 2000
        /// frames over 1000 ms give 2000. Fewer than two frames, or a span of zero or less, give 0.
        /// </summary>
        private int CalculateSampleRate()
        {
            if (_frames.Count < 2) return 0;

            var firstTime = _frames[0].Time;
            var lastTime = _frames[^1].Time;
            var duration = lastTime - firstTime;

            if (duration <= 0) return 0;

            return (int)(_frames.Count * 1000.0 / duration);
        }
    }
}
