/*
 * Holds flight controller settings as plain settable properties, plus dictionaries of raw
 * key/value text, and maps aux mode entries to display names. FlightCliConfig has no parsing logic
 * of its own. Its only computed member, PilotName, looks up "pilot_name" in RawSettings on every
 * read, so it returns null until that dictionary has been filled. ProfiledSettings and
 * RatedSettings are four-slot arrays whose elements start as null, so a slot must be given a
 * dictionary before anything is added to it. AuxChannelConfig looks ModeName up in a static id
 * table and falls back to "MODE_n" for unknown ids, so id 99 gives "MODE_99"; the table lists
 * "BEEPER" and "BLACKBOX" under two ids each, so a name does not lead back to one id. ChannelName
 * returns "AUX" plus Channel+1 for channels 0 to 15 (1 gives "AUX2") and "CH" plus the raw number
 * otherwise (16 gives "CH16").
 */
namespace GardeTro.Comm;

/// <summary>
/// 飞控配置数据模型 — 解析 Betaflight diff all 输出后的结构化数据
/// </summary>
public class FlightCliConfig
{
    /// <summary>原始配置文件路径</summary>
    public string? SourceFile { get; set; }

    /// <summary>固件版本号</summary>
    public string FirmwareVersion { get; set; }

    /// <summary>固件类型（BTFL / INAV / EMUF）</summary>
    public string FirmwareType { get; set; }

    /// <summary>飞控板型号</summary>
    public string BoardName { get; set; }

    /// <summary>飞控厂商标识</summary>
    public string ManufacturerId { get; set; }

    /// <summary>机架名称（craft_name）</summary>
    public string CraftName { get; set; }

    /// <summary>Pilot 名称（pilot_name）</summary>
    public string? PilotName => RawSettings.TryGetValue("pilot_name", out var v) ? v : null;

    /// <summary>当前激活的 PID profile 名称</summary>
    public string ProfileName { get; set; }

    /// <summary>dump 末尾恢复的 PID profile 选择（profile N）</summary>
    public int ActiveProfileIndex { get; set; }

    /// <summary>dump 末尾恢复的 Rate profile 选择（rateprofile N）</summary>
    public int ActiveRateProfileIndex { get; set; }

    // ---- PID ----
    public int P_Roll { get; set; }
    /// <summary>
    /// None of the per-axis gains has an initializer, so each reads 0 until assigned, and a 0
    /// cannot by itself tell a configured zero from a value that was never set.
    /// </summary>
    public int I_Roll { get; set; }
    public int D_Roll { get; set; }
    public int F_Roll { get; set; }

    /// <summary>
    /// Pitch repeats the roll shape of four terms: P, I, D and F.
    /// </summary>
    public int P_Pitch { get; set; }
    public int I_Pitch { get; set; }
    public int D_Pitch { get; set; }
    public int F_Pitch { get; set; }

    /// <summary>
    /// Yaw completes the same four-term pattern; roll, pitch and yaw are separate properties rather
    /// than an indexed collection.
    /// </summary>
    public int P_Yaw { get; set; }
    public int I_Yaw { get; set; }
    public int D_Yaw { get; set; }
    public int F_Yaw { get; set; }

    // ---- 高级 PID ----
    public int DMin_Roll { get; set; }
    /// <summary>
    /// Only roll and pitch DMin sit here; DMin_Yaw is declared a few lines below, so the three
    /// per-axis DMin values are not adjacent.
    /// </summary>
    public int DMin_Pitch { get; set; }
    public int DMaxGain { get; set; }
    public int ThrottleBoost { get; set; }
    public int TpaRate { get; set; }
    public int TpaBreakpoint { get; set; }
    public int AutoProfileCellCount { get; set; }

    /// <summary>
    /// Completes the per-axis DMin set begun with DMin_Roll and DMin_Pitch.
    /// </summary>
    public int DMin_Yaw { get; set; }
    public int DMaxAdvance { get; set; }
    public int FeedforwardMaxRateLimit { get; set; }
    public int FeedforwardTransition { get; set; }
    public int FeedforwardBoost { get; set; }
    /// <summary>
    /// Bool properties without an initializer start as false.
    /// </summary>
    public bool SmartFeedforward { get; set; }

