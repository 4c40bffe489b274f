/*
 * Defines the UI groups that OsdElement assigns to each item, and a lookup from each group to its
 * display label. GetName reads the Names table and returns 未知 for any value it lacks, such as an
 * integer cast to the enum outside its defined members.
 */
using System.Collections.Generic;

namespace GardeTro.Comm
{
    /// <summary>
    /// OSD 元素在 UI 中的分组分类。
    /// </summary>
    public enum OsdElementGroup
    {
        /// <summary>核心显示：信号强度、主电池、准星、油门</summary>
        FlightCore,

        /// <summary>电源信息：电流、耗电量、功率、电量使用、能效等</summary>
        PowerInfo,

        /// <summary>GPS 与导航：速度、卫星数、经纬度、返航方向/距离、飞行距离、GPS 圈时</summary>
        GpsInfo,

        /// <summary>高度与姿态：地平仪、侧边栏、高度、俯仰/横滚角、数字航向/变高率、指南针</summary>
        AltitudeAttitude,

        /// <summary>飞行状态：飞行模式、未解锁提示、上下参考、ready_mode</summary>
        FlightMode,

        /// <summary>时间计时：计时器、剩余时间、RTC 日期</summary>
        TimeStats,

        /// <summary>系统状态：告警、电芯电压、核心温度、G 力、链路质量等</summary>
        SystemStatus,

        /// <summary>PID 与速率：PID 数值、PID/速率档案</summary>
        PidRate,

        /// <summary>调试：调试值</summary>
        DebugInfo,

        /// <summary>兜底杂项：档案名、vtx 信道、ESC 温度转速、摇杆叠加等未明确归类的项目</summary>
        Other
    }

    /// <summary>
    /// Names holds one label for each current member. A member added to the enum without an entry
    /// here falls through to GetName's 未知 fallback.
    /// </summary>
    public static class OsdElementGroupNames
    {
        public static readonly Dictionary<OsdElementGroup, string> Names = new()
        {
            [OsdElementGroup.FlightCore] = "核心数据",
            [OsdElementGroup.PowerInfo] = "电源",
            [OsdElementGroup.GpsInfo] = "GPS",
            [OsdElementGroup.AltitudeAttitude] = "高度/姿态",
            [OsdElementGroup.FlightMode] = "飞行模式",
            [OsdElementGroup.TimeStats] = "时间统计",
            [OsdElementGroup.SystemStatus] = "系统状态",
            [OsdElementGroup.PidRate] = "PID/速率",
            [OsdElementGroup.DebugInfo] = "调试信息",
            [OsdElementGroup.Other] = "其他",
        };

        public static string GetName(OsdElementGroup group)
            => Names.GetValueOrDefault(group, "未知");
    }
}
