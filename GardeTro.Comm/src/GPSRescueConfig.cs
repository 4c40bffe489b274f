namespace GardeTro.Comm;

/// <summary>
/// GPS 故障保护与救援配置 — 对应飞控 CLI 的 gpsrescue + failsafe 命令<br/>
/// 来源：Betaflight 文档 <c>HEAD/Rescue_GpsRescue_Failsafe.md</c>
/// </summary>
public class GPSRescueConfig
{
    // ================================================================
    // Stage 1 — 失联保护
    // ================================================================

    /// <summary>
    /// 失联确认时间（单位 0.1s，0 = 即时，50 = 5.0s）<br/>
    /// CLI: <c>failsafe_delay</c>, range [0..200]
    /// </summary>
    public int GuardTime { get; set; } = 4;

    /// <summary>Receiver Signal 通道（CLI: rxfail）</summary>
    public List<RxFailConfig> RxFailChannels { get; set; } = [];

    /// <summary>
    /// 遥控通道脉冲最小值（微秒）<br/>
    /// CLI: <c>rx_min_usec</c>, range [750..1250], default 885
    /// </summary>
    public int RxMinUsec { get; set; } = 885;

    /// <summary>
    /// 遥控通道脉冲最大值（微秒）<br/>
    /// CLI: <c>rx_max_usec</c>, range [1750..2250], default 2115
    /// </summary>
    public int RxMaxUsec { get; set; } = 2115;

    // ================================================================
    // Stage 2 — 受控救援或丢弃
    // ================================================================

    /// <summary>
    /// Stage 2 固定油门值（默认 100）
    /// </summary>
    public int FailsafeThrottle { get; set; } = 100;

    /// <summary>
    /// 断 fc 解锁延迟（单位 0.1s，0..200，默认 20 = 2s）
    /// 失控时油门拉低并持续指定时间后，飞控自动解锁
    /// </summary>
    public int FailsafeOffDelay { get; set; } = 20;

    /// <summary>
    /// 断控后最大保持时间（单位 0.1s，0..500，默认 100 = 10s）
    /// 飞行器在失控后最长保持飞行的时间
    /// </summary>
    public int FailsafeThrottleLowDelay { get; set; } = 100;

    /// <summary>
    /// Stage 2 延迟（单位 0.1s，0 = 即时，50 = 5.0s，默认 5 = 0.5s）<br/>
    /// 丢失连接后 Stage 2 触发前的缓冲时间
    /// </summary>
    public int FailsafeStage2Delay { get; set; } = 5;

    /// <summary>
    /// Stage 2 固定油门值
    /// MAX 模式下使用的油门值
    /// </summary>
    public int FailsafeStage2Throttle { get; set; }

    // ================================================================
    // 开关模式（failsafe_switch_mode）
    // ================================================================

    /// <summary>
    /// 开关模式：<br/>
    /// <c>STAGE2</c> — 先 Stage 1 再自动升级 Stage 2（双状态开关行为，像 "control switch"）<br/>
    /// <c>KILL</c> — 双击断电模式（需要来回切换两次，兼容旧固件行为）
    /// </summary>
    public string FailsafeSwitchMode { get; set; } = "STAGE2";

    /// <summary>
    /// Stage 2 触发后的处理方式：<br/>
    /// <c>DROP</c>（默认）— Stage 2 失速后飞控直接解锁断电<br/>
    /// <c>GPS-RESCUE</c> — Stage 2 失控后启动 GPS 故障保护流程<br/>
    /// <c>AUTO-LAND</c> — 无 GPS 时降低油门缓慢下落
    /// </summary>
    public string FailsafeProcedure { get; set; } = "DROP";

    // ================================================================
    // GPS Rescue — 飞行参数（控制 GPS Rescue 模式下飞控的飞行行为）
    // ================================================================

    /// <summary>
    /// GPS 救援模式下的最大姿态角度（度，默认 45°）
    /// </summary>
    public int GpsRescueAngle { get; set; } = 45;

    /// <summary>
    /// GPS 救援初始爬升高度（米，默认 30m）
    /// 在开始返航前飞机上升到的高度
    /// </summary>
    public int GpsRescueInitialClimbM { get; set; } = 30;

    /// <summary>
    /// GPS 救援最低返航高度（米，默认 30m）
    /// 飞到家后距离地面下降到此高度后悬停
    /// </summary>
    public int GpsRescueReturnAltitudeM { get; set; } = 30;

    /// <summary>
    /// GPS 救援下降起始距离（米，默认 50m）
    /// 距家小于此值后飞机开始下降高度，降落到地面
    /// </summary>
    public int GpsRescueDescentDistanceM { get; set; } = 50;

    /// <summary>
    /// GPS 救援地面速度（cm/s，默认 1500 = 15 m/s ≈ 54 km/h）
    /// 单位 cm/s（除以 100 = 米/秒）
    /// </summary>
    public int GpsRescueGroundSpeed { get; set; } = 1500;