    // ---- 滤波器 ----
    public GardeTro.Comm.bfconfig.FilterType DtermLpf1Type { get; set; }
    public int DtermLpf1DynExpo { get; set; }
    /// <summary>
    /// Enum-typed properties here have no initializer, so they start at the underlying value 0 of
    /// their enum.
    /// </summary>
    public GardeTro.Comm.bfconfig.FilterType DtermLpf2Type { get; set; }
    public int DtermNotchHz { get; set; }
    public int DtermNotchCutoff { get; set; }
    /// <summary>
    /// The full namespace path on these enum types keeps them unambiguous where a property and its
    /// type share a name.
    /// </summary>
    public GardeTro.Comm.bfconfig.ITermRelaxMode ITermRelax { get; set; }
    public GardeTro.Comm.bfconfig.ITermRelaxCutoffType ITermRelaxType { get; set; }
    public int ITermRelaxCutoff { get; set; }

    // ---- 中级 PID ----
    public int ITermWindup { get; set; }
    public int ITermLimit { get; set; }
    public int PidsumLimit { get; set; }
    /// <summary>
    /// The yaw sum limit is held apart from PidsumLimit, so the two can differ.
    /// </summary>
    public int PidsumLimitYaw { get; set; }
    public int YawLowpassHz { get; set; }
    public int AntiGravityGain { get; set; }
    public int AntiGravityCutoffHz { get; set; }
    public int AntiGravityPGain { get; set; }
    /// <summary>
    /// The yaw acceleration limit is declared before the general AccLimit; both start at 0.
    /// </summary>
    public int AccLimitYaw { get; set; }
    public int AccLimit { get; set; }
    public bool PidAtMinThrottle { get; set; }
    /// <summary>
    /// Belongs with ThrottleBoost, which is declared in the earlier advanced section.
    /// </summary>
    public int ThrottleBoostCutoff { get; set; }

    // ---- Crash Recovery ----
    public int CrashDthreshold { get; set; }
    public int CrashGthreshold { get; set; }
    /// <summary>
    /// The crash thresholds are independent ints; nothing here checks how they relate to one
    /// another.
    /// </summary>
    public int CrashSetpointThreshold { get; set; }
    public int CrashTime { get; set; }
    public int CrashDelay { get; set; }
    public int CrashRecoveryAngle { get; set; }
    public int CrashRecoveryRate { get; set; }
    public int CrashLimitYaw { get; set; }
    /// <summary>
    /// The on/off CrashRecovery flag is stored separately from the numeric crash values above it.
    /// </summary>
    public bool CrashRecovery { get; set; }
    /// <summary>
    /// ITermRotation is a bool kept under the crash heading, although its name does not refer to
    /// crashes.
    /// </summary>
    public bool ITermRotation { get; set; }

    // ---- ACRO Trainer ----
    public int AcroTrainerAngleLimit { get; set; }
    public int AcroTrainerLookaheadMs { get; set; }
    /// <summary>
    /// This property has the same name as its enum type, which is why the type is written with its
    /// full namespace.
    /// </summary>
    public GardeTro.Comm.bfconfig.AcroTrainerDebugAxis AcroTrainerDebugAxis { get; set; }
    public int AcroTrainerGain { get; set; }

    // ---- BF4.4 Angle/Horizon ----
    public int AnglePGain { get; set; }
    /// <summary>
    /// The angle and horizon values are plain ints with no range enforcement in this class.
    /// </summary>
    public int AngleFeedforward { get; set; }
    public int AngleFeedforwardSmoothingMs { get; set; }
    public int AngleLimit { get; set; }
    public int AngleEarthRef { get; set; }
    public int HorizonLevelStrength { get; set; }
    public int HorizonLimitSticks { get; set; }
    public int HorizonLimitDegrees { get; set; }
    /// <summary>
    /// HorizonIgnoreSticks is the only bool in the angle and horizon group.
    /// </summary>
    public bool HorizonIgnoreSticks { get; set; }
    public int HorizonDelayMs { get; set; }

    // ---- BF4.4 Absolute Control ----
    public int AbsControlGain { get; set; }
    public int AbsControlLimit { get; set; }
    public int AbsControlErrorLimit { get; set; }
    public int AbsControlCutoff { get; set; }

    // ---- BF4.4 Yaw ----
    public bool UseIntegratedYaw { get; set; }
    /// <summary>
    /// Pairs with the UseIntegratedYaw flag declared just above it.
    /// </summary>
    public int IntegratedYawRelax { get; set; }

    // ---- BF4.4 Motor ----
    public int MotorOutputLimit { get; set; }
    public int VbatSagCompensation { get; set; }

