/*
 * Reads hardware identifiers for the device fingerprint through WMI. Each getter passes a WQL
 * query, the property to read and its own fallback text to QueryWmi. QueryWmi returns the first
 * non-empty value, or that fallback when not on Windows, when the query throws, or when no row has
 * a value.
 */
using System.Management;

namespace GardeTro.Comm.Client
{
    /// <summary>
    /// 设备指纹 — WMI 硬件信息读取（仅 Windows）
    /// </summary>
    public partial class DeviceFingerprint
    {
        #region 获取硬件指纹数据（WMI）
        private static string GetMotherboardUuid()
            => QueryWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID", "Unknown-MotherboardUUID");

        private static string GetCpuId()
            => QueryWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", "Unknown-CPUID");

        /// <summary>
        /// A machine can report several disks; the first non-empty serial, in the order WMI returns
        /// them, is used.
        /// </summary>
        private static string GetDiskSerial()
            => QueryWmi("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber", "Unknown-DiskSerial");

        private static string GetBiosSerial()
            => QueryWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber", "Unknown-BiosSerial");

        /// <summary>
        /// Only adapters with IP enabled are queried, so a machine with none of them yields
        /// Unknown-MAC.
        /// </summary>
        private static string GetMacAddress()
            => QueryWmi("SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", "MACAddress", "Unknown-MAC");

        private static string GetVideoController()
            => QueryWmi("SELECT Name FROM Win32_VideoController", "Name", "Unknown-VideoController");

        /// <summary>
        /// 返回 WMI 查询结果中第一个非空值；非 Windows、查询失败或无值时返回固定的 Unknown 文本
        /// </summary>
        private static string QueryWmi(string query, string property, string unknown)
        {
            if (!OperatingSystem.IsWindows())
                return unknown;
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // A missing or whitespace-only property is skipped and the next row is
                        // tried.
                        string value = obj[property]?.ToString()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch { }
            return unknown;
        }
        #endregion
    }
}