    /// <summary>
    /// GPS 救援最小 PID 输出（默认 5）
    /// </summary>
    public int GpsRescueThrottleMin { get; set; } = 5;

    /// <summary>
    /// GPS 救援最大 PID 输出（默认 50）
    /// </summary>
    public int GpsRescueThrottleMax { get; set; } = 50;

    /// <summary>
    /// GPS 救援油门悬停保持基准（默认 25）
    /// </summary>
    public int GpsRescueThrottleHover { get; set; } = 25;

    // ================================================================
    // 安全相关 — 防止早下降/错误触发
    // ================================================================

    /// <summary>
    /// 激活并允许救援所需的最小卫星数（默认 8）
    /// 卫星数低于此值多轴将以 angle 模式保持水平并小幅降落
    /// </summary>
    public int GpsRescueMinSats { get; set; } = 8;

    /// <summary>
    /// 来源过滤 — 在触发救援前进行安全检查（默认 ON）<br/>
    /// 检查包括：GPS 有效（卫星数、HDOP、精确性）、IMU 有效（俯仰方向正确、无异常倾斜）<br/>
    /// 检测到异常时尝试继续平稳飞行而非尝试救援
    /// </summary>
    public string GpsRescueSanityChecks { get; set; } = "RESCUE_SANITY_ON";

    /// <summary>
    /// 优先使用的对地高度来源（<c>FIXED_ALT</c> / <c>BATT_ESTIMATE</c> / <c>GPS_COMBINED</c>）
    /// </summary>
    public string GpsRescueAltitudeMode { get; set; } = "FIXED_ALT";

    /// <summary>
    /// GPS 救援允许的最大爬升速度（cm/s，默认 500）
    /// 以每秒米数表示为 <c>500/100 = 5.00 m/s</c>
    /// </summary>
    public int GpsRescueAscendRate { get; set; } = 500;

    /// <summary>
    /// GPS 救援允许的最大下降速度（cm/s，默认 200）
    /// 以每秒米数表示为 <c>200/100 = 2.00 m/s</c>
    /// </summary>
    public int GpsRescueDescendRate { get; set; } = 200;

    /// <summary>
    /// 无 GPS 定位情况下是否允许解锁（默认 OFF）<br/>
    /// ON：无 GPS 定位时也可解锁
    /// </summary>
    public bool GpsRescueAllowArmingWithoutFix { get; set; } = false;

    /// <summary>
    /// 触发 GPS 救援前的最小安全距离（米，默认 10）
    /// 飞机距家在此值以内时保持水平不执行救援序列
    /// </summary>
    public int GpsRescueMinStartDistM { get; set; } = 10;

    /// <summary>
    /// GPS 救援期间是否使用俯仰（默认 OFF）<br/>
    /// ON：允许飞行员通过遥控器微调俯仰<br/>
    /// OFF：完全由自动驾驶控制飞行方向
    /// </summary>
    public bool GpsRescueUsePitch { get; set; } = false;

    // ================================================================
    // 显示用属性
    // ================================================================

    /// <summary>Stage 1 保护时间（秒）— 便于 UI 直接展示</summary>
    public double GuardTimeSeconds => GuardTime / 10.0;
    /// <summary>
    /// These delays are stored in tenths of a second. Dividing by 10.0 keeps the fraction: 20 gives
    /// 2.0 s and 5 gives 0.5 s, where integer division would give 0.
    /// </summary>
    public double FailsafeOffDelaySeconds => FailsafeOffDelay / 10.0;
    public double FailsafeThrottleLowDelaySeconds => FailsafeThrottleLowDelay / 10.0;
    public double FailsafeStage2DelaySeconds => FailsafeStage2Delay / 10.0;
    /// <summary>
    /// Speeds and rates are stored in cm/s. For example, 1500 gives 15.0 m/s, 500 gives 5.0 m/s and
    /// 200 gives 2.0 m/s.
    /// </summary>
    public double GpsRescueGroundSpeedMs => GpsRescueGroundSpeed / 100.0;
    public double GpsRescueAscendRateMs => GpsRescueAscendRate / 100.0;
    public double GpsRescueDescendRateMs => GpsRescueDescendRate / 100.0;

    /// <summary>Stage 2 处理方式的中文描述</summary>
    public string FailsafeProcedureName => FailsafeProcedure switch
    {
        "AUTO-LAND" => "降落（AUTO-LAND）",
        "DROP" => "坠落（DROP）",
        "GPS-RESCUE" => "GPS 救机（GPS-RESCUE）",
        _ => FailsafeProcedure
    };

    // ================================================================
    // CLI 命令生成
    // ================================================================