    // ---- BF4.4 Launch Control ----
    public GardeTro.Comm.bfconfig.LaunchControlMode LaunchControlMode { get; set; }
    /// <summary>
    /// The launch group mixes an enum mode, a bool and three ints, all at their zero defaults.
    /// </summary>
    public bool LaunchTriggerAllowReset { get; set; }
    public int LaunchTriggerThrottlePercent { get; set; }
    public int LaunchAngleLimit { get; set; }
    public int LaunchControlGain { get; set; }

    // ---- BF4.4 Max Throttle ----
    public int ThrustLinear { get; set; }
    /// <summary>
    /// Goes with ThrustLinear under the max throttle heading.
    /// </summary>
    public int TransientThrottleLimit { get; set; }

    // ---- BF4.4 Dynamic Idle ----
    public int DynIdlePGain { get; set; }
    /// <summary>
    /// The dynamic idle gains are kept apart from DynIdleMinRpm, which is declared in the system
    /// block further down.
    /// </summary>
    public int DynIdleIGain { get; set; }
    public int DynIdleDGain { get; set; }
    public int DynIdleMaxIncrease { get; set; }
    public int DynIdleStartIncrease { get; set; }

    // ---- BF4.4 Race Mode ----
    public bool LevelRaceMode { get; set; }

    // ---- BF4.4 Simplified Tuning ----
    public int SimplifiedIGain { get; set; }
    /// <summary>
    /// The simplified gains start at 0 like the other ints; no multiplier defaults are supplied.
    /// </summary>
    public int SimplifiedDGain { get; set; }
    public int SimplifiedPiGain { get; set; }
    public int SimplifiedDmaxGain { get; set; }
    public int SimplifiedFeedforwardGain { get; set; }
    public int SimplifiedPitchDGain { get; set; }
    public int SimplifiedPitchPiGain { get; set; }
    /// <summary>
    /// Same name-and-type overlap as AcroTrainerDebugAxis, resolved by the full type path.
    /// </summary>
    public GardeTro.Comm.bfconfig.SimplifiedPidsMode SimplifiedPidsMode { get; set; }
    public int SimplifiedMasterMultiplier { get; set; }

    // ---- BF4.4 Filter ----
    public bool SimplifiedDtermFilter { get; set; }
    /// <summary>
    /// Goes with the SimplifiedDtermFilter flag on the line above.
    /// </summary>
    public int SimplifiedDtermFilterMultiplier { get; set; }

    // ---- BF4.4 Feedforward ----
    public int FeedforwardSmoothFactor { get; set; }
    public int FeedforwardJitterFactor { get; set; }
    /// <summary>
    /// An enum value that starts at 0 until assigned.
    /// </summary>
    public GardeTro.Comm.bfconfig.FeedforwardAveragingType FeedforwardAveraging { get; set; }

    // ---- BF4.4 TPA ----
    public GardeTro.Comm.bfconfig.TpaMode TpaMode { get; set; }
    public int TpaLowRate { get; set; }
    public int TpaLowBreakpoint { get; set; }
    /// <summary>
    /// TpaLowAlways is a bool next to the low TPA ints; the main TpaRate and TpaBreakpoint are in
    /// the advanced PID section.
    /// </summary>
    public bool TpaLowAlways { get; set; }

    // ---- BF4.4 EZ Landing ----
    public int EzLandingThreshold { get; set; }
    public int EzLandingLimit { get; set; }
    public int EzLandingSpeed { get; set; }

    // ---- BF4.4 Throttle Limit ----
    public int ThrottleLimitType { get; set; } = 0;
    /// <summary>
    /// Starts at 100 rather than 0, so an instance that never gets this value reports 100, while
    /// ThrottleLimitType stays 0.
    /// </summary>
    public int ThrottleLimitPercent { get; set; } = 100;

    // ---- RC Rates ----
    public int RollRateLimit { get; set; } = 1998;
    /// <summary>
    /// Pitch and yaw take the same 1998 start as RollRateLimit; these three limits are the only
    /// rate values here with a non-zero start.
    /// </summary>
    public int PitchRateLimit { get; set; } = 1998;
    public int YawRateLimit { get; set; } = 1998;
    /// <summary>
    /// Bool flag defaulting to false, unlike the 1998 limits just above.
    /// </summary>
    public bool QuickratesRcExpo { get; set; }

