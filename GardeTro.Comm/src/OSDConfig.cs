/*
 * Holds OSD settings and the on-screen element layout and turns them into CLI set text through
 * ToCliCommands. The same three AddSet overloads are used: ints and bools are always written,
 * strings only when non-empty. After the scalar settings, each element whose item id maps to a CLI
 * key gets an osd_<key>_pos line. That line's number comes from OsdElement.EncodePosition, using
 * the element's X, Y and profile flags and CanvasColumns. A comment line counting elements that
 * are not visible closes the block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GardeTro.Comm;

public class OSDConfig
{
    // 基础设置
    public bool OsdEnabled { get; set; }
    public string Units { get; set; }
    public int TimeFormat { get; set; }
    public int OsdVbatWarn { get; set; }              // 范围20-53（整数）
    public int OsdVbatCritical { get; set; }          // 范围20-53（整数）
    public int VbatPrecision { get; set; }
    public string AmperageUnit { get; set; }
    public int AmperageOffset { get; set; } = 0;            // 安培偏移量 (0-4095)
    public int AmperageScale { get; set; } = 0;            // 安培比例因子 (0-30000)
    public string WattageUnit { get; set; }
    public int MaxAltitude { get; set; }            // INAV: 1-3000米
    public int DistanceAlarm { get; set; }
    public int AltitudeAlarm { get; set; }
    public string TimerMode { get; set; }     // TimerMode: ON, TIME, COUNT
    public string Timer1Source { get; set; }
    public string Timer2Source { get; set; }
    public int Timer1Alarm { get; set; }
    public int Timer2Alarm { get; set; }
    public string Timer2Mode { get; set; }
    public int TotalFlightSeconds { get; set; }
    public int LastFlightSeconds { get; set; }
    public int FlightCounter { get; set; }
    public int BatteryCounter { get; set; }
    public string GpsFormat { get; set; }     // GPS格式: DMS, DD, UTM
    public int TimeZone { get; set; }
    public int WarnDisplayTime { get; set; }
    public int LogoOnTime { get; set; }
    public int ArmDisplayTime { get; set; }
    public int CameraFrameWidth { get; set; }
    public int CameraFrameHeight { get; set; }
    public string VideoFormat { get; set; }
    public int OsdProfileSelected { get; set; }            // osdProfileSelected (0-based CLI value, UI: +1)
    public string OverlayRadioMode { get; set; }
    public string FontName { get; set; }
    public bool ResetStatsEnabled { get; set; }

    // 报警
    public bool AltitudeAlarmEnabled { get; set; }    // 高度报警开关
    public bool GpsStatusAlarmEnabled { get; set; }   // GPS状态报警开关
    public bool GpsSatsAlarmEnabled { get; set; }     // GPS卫星数报警开关

    // 硬件参数
    public int RssiDbmAlarm { get; set; } = -100;             // dBm报警阈值（默认 -100，INAV 6.0：100%=-50dBm, 0%=-130dBm）
    public int RssiValueMode { get; set; }                    // RSSI显示模式 0=百分比 1=dBm

    // Profile数量
    public int OsdProfileCount { get; set; } = 1;             // Profile数量（默认 1）

    // 条目 10 组 7: 报警开关（INAV 6.x 扁平结构）
    public bool OsdLowAlarmEnabled { get; set; } = true;      // osd_low_alarm
    public bool OsdCriticalAlarmEnabled { get; set; } = true; // osd_critical_alarm
    public bool RssiAlarmEnabled { get; set; } = true;        // osd_rssi_alarm
    public bool TakeoffAlarmEnabled { get; set; } = true;     // osd_takeoff_alarm
    public bool LandingAlarmEnabled { get; set; } = true;     // osd_landing_alarm
    public bool EscErrorAlarmEnabled { get; set; } = true;    // osd_esc_error_alarm
    public bool EscTempAlarmEnabled { get; set; } = true;     // osd_esc_temp_alarm
    public bool FailsafeAlarmEnabled { get; set; } = true;    // osd_failsafe_alarm
    public bool BatteryCounterAlarmEnabled { get; set; } = true; // osd_battery_counter_alarm

    // 条目 10 Timer 精度（1=*10/s 2=*100/s）
    public int Timer1Precision { get; set; } = 10;            // osd_tim1_precision
    public int Timer2Precision { get; set; } = 10;            // osd_tim2_precision

    // 条目 10 报警阈值
    public int RssiAlarm { get; set; } = 20;                  // osd_rssi_alarm (0-100%, 20=0.20)
    public int CapacityAlert { get; set; } = 2500;            // osd_capacity_alert (mAh)
    public int LinkQualityAlert { get; set; } = 80;           // osd_link_quality_alert (0-100%)

    // 显示元素
    public int CanvasColumns { get; set; } = 30;              // PAL=30, NTSC=29
    public List<OsdElement> Elements { get; set; } = new();
    public bool ShowCraftNameInOsd { get; set; } = true;  // 条目 6: Show craft name in OSD INAV 6.1 new

    public string ToCliCommands()
    {
        // Settings lines come first and element lines last, all in one builder.
        var sb = new StringBuilder();

        // 基础设置
        AddSet(sb, "osd_enabled", OsdEnabled);
        AddSet(sb, "units", Units);
        AddSet(sb, "time_format", TimeFormat);
        AddSet(sb, "osd_vbat_warn", OsdVbatWarn);  // 整数直接发送，不转换
        AddSet(sb, "osd_vbat_critical", OsdVbatCritical);  // 整数直接发送，不转换
        AddSet(sb, "vbat_precision", VbatPrecision);
        AddSet(sb, "amperage_unit", AmperageUnit);
        AddSet(sb, "amperage_offset", AmperageOffset);
        AddSet(sb, "amperage_scale", AmperageScale);
        AddSet(sb, "wattage_unit", WattageUnit);
        AddSet(sb, "max_altitude", MaxAltitude);
        AddSet(sb, "distance_alarm", DistanceAlarm);
        AddSet(sb, "osd_alt_alarm", AltitudeAlarm);
        AddSet(sb, "osd_rssi_dbm_alarm", RssiDbmAlarm);  // dBm报警阈值
        AddSet(sb, "timer_1_mode", TimerMode);
        AddSet(sb, "osd_tim1_source", Timer1Source);
        AddSet(sb, "osd_tim1", Timer1Alarm);
        // A null Timer2Mode falls back to TOTAL, but an empty string is not caught by ??, and the
        // string overload then drops the timer_2_mode line.
        AddSet(sb, "timer_2_mode", Timer2Mode ?? "TOTAL");  // 未设置时 Timer2 使用 TOTAL 模式
        AddSet(sb, "osd_tim2_source", Timer2Source);
        AddSet(sb, "osd_tim2", Timer2Alarm);
        AddSet(sb, "total_flight_seconds", TotalFlightSeconds);
        AddSet(sb, "last_flight_seconds", LastFlightSeconds);
        AddSet(sb, "flight_counter", FlightCounter);
        AddSet(sb, "battery_counter", BatteryCounter);
        AddSet(sb, "timer_1_precision", Timer1Precision);
        AddSet(sb, "timer_2_precision", Timer2Precision);
        AddSet(sb, "gps_format", GpsFormat);
        AddSet(sb, "time_zone", TimeZone);
        AddSet(sb, "warn_display_time", WarnDisplayTime);
        AddSet(sb, "logo_on_time", LogoOnTime);
        AddSet(sb, "arm_display_time", ArmDisplayTime);
        AddSet(sb, "camera_frame_width", CameraFrameWidth);
        AddSet(sb, "camera_frame_height", CameraFrameHeight);
        AddSet(sb, "osd_video_format", VideoFormat);
        AddSet(sb, "osd_profile_count", OsdProfileCount);
        // osd_profile 1-based
        AddSet(sb, "osd_profile", OsdProfileSelected + 1);
        AddSet(sb, "overlay_radio_mode", OverlayRadioMode);
        AddSet(sb, "rssi_alarm", RssiAlarm);
        AddSet(sb, "capacity_alert", CapacityAlert);
        AddSet(sb, "link_quality_alert", LinkQualityAlert);

        // font_name：控制硬件 OSD 芯片渲染源
        if (!string.IsNullOrEmpty(FontName))
            sb.AppendLine($"set font_name = \"{FontName}\"");

        // 显示元素位置
        if (Elements.Count > 0)
        {
            // A blank line and a # header separate the element block from the settings above it.
            sb.AppendLine();
            sb.AppendLine("# ===== OSD Display Elements =====");

            foreach (var element in Elements)
            {
                // A null key means the item has no CLI setting, and such elements write nothing
                // here; if they are not visible they still add to hiddenCount below.
                var cliKey = OsdElement.GetCliKeySuffix(element.ItemId);
                if (cliKey != null)
                {
                    // Every element with a key is written here, whether or not it is visible.
                    int position = OsdElement.EncodePosition(element.X, element.Y, CanvasColumns, element.ProfileFlags);
                    sb.AppendLine($"set osd_{cliKey}_pos = {position}");
                }
            }

            // Counts every element that is not visible, including those skipped for lacking a key;
            // for example, 12 elements with 9 visible gives # ... + 3 hidden elements (pos=0).
            var hiddenCount = Elements.Count - VisibleElementsCount;
            if (hiddenCount > 0)
                sb.AppendLine($"# ... + {hiddenCount} hidden elements (pos=0)");
        }

        // Returns the text for the caller to send.
        return sb.ToString();
    }

    // 辅助方法：添加set命令
    private static void AddSet(StringBuilder sb, string key, int value)
    {
        // Always writes, so a 0 or a negative value such as the -100 default for
        // osd_rssi_dbm_alarm is sent as is.
        sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// Null or empty strings produce no line at all.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, string value)
    {
        if (!string.IsNullOrEmpty(value))
            sb.AppendLine($"set {key} = {value}");
    }

    /// <summary>
    /// Maps true to ON and false to OFF.
    /// </summary>
    private static void AddSet(StringBuilder sb, string key, bool value)
    {
        sb.AppendLine($"set {key} = {(value ? "ON" : "OFF")}");
    }

    /// <summary>
    /// Recounted with LINQ over Elements on each read, so it follows the current list; with an
    /// empty list it is 0.
    /// </summary>
    public int VisibleElementsCount => Elements.Count(e => e.IsVisible);
}