    /// <summary>
    /// 生成所有 GPS Rescue 和 Failsafe 的 CLI 命令文本。<br/>
    /// 包括：rxfail、failsafe_*、gps_rescue_* 全部 set 命令。
    /// </summary>
    public string ToCliCommands()
    {
        // The output is grouped in a fixed order: rxfail lines, then Stage 1, Stage 2, switch
        // mode, rescue flight, throttle and checks. A blank line separates each group.
        var sb = new System.Text.StringBuilder();

        // RX fail 设置
        foreach (var rf in RxFailChannels)
        {
            sb.AppendLine(rf.CliLine);
        }
        sb.AppendLine();

        // Stage 1
        sb.AppendLine("# ===== Stage 1 — 保护时间 =====");
        // Keys are the command-line names, not the property names, e.g. GuardTime is written as
        // failsafe_delay. Values are written in stored units, never the Seconds or Ms display
        // values.
        AddSet(sb, "failsafe_delay", GuardTime);
        sb.AppendLine("# ===== Stage 1 — 脉冲范围 =====");
        AddSet(sb, "rx_min_usec", RxMinUsec);
        AddSet(sb, "rx_max_usec", RxMaxUsec);
        sb.AppendLine();

        // Stage 2
        sb.AppendLine("# ===== Stage 2 — 失控处理 =====");
        AddSet(sb, "failsafe_throttle", FailsafeThrottle);
        AddSet(sb, "failsafe_off_delay", FailsafeOffDelay);
        AddSet(sb, "failsafe_throttle_low_delay", FailsafeThrottleLowDelay);
        AddSet(sb, "failsafe_stage_2_delay", FailsafeStage2Delay);
        // FailsafeStage2Throttle has no initializer, so this line writes 0 unless a value was
        // assigned.
        AddSet(sb, "failsafe_stage_2_throttle", FailsafeStage2Throttle);
        sb.AppendLine();

        // 开关模式 & 处理方式
        sb.AppendLine("# ===== 开关模式 =====");
        // String settings go through the overload that skips null or empty values. Clearing one
        // drops its line instead of writing an empty assignment.
        AddSet(sb, "failsafe_switch_mode", FailsafeSwitchMode);
        AddSet(sb, "failsafe_procedure", FailsafeProcedure);
        sb.AppendLine();

        // GPS Rescue — 飞行参数
        sb.AppendLine("# ===== GPS Rescue — 飞行参数 =====");
        AddSet(sb, "gps_rescue_angle", GpsRescueAngle);
        AddSet(sb, "gps_rescue_initial_climb", GpsRescueInitialClimbM);
        AddSet(sb, "gps_rescue_return_altitude", GpsRescueReturnAltitudeM);
        AddSet(sb, "gps_rescue_descent_distance", GpsRescueDescentDistanceM);
        // Written in cm/s, e.g. 1500, matching the stored unit rather than GpsRescueGroundSpeedMs.
        AddSet(sb, "gps_rescue_ground_speed", GpsRescueGroundSpeed);
        sb.AppendLine();

        // GPS Rescue — 油门
        sb.AppendLine("# ===== GPS Rescue — 油门 =====");
        AddSet(sb, "gps_rescue_throttle_min", GpsRescueThrottleMin);
        AddSet(sb, "gps_rescue_throttle_max", GpsRescueThrottleMax);
        AddSet(sb, "gps_rescue_throttle_hover", GpsRescueThrottleHover);
        sb.AppendLine();

        // GPS Rescue — 安全检查
        sb.AppendLine("# ===== GPS Rescue — 安全检查 =====");
        AddSet(sb, "gps_rescue_min_sats", GpsRescueMinSats);
        AddSet(sb, "gps_rescue_sanity_checks", GpsRescueSanityChecks);
        AddSet(sb, "gps_rescue_altitude_mode", GpsRescueAltitudeMode);
        AddSet(sb, "gps_rescue_ascend_rate", GpsRescueAscendRate);
        AddSet(sb, "gps_rescue_descend_rate", GpsRescueDescendRate);
        // Bools are written as ON or OFF, so the default false yields "set
        // gps_rescue_allow_arming_without_fix = OFF".
        AddSet(sb, "gps_rescue_allow_arming_without_fix", GpsRescueAllowArmingWithoutFix);
        AddSet(sb, "gps_rescue_min_start_dist", GpsRescueMinStartDistM);
        AddSet(sb, "gps_rescue_use_pitch", GpsRescueUsePitch);

        // No blank line follows the final group, so the text ends right after the last set line.
        return sb.ToString();
    }

    /// <summary>
    /// The int overload always writes a line, 0 and negative values included.
    /// </summary>
    private static void AddSet(System.Text.StringBuilder sb, string key, int value)
    {
        sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// Null or empty strings produce no line at all, so the output can hold fewer set commands than
    /// there are properties.
    /// </summary>
    private static void AddSet(System.Text.StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value))
            sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// This maps true to "ON" and false to "OFF". It always writes a line, so an off setting is
    /// stated explicitly.
    /// </summary>
    private static void AddSet(System.Text.StringBuilder sb, string key, bool value)
    {
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
    }
}