    /// <summary>
    /// 线性控制曲线类型（BF4.5+）
    /// </summary>
    public GardeTro.Comm.bfconfig.RatesTypeEnum RatesType { get; set; }
    /// <summary>
    /// The RcRate, Expo and SRate values follow in roll, pitch, yaw order; all nine read 0 until
    /// assigned, independent of the rate limits.
    /// </summary>
    public int RollRcRate { get; set; }
    public int PitchRcRate { get; set; }
    public int YawRcRate { get; set; }
    public int RollExpo { get; set; }
    public int PitchExpo { get; set; }
    public int YawExpo { get; set; }
    public int RollSRate { get; set; }
    public int PitchSRate { get; set; }
    public int YawSRate { get; set; }

    // ---- 滤波器 ----
    public int GyroLpf1StaticHz { get; set; }
    /// <summary>
    /// The gyro static and dynamic cutoffs are separate ints, so nothing here keeps the dynamic
    /// minimum below the maximum.
    /// </summary>
    public int GyroLpf2StaticHz { get; set; }
    public int GyroLpf1DynMinHz { get; set; }
    public int GyroLpf1DynMaxHz { get; set; }
    /// <summary>
    /// The dynamic notch count and Q have no initializers either, so they start at 0.
    /// </summary>
    public int DynNotchCount { get; set; }
    public int DynNotchQ { get; set; }
    public int DynNotchMinHz { get; set; }
    public int DynNotchMaxHz { get; set; }
    /// <summary>
    /// The dterm cutoffs sit here, but the dterm filter types and DtermLpf1DynExpo are in the
    /// earlier filter block, so the full dterm filter state spans both blocks.
    /// </summary>
    public int DtermLpf1StaticHz { get; set; }
    public int DtermLpf2StaticHz { get; set; }
    public int DtermLpf1DynMinHz { get; set; }
    public int DtermLpf1DynMaxHz { get; set; }
    /// <summary>
    /// The gyro simplified multiplier lives here, while the dterm one is in the simplified filter
    /// section.
    /// </summary>
    public int SimplifiedGyroFilterMultiplier { get; set; }

    // ---- 电机 ----
    public string MotorPwmProtocol { get; set; }
    public int MotorPoles { get; set; }
    /// <summary>
    /// The DShot idle value is a plain int; its units are not defined here.
    /// </summary>
    public int DshotIdleValue { get; set; }
    /// <summary>
    /// Bool flag starting as false.
    /// </summary>
    public bool DshotBidir { get; set; }
    public bool YawMotorsReversed { get; set; }

    // ---- 系统 ----
    public int VbatMaxCellVoltage { get; set; }
    /// <summary>
    /// The warning and max cell voltages are independent ints, so their order is not checked in
    /// this class.
    /// </summary>
    public int VbatWarningCellVoltage { get; set; }
    public int VbatScale { get; set; }
    public int PidProcessDenom { get; set; }
    public int AlignBoardYaw { get; set; }
    public int SmallAngle { get; set; }
    /// <summary>
    /// Stored in the system block, apart from the DynIdle gains declared earlier.
    /// </summary>
    public int DynIdleMinRpm { get; set; }
    /// <summary>
    /// Declared as a non-nullable string without an initializer, so it is null on a new instance
    /// and must be checked before use.
    /// </summary>
    public string DebugMode { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance can be enumerated or appended to without a null
    /// check; the public setter can still replace it.
    /// </summary>
    public List<string> Features { get; set; } = [];

    // ---- AUX 模式 ----
    public List<AuxChannelConfig> AuxChannels { get; set; } = [];

    // ---- RX Fail ----
    /// <summary>通道保底配置列表</summary>
    public List<RxFailConfig> RxFailChannels { get; set; } = [];

    // ---- 未覆盖的原始键值对 ----
    /// <summary>
    /// set 命令（当前 profile 的值）<br/>
    /// Key: 变量名（如 "p_roll"）<br/>
    /// Value: CLI 中 "= " 后面的值（如 "42"）<br/>
    /// CLI 的 dump 输出分为两部分：profile 级和 rate 级。
    /// BF 有 4 个 profile（索引 0-3）和 3 个 rate profile（索引 0-2）。
    /// </summary>
    public Dictionary<string, string> RawSettings { get; set; } = [];

    /// <summary>
    /// profile set 命令（BF 有 4 个 PID profile 槽位）<br/>
    /// 索引 0-3 对应 profile 0-3，每个为一组 key=value<br/>
    /// 用于多 profile 设置切换时的对比展示
    /// </summary>
    public Dictionary<string, string>[] ProfiledSettings { get; set; } = new Dictionary<string, string>[4];

    /// <summary>
    /// rateprofile set 命令（BF 有 3 个速率 profile 槽位）<br/>
    /// 索引 0-2 对应 rateprofile 0-2，每个为一组 key=value
    /// </summary>
    public Dictionary<string, string>[] RatedSettings { get; set; } = new Dictionary<string, string>[4];

    /// <summary>OSD 元素列表</summary>
    public List<OsdElement> OsdElements { get; set; } = [];
}

/// <summary>
/// AUX 通道 / 模式映射配置
/// </summary>
public class AuxChannelConfig
{
    /// <summary>aux 条目索引（飞控固件内部顺序）</summary>
    public int Index { get; set; }

