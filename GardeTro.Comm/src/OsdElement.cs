/*
 * Models one on-screen display item and converts between its screen cell and two wire forms:
 * packed integers from CLI settings named osd_<suffix>_pos, and 4-byte records from an MSP
 * payload. Static tables tie each numeric item id to display names and a UI group. Other tables
 * tie CLI suffixes to ids, case-insensitively and with some aliases, and map each id back to one
 * suffix. Both parsers build elements through Create, which fills names and group from the id
 * table and starts with all three profile flags set. The CLI parser then replaces the flags; the
 * MSP parser keeps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeTro.Comm
{
    /// <summary>
    /// A plain new OsdElement has X and Y at -1, so it starts hidden, with empty names and Group
    /// FlightCore, the enum's zero value; Create and the parsers fill these in.
    /// </summary>
    public class OsdElement
    {
        /// <summary>
        /// Key into ElementMap and IdToCliKeySuffix. Ids missing from ElementMap are kept, and
        /// Create names them UNKNOWN_&lt;id&gt;.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Hidden is encoded as a negative coordinate. ParseFromCliSetting sets both to -1 when the
        /// packed cell bits are zero. Elements from ParseFromMspPayload take byte values 0 to 255,
        /// so they always report visible.
        /// </summary>
        public bool IsVisible => X >= 0 && Y >= 0;

        public int X { get; set; } = -1;

        public int Y { get; set; } = -1;

        /// <summary>
        /// Three-bit mask carried in bits 11–13 of the packed CLI value. Create starts it at 7,
        /// ParseFromCliSetting replaces it with the decoded bits, and EncodePosition drops anything
        /// above bit 2.
        /// </summary>
        public int ProfileFlags { get; set; }

        public OsdElementGroup Group { get; set; }

        /// <summary>
        /// Set by Create from ElementMap, or to UNKNOWN_&lt;id&gt; when the id is not mapped.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        public string ChineseName { get; set; } = string.Empty;

        /// <summary>
        /// Source for ElementMap, ordered by group rather than by id. Each Id must appear only
        /// once: ToDictionary throws on a duplicate key, and that failure surfaces when the type is
        /// first initialised.
        /// </summary>
        static readonly (int Id, string DisplayName, string ChineseName, OsdElementGroup Group)[] KnownElements =
        {
            (0, "RSSI_VALUE", "信号强度", OsdElementGroup.FlightCore),
            (1, "MAIN_BATT_VOLTAGE", "主电池电压", OsdElementGroup.FlightCore),
            (2, "CROSSHAIRS", "准星", OsdElementGroup.FlightCore),
            (9, "THROTTLE_POS", "油门位置", OsdElementGroup.FlightCore),
            (3, "ARTIFICIAL_HORIZON", "人工地平仪", OsdElementGroup.AltitudeAttitude),
            (4, "HORIZON_SIDEBARS", "地平仪侧边栏", OsdElementGroup.AltitudeAttitude),
            (15, "ALTITUDE", "高度", OsdElementGroup.AltitudeAttitude),
            (26, "PITCH_ANGLE", "俯仰角", OsdElementGroup.AltitudeAttitude),
            (27, "ROLL_ANGLE", "横滚角", OsdElementGroup.AltitudeAttitude),
            (32, "NUMERICAL_HEADING", "数字航向", OsdElementGroup.AltitudeAttitude),
            (33, "NUMERICAL_VARIO", "数字变高率", OsdElementGroup.AltitudeAttitude),
            (34, "COMPASS_BAR", "指南针条", OsdElementGroup.AltitudeAttitude),
            (7, "FLYMODE", "飞行模式", OsdElementGroup.FlightMode),
            (29, "DISARMED", "未解锁提示", OsdElementGroup.FlightMode),
            (60, "UP_DOWN_REFERENCE", "上下参考指示", OsdElementGroup.FlightMode),
            (64, "READY_MODE", "就绪模式", OsdElementGroup.FlightMode),
            (5, "ITEM_TIMER_1", "计时器1", OsdElementGroup.TimeStats),
            (6, "ITEM_TIMER_2", "计时器2", OsdElementGroup.TimeStats),
            (37, "REMAINING_TIME_ESTIMATE", "剩余时间估算", OsdElementGroup.TimeStats),
            (38, "RTC_DATETIME", "RTC日期时间", OsdElementGroup.TimeStats),
            (21, "WARNINGS", "警告提示", OsdElementGroup.SystemStatus),
            (22, "AVG_CELL_VOLTAGE", "平均电芯电压", OsdElementGroup.SystemStatus),
            (40, "CORE_TEMPERATURE", "核心温度", OsdElementGroup.SystemStatus),
            (41, "ANTI_GRAVITY", "反重力状态", OsdElementGroup.SystemStatus),
            (42, "G_FORCE", "G力", OsdElementGroup.SystemStatus),
            (44, "LOG_STATUS", "黑盒记录状态", OsdElementGroup.SystemStatus),
            (16, "ROLL_PIDS", "Roll PID", OsdElementGroup.PidRate),
            (17, "PITCH_PIDS", "Pitch PID", OsdElementGroup.PidRate),
            (18, "YAW_PIDS", "Yaw PID", OsdElementGroup.PidRate),
            (20, "PIDRATE_PROFILE", "PID/速率档案", OsdElementGroup.PidRate),
            (25, "DEBUG", "调试信息", OsdElementGroup.DebugInfo),
            (80, "DEBUG2", "调试信息2", OsdElementGroup.DebugInfo),
            (11, "CURRENT_DRAW", "电流(A)", OsdElementGroup.PowerInfo),
            (12, "MAH_DRAWN", "耗电(mAh)", OsdElementGroup.PowerInfo),
            (19, "POWER", "功率(W)", OsdElementGroup.PowerInfo),
            (28, "MAIN_BATT_USAGE", "电量使用", OsdElementGroup.PowerInfo),
            (58, "EFFICIENCY", "能效(mAh/km)", OsdElementGroup.PowerInfo),
            (62, "WATT_HOURS_DRAWN", "耗电(Wh)", OsdElementGroup.PowerInfo),
            (13, "GPS_SPEED", "GPS速度", OsdElementGroup.GpsInfo),
            (14, "GPS_SATS", "GPS卫星数", OsdElementGroup.GpsInfo),
            (23, "GPS_LON", "经度", OsdElementGroup.GpsInfo),
            (24, "GPS_LAT", "纬度", OsdElementGroup.GpsInfo),
            (30, "HOME_DIR", "返航方向", OsdElementGroup.GpsInfo),
            (31, "HOME_DIST", "返航距离", OsdElementGroup.GpsInfo),
            (47, "FLIGHT_DIST", "飞行距离", OsdElementGroup.GpsInfo),
            (77, "GPS_LAP_TIME_CURRENT", "GPS当前圈时", OsdElementGroup.GpsInfo),
            (78, "GPS_LAP_TIME_PREVIOUS", "GPS上一圈时", OsdElementGroup.GpsInfo),
            (79, "GPS_LAP_TIME_BEST3", "GPS最佳三圈", OsdElementGroup.GpsInfo),
            (46, "LINK_QUALITY", "链路质量(LQ)", OsdElementGroup.SystemStatus),
            (55, "RSSI_DBM_VALUE", "RSSI dBm", OsdElementGroup.SystemStatus),
            (65, "RSNR_VALUE", "信噪比(RSNR)", OsdElementGroup.SystemStatus),
            (61, "TX_UPLINK_POWER", "上行发射功率", OsdElementGroup.SystemStatus),
            (8, "CRAFT_NAME", "飞机名称", OsdElementGroup.Other),
            (10, "VTX_CHANNEL", "VTX频道", OsdElementGroup.Other),
            (35, "ESC_TMP", "ESC温度", OsdElementGroup.Other),
            (36, "ESC_RPM", "ESC转速", OsdElementGroup.Other),
            (39, "ADJUSTMENT_RANGE", "调整范围", OsdElementGroup.Other),
            (43, "MOTOR_DIAG", "电机诊断", OsdElementGroup.Other),
            (45, "FLIP_ARROW", "翻滚箭头", OsdElementGroup.Other),
            (48, "STICK_OVERLAY_LEFT", "左摇杆叠加", OsdElementGroup.Other),
            (49, "STICK_OVERLAY_RIGHT", "右摇杆叠加", OsdElementGroup.Other),
            (50, "PILOT_NAME", "飞手名称", OsdElementGroup.Other),
            (51, "ESC_RPM_FREQ", "ESC频率", OsdElementGroup.Other),
            (52, "RATE_PROFILE_NAME", "速率档案名", OsdElementGroup.Other),
            (53, "PID_PROFILE_NAME", "PID档案名", OsdElementGroup.Other),
            (54, "PROFILE_NAME", "配置文件名", OsdElementGroup.Other),
            (56, "RC_CHANNELS", "遥控通道值", OsdElementGroup.Other),
            (57, "CAMERA_FRAME", "摄像头框", OsdElementGroup.Other),
            (59, "TOTAL_FLIGHTS", "总飞行次数", OsdElementGroup.Other),
            (63, "AUX_VALUE", "辅助通道值", OsdElementGroup.Other),
            (66, "SYS_GOGGLE_VOLTAGE", "眼镜电压", OsdElementGroup.Other),
            (67, "SYS_VTX_VOLTAGE", "VTX电压", OsdElementGroup.Other),
            (68, "SYS_BITRATE", "系统码率", OsdElementGroup.Other),
            (69, "SYS_DELAY", "系统延迟", OsdElementGroup.Other),
            (70, "SYS_DISTANCE", "系统距离", OsdElementGroup.Other),
            (71, "SYS_LQ", "系统LQ", OsdElementGroup.Other),
            (72, "SYS_GOGGLE_DVR", "眼镜DVR状态", OsdElementGroup.Other),
            (73, "SYS_VTX_DVR", "VTX DVR状态", OsdElementGroup.Other),
            (74, "SYS_WARNINGS", "系统警告", OsdElementGroup.Other),
            (75, "SYS_VTX_TEMP", "VTX温度", OsdElementGroup.Other),
            (76, "SYS_FAN_SPEED", "风扇转速", OsdElementGroup.Other),
            (81, "CUSTOM_MSG0", "自定义消息0", OsdElementGroup.Other),
            (82, "CUSTOM_MSG1", "自定义消息1", OsdElementGroup.Other),
            (83, "CUSTOM_MSG2", "自定义消息2", OsdElementGroup.Other),
            (84, "CUSTOM_MSG3", "自定义消息3", OsdElementGroup.Other),
            (85, "LIDAR_DIST", "激光测距", OsdElementGroup.Other),
            (86, "CUSTOM_SERIAL_TEXT", "串口自定义文字", OsdElementGroup.Other),
            (87, "BATTERY_PROFILE_NAME", "电池档案名", OsdElementGroup.Other),
            (88, "WP_NUMBER", "航点编号", OsdElementGroup.Other),
            (89, "WP_CURRENT_LAT", "航点纬度", OsdElementGroup.Other),
            (90, "WP_CURRENT_LON", "航点经度", OsdElementGroup.Other),
            (91, "WP_CURRENT_ALT", "航点高度", OsdElementGroup.Other),
            (92, "WP_DISTANCE", "航点距离", OsdElementGroup.Other),
            (93, "WP_DIRECTION", "航点方向", OsdElementGroup.Other),
            (94, "WP_NEXT_NUMBER", "下一航点号", OsdElementGroup.Other),
            (95, "WP_ETA", "航点预计到达", OsdElementGroup.Other),
        };

        /// <summary>
        /// Must stay below KnownElements because static field initialisers run in text order.
        /// Placed earlier, it would hand ToDictionary a null array and throw.
        /// </summary>
        public static readonly Dictionary<int, (string DisplayName, string ChineseName, OsdElementGroup Group)> ElementMap
            = KnownElements.ToDictionary(x => x.Id, x => (x.DisplayName, x.ChineseName, x.Group));

        /// <summary>
        /// Lookup ignores case, so "VBAT" and "vbat" both give 1. Some suffixes share an id:
        /// pid_roll and roll_pid give 16 (pitch and yaw likewise), and mah_drawn and used_mah both
        /// give 12. A settings set holding both spellings therefore yields two elements with the
        /// same id.
        /// </summary>
        public static readonly Dictionary<string, int> CliKeySuffixToId = BuildCliKeyMap();

        static Dictionary<string, int> BuildCliKeyMap()
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["rssi"]                 = 0,
                ["vbat"]                 = 1,
                ["crosshairs"]           = 2,
                ["throttle"]             = 9,
                ["ah"]                   = 3,
                ["ah_sbar"]              = 4,
                ["altitude"]             = 15,
                ["pit_ang"]              = 26,
                ["rol_ang"]              = 27,
                ["nheading"]             = 32,
                ["nvario"]               = 33,
                ["compass_bar"]          = 34,
                ["flymode"]              = 7,
                ["disarmed"]             = 29,
                ["up_down_reference"]    = 60,
                ["ready_mode"]           = 64,
                ["tim_1"]                = 5,
                ["tim_2"]                = 6,
                ["remaining_time_estimate"] = 37,
                ["rtc_date_time"]        = 38,
                ["warnings"]             = 21,
                ["avg_cell_voltage"]     = 22,
                ["core_temp"]            = 40,
                ["anti_gravity"]         = 41,
                ["g_force"]              = 42,
                ["log_status"]           = 44,
                ["pid_roll"]             = 16,
                ["pid_pitch"]            = 17,
                ["pid_yaw"]              = 18,
                ["pidrate_profile"]      = 20,
                ["roll_pid"]             = 16,
                ["pitch_pid"]            = 17,
                ["yaw_pid"]              = 18,
                ["debug"]                = 25,
                ["debug2"]               = 80,
                ["current"]              = 11,
                ["mah_drawn"]            = 12,
                ["power"]                = 19,
                ["battery_usage"]        = 28,
                ["efficiency"]           = 58,
                ["wh_drawn"]             = 62,
                ["used_mah"]             = 12,
                ["gps_speed"]            = 13,
                ["gps_sats"]             = 14,
                ["gps_lon"]              = 23,
                ["gps_lat"]              = 24,
                ["home_dir"]             = 30,
                ["home_dist"]            = 31,
                ["flight_dist"]          = 47,
                ["gps_lap_curr"]         = 77,
                ["gps_lap_prev"]         = 78,
                ["gps_lap_best3"]        = 79,
                ["link_quality"]         = 46,
                ["rssi_dbm"]             = 55,
                ["rsnr"]                 = 65,
                ["link_tx_power"]        = 61,
                ["craft_name"]           = 8,
                ["vtx_channel"]          = 10,
                ["esc_tmp"]              = 35,
                ["esc_rpm"]              = 36,
                ["adjustment_range"]     = 39,
                ["motor_diag"]           = 43,
                ["flip_arrow"]           = 45,
                ["stick_overlay_left"]   = 48,
                ["stick_overlay_right"]  = 49,
                ["pilot_name"]           = 50,
                ["esc_rpm_freq"]         = 51,
                ["rate_profile_name"]    = 52,
                ["pid_profile_name"]     = 53,
                ["profile_name"]         = 54,
                ["rcchannels"]           = 56,
                ["camera_frame"]         = 57,
                ["total_flights"]        = 59,
                ["aux"]                  = 63,
                ["sys_goggle_voltage"]   = 66,
                ["sys_vtx_voltage"]      = 67,
                ["sys_bitrate"]          = 68,
                ["sys_delay"]            = 69,
                ["sys_distance"]         = 70,
                ["sys_lq"]               = 71,
                ["sys_goggle_dvr"]       = 72,
                ["sys_vtx_dvr"]          = 73,
                ["sys_warnings"]         = 74,
                ["sys_vtx_temp"]         = 75,
                ["sys_fan_speed"]        = 76,
                ["custom_msg0"]          = 81,
                ["custom_msg1"]          = 82,
                ["custom_msg2"]          = 83,
                ["custom_msg3"]          = 84,
                ["lidar_dist"]           = 85,
                ["custom_serial_text"]   = 86,
                ["battery_profile_name"] = 87,
                ["wp_number"]            = 88,
                ["wp_current_lat"]       = 89,
                ["wp_current_lon"]       = 90,
                ["wp_current_alt"]       = 91,
                ["wp_distance"]          = 92,
                ["wp_direction"]         = 93,
                ["wp_next_number"]       = 94,
                ["wp_eta"]               = 95,
            };
        }

        /// <summary>
        /// Must be initialised after CliKeySuffixToId for the same text-order reason. It is built
        /// once and then read only through GetCliKeySuffix.
        /// </summary>
        public static readonly Dictionary<int, string> IdToCliKeySuffix = BuildReverseCliKeyMap();

        static Dictionary<int, string> BuildReverseCliKeyMap()
        {
            var map = new Dictionary<int, string>();
            // "First" here means first in the dictionary's enumeration order, so for id 12 the
            // kept suffix is whichever of mah_drawn and used_mah comes out first.
            foreach (var (key, id) in CliKeySuffixToId)
            {
                // Keep first mapping for duplicate IDs (e.g., pid_roll vs roll_pid)
                if (!map.ContainsKey(id))
                    map[id] = key;
            }
            return map;
        }

        /// <summary>
        /// Returns null for an id with no CLI suffix, such as 96 or -1.
        /// </summary>
        public static string? GetCliKeySuffix(int itemId)
        {
            return IdToCliKeySuffix.GetValueOrDefault(itemId);
        }

        /// <summary>
        /// Packs a cell as Betaflight does: x in bits 0–4 (its bit 5 in bit 10), y in bits 5–9, and
        /// the profile flags in bits 11–13; canvasColumns plays no part. Example: (5, 3) gives
        /// 5 + 3 * 32 = 101, and flags 7 add 7 &lt;&lt; 11 = 14336, for 14437. Flag bits above the
        /// third are dropped.
        /// </summary>
        public static int EncodePosition(int x, int y, int canvasColumns = 30, int profileFlags = 0)
        {
            // Either coordinate being negative packs to 0 and discards the profile flags too.
            // ParseFromCliSetting reads that back as hidden. A visible cell at (0, 0) has the same
            // zero position bits, so it also reads back as hidden, whatever its flags.
            if (x < 0 || y < 0)
                return 0;

            // Only x bits 0–5 and y bits 0–4 survive, so x covers 0–63 and y 0–31, and larger
            // values wrap. Example: x 37 is 5 plus bit 5, giving 5 | 1024 = 1029 for y 0, while x
            // 64 packs to 0.
            int xyPacked = (x & 0x1F) | ((x << 5) & 0x0400) | ((y & 0x1F) << 5);
            int profilePacked = (profileFlags & 0x07) << 11;
            return xyPacked | profilePacked;
        }

        /// <summary>
        /// Returns null when the suffix is not in CliKeySuffixToId. The cell is unpacked as
        /// EncodePosition packs it, whatever canvasColumns is. Example: 14437 gives X 5, Y 3,
        /// flags 7.
        /// </summary>
        public static OsdElement? ParseFromCliSetting(string cliKeySuffix, int packedValue, int canvasColumns = 30)
        {
            if (!CliKeySuffixToId.TryGetValue(cliKeySuffix, out int itemId))
                return null;

            // Create supplies names and group; the flags and position set below replace its
            // defaults.
            var element = Create(itemId);
            // Mask 0x07FF keeps bits 0–10 (x, y and x's bit 5), so the flag bits play no part in
            // the hidden test below.
            int xyPacked = packedValue & 0x07FF;
            int profileFlags = (packedValue >> 11) & 0x07;
            
            element.ProfileFlags = profileFlags;

            // Zero position bits mean hidden, regardless of the flags. For example, 14336 (flags
            // 7, no cell) gives X and Y of -1 with ProfileFlags 7.
            if (xyPacked == 0)
            {
                element.X = -1;
                element.Y = -1;
            }
            else
            {
                // Shifting bit 10 down by 5 lands it on bit 5, which restores x values 32–63. For
                // example, 1029 gives 5 | 32 = 37 with Y 0.
                element.X = (xyPacked & 0x1F) | ((xyPacked >> 5) & 0x20);
                element.Y = (xyPacked >> 5) & 0x1F;
            }

            return element;
        }

        /// <summary>
        /// The result follows the dictionary's enumeration order, and any key failing a check is
        /// skipped silently. canvasColumns is only passed along and does not affect decoding.
        /// </summary>
        public static List<OsdElement> ParseFromCliSettings(Dictionary<string, string> rawSettings, int canvasColumns = 30)
        {
            var elements = new List<OsdElement>();
            foreach (var (key, value) in rawSettings)
            {
                // Both checks ignore case, so OSD_VBAT_POS is accepted as well as osd_vbat_pos.
                if (!key.StartsWith("osd_", StringComparison.OrdinalIgnoreCase) ||
                    !key.EndsWith("_pos", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The range strips the 4-character prefix and suffix, so osd_ah_sbar_pos gives
                // ah_sbar.
                var suffix = key["osd_".Length..(key.Length - "_pos".Length)];
                // These two are dropped here only on an exact, case-sensitive match. Other
                // spellings fall through and are dropped by the suffix lookup, since neither is a
                // key in CliKeySuffixToId.
                if (suffix is "canvas_width" or "canvas_height")
                    continue;
                // Catches osd__pos, whose slice is empty.
                if (suffix.Length == 0)
                    continue;
                // A value int.TryParse rejects, such as hex text or a number beyond int range,
                // skips only that key.
                if (!int.TryParse(value, out int packedValue))
                    continue;
                var element = ParseFromCliSetting(suffix, packedValue, canvasColumns);
                // Null means the suffix is not a known CLI key, so the setting contributes
                // nothing.
                if (element != null)
                    elements.Add(element);
            }
            return elements;
        }

        /// <summary>
        /// Each 4-byte record is a little-endian 16-bit id followed by one byte for x and one for
        /// y. For example, bytes 01 00 05 03 give id 1, X 5, Y 3. No flags are read, so every
        /// element keeps Create's 7.
        /// </summary>
        public static List<OsdElement> ParseFromMspPayload(byte[] payload)
        {
            var elements = new List<OsdElement>();
            // An empty payload, or any length not a multiple of 4, yields an empty list rather
            // than partial records; a 6-byte payload, for example, gives none.
            if (payload.Length < 4 || payload.Length % 4 != 0)
                return elements;

            for (int i = 0; i < payload.Length; i += 4)
            {
                // Low byte first, so bytes 50 00 give id 80 and bytes 00 01 give id 256, which
                // Create names UNKNOWN_256.
                int itemId = payload[i] | (payload[i + 1] << 8);
                int x = payload[i + 2];
                int y = payload[i + 3];
                var element = Create(itemId);
                element.X = x;
                element.Y = y;
                elements.Add(element);
            }
            return elements;
        }

        /// <summary>
        /// Shared by both parsers; callers then overwrite X and Y and, for CLI values,
        /// ProfileFlags.
        /// </summary>
        public static OsdElement Create(int itemId)
        {
            var element = new OsdElement
            {
                ItemId = itemId,
                ProfileFlags = 0x07,
            };

            if (ElementMap.TryGetValue(itemId, out var mapping))
            {
                element.DisplayName = mapping.DisplayName;
                element.ChineseName = mapping.ChineseName;
                element.Group = mapping.Group;
            }
            else
            {
                // Unknown ids are kept rather than rejected, so an unmapped id such as 200 still
                // yields an element, named UNKNOWN_200, in group Other.
                element.DisplayName = $"UNKNOWN_{itemId}";
                element.ChineseName = $"未知_{itemId}";
                element.Group = OsdElementGroup.Other;
            }

            return element;
        }
    }
}
