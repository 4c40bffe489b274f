/*
 * Builds a machine identifier by gathering seven hardware and OS values, writing each as a
 * labelled line in a fixed order, and hashing the whole text with SHA-256. The board, CPU, disk,
 * BIOS, network and video lookups are helpers in the same partial class. The registry lookup and
 * the hashing are in this part. Every label and the order of the lines are part of the hashed
 * text. Changing either, or any one source value, gives a different identifier for the same
 * machine.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GardeTro.Comm.Client
{
    /// <summary>
    /// 设备指纹生成器  
    /// 只读取这些硬件信息，生成SHA256哈希值：
    /// 主板UUID - 不会动板子不换主板就不变。
    /// CPU序列号 - 除非换CPU不会变。
    /// 硬盘序列号 - 除非你更换硬盘
    /// BIOS序列号
    /// MachineGUID - 重装系统会变
    /// MAC地址 - 换网卡会变
    /// 显卡参数 - 极其稳定，不换显卡不变（例如：NVIDIA GeForce RTX 5060）
    /// </summary>
    public partial class DeviceFingerprint
    {
        /// <summary>
        /// 生成硬件指纹
        /// </summary>
        /// <returns>硬件指纹</returns>
        public static string GenerateDeviceId()
        {
            // AppendLine ends each entry with Environment.NewLine, so the line terminator is also
            // part of the hashed text.
            StringBuilder deviceInfo = new StringBuilder();

            // 1. 主板UUID - 不会动板子不换主板就不变。
            string motherboardUuid = GetMotherboardUuid();
            deviceInfo.AppendLine($"MotherboardUUID:{motherboardUuid}");

            // 2. CPU序列 - 除非换CPU不会变。
            string cpuId = GetCpuId();
            deviceInfo.AppendLine($"CPUID:{cpuId}");

            // 3. 硬盘序列号 - 除非你更换硬盘
            string diskSerial = GetDiskSerial();
            deviceInfo.AppendLine($"DiskSerial:{diskSerial}");

            // 4. BIOS序列号
            string biosSerial = GetBiosSerial();
            deviceInfo.AppendLine($"BiosSerial:{biosSerial}");

            // 5. 获取MachineGUID（注册表） - 重装系统会变
            string machineGuid = GetMachineGuid();
            deviceInfo.AppendLine($"MachineGUID:{machineGuid}");

            // 6. MAC地址 - 换网卡会变
            string macAddress = GetMacAddress();
            deviceInfo.AppendLine($"MAC:{macAddress}");

            // 7. 显卡参数 - 极其稳定，不换显卡不变（例如：NVIDIA GeForce RTX 5060）
            string videoController = GetVideoController();
            deviceInfo.AppendLine($"VideoController:{videoController}");

            // 生成SHA256哈希值
            return ComputeSha256Hash(deviceInfo.ToString());
        }

        #region 获取硬件指纹数据
        /// <summary>
        /// 获取设备指纹-——注册表获取Windows MachineGuid
        /// </summary>
        private static string GetMachineGuid()
        {
            // A missing key, an empty value or any exception, such as a denied registry read,
            // falls through to the fixed placeholder, so a fingerprint is still produced.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        string value = key.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch { }

            return "Unknown-MachineGuid";
        }

        /// <summary>
        /// 计算SHA256哈希值
        /// </summary>
        private static string ComputeSha256Hash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // The UTF-8 bytes hash to 32 bytes. Each byte is written as two lowercase hex
                // digits ("x2"), for example 10 becomes "0a", so the result is always 64
                // characters.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
        #endregion
    }
}