    /// <summary>模式 ID（如 HORIZON=2, ANGLE=1, ARM=0）</summary>
    public int ModeId { get; set; }

    /// <summary>AUX 通道号（0-15）</summary>
    public int Channel { get; set; }

    /// <summary>范围低限（900-2100）</summary>
    public int RangeLow { get; set; }

    /// <summary>范围高限（900-2100）</summary>
    public int RangeHigh { get; set; }

    /// <summary>
    /// 模式逻辑（BF 特有）<br/>
    /// AND = 0 → 所有条件满足才触发<br/>
    /// OR = 10 → 任一条件满足即触发
    /// </summary>
    public int ModeLogic { get; set; }

    /// <summary>
    /// 链接到的条目索引（来自 aux 行的第 7 字段）<br/>
    /// BF 中，当模式为 AND 逻辑时，前一个条目的链接值指向下一条目索引<br/>
    /// -1 或 0 表示未链接<br/>
    /// 例如：[0: GPS HOME ~ RIGHT→888~1850 ~ AND→1] 和 [1: GPS HOLD ~ LEFT~LOW→900~1360 ~ AND→-1]
    /// 第一条的 LinkedTo=1，指向第二条，两者构成 GPS HOME(右) + GPS HOLD(左) 的复合模式
    /// </summary>
    public int LinkedTo { get; set; }

    /// <summary>模式显示名称（如 "ARM", "ANGLE", "HORIZON"）</summary>
    public string ModeName => GetModeName(ModeId);

    /// <summary>
    /// 通道显示名称（如 "CH5", "AUX2"）
    /// </summary>
    public string ChannelName => Channel >= 0 && Channel < 16
        ? $"AUX{Channel + 1}"
        : $"CH{Channel}";

    // ---- 模式 ID → 名称静态映射 ----
    // 依据 https://betaflight.com/docs/development/API/AuxiliaryChannels

    private static readonly Dictionary<int, string> ModeIdNames = new()
    {
        { 0, "ARM" },
        { 1, "ANGLE" },
        { 2, "HORIZON" },
        { 3, "MAG" },
        { 4, "HEADFREE" },
        { 5, "HEADADJ" },
        { 6, "CAMSTAB" },
        { 7, "CAMTRIG" },
        { 8, "GPS HOME" },
        { 9, "GPS HOLD" },
        { 10, "PASSTHRU" },
        { 11, "BEEPER" },
        { 12, "LEDMAX" },
        { 13, "BEEPER" },
        { 14, "LEDMODE" },
        { 15, "LEDLOW" },
        { 16, "CALIB" },
        { 17, "GOV" },
        { 18, "OSD DISABLE SW" },
        { 19, "FPV ANGLE MIX" },
        { 20, "BLACKBOX" },
        { 21, "LAUNCH CONTROL" },
        { 22, "FLIP OVER AFTER CRASH" },
        { 23, "PREARM" },
        { 24, "BEEPER MUTE" },
        { 25, "RANGEFINDER" },
        { 26, "PARALYZE" },
        { 27, "GPS RESCUE" },
        { 28, "MSP OVERRIDE" },
        { 29, "STICK COMMANDS DISABLE" },
        { 30, "BEEPER MUTE" },
        { 31, "VTX PIT MODE" },
        { 32, "USER1" },
        { 33, "USER2" },
        { 34, "USER3" },
        { 35, "USER4" },
        { 36, "PID AUDIO" },
        { 37, "ACRO TRAINER" },
        { 38, "6DOF" },
        { 39, "FW LEVEL" },
        { 40, "FW ALTITUDE" },
        { 41, "TURTLE" },
        { 42, "DISPLAYPORT" },
        { 43, "ANTI GRAVITY" },
        { 44, "DYN FILTERS" },
        { 45, "RSSI" },
        { 46, "BLACKBOX" },
    };

    /// <summary>根据模式 ID 获取模式名称</summary>
    private static string GetModeName(int modeId) =>
        ModeIdNames.TryGetValue(modeId, out var n) ? n : $"MODE_{modeId}";
}
