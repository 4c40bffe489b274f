/*
 * Encrypts and decrypts text with AES-GCM under a key that HKDF-SHA256 derives from a fixed string
 * plus a caller-supplied factor, so a round trip needs the same factor in Encrypt and Decrypt.
 * Encrypt returns Base64 of nonce, ciphertext and tag, and Decrypt reverses that layout, turning
 * any failure into null. GenerateClientId hashes the sorted physical MAC addresses, the C: volume
 * serial and the entry assembly name into a Guid. GetLocalIpAddress returns the first IPv4 address
 * of an up physical adapter. Both network helpers use IsVirtualAdapter to drop virtual and tunnel
 * interfaces.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace GardeTro.Comm
{
    /// <summary>
    /// 加密工具
    /// 1. 文字的 AES-GCM 加密/解密
    /// 2. 获取机器唯一ID（Guid）
    /// 3. 获取本机IPV4地址
    /// </summary>
    public static class TextCrypto
    {
        /// <summary>
        /// This string goes into every derived key, both as part of the HKDF input and as the salt,
        /// so changing it makes all earlier encrypted strings undecryptable.
        /// </summary>
        private const string StaticFactor = "STATIC-FACTOR-PLACEHOLDER";

        /// <summary>
        /// Only GetSystemVolumeSerial uses this Win32 volume query, and it reads just the serial
        /// number; if the call cannot be made it throws, and GetSystemVolumeSerial catches that.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// 动态因子 → 密钥派生（HKDF + SHA256）
        /// </summary>
        private static byte[] DeriveKey(string dynamicFactor)
        {
            byte[] staticBytes = Encoding.UTF8.GetBytes(StaticFactor);
            byte[] dynamicBytes = Encoding.UTF8.GetBytes(dynamicFactor);

            // The input key material is the static bytes followed by the dynamic bytes, the salt
            // is the static bytes and the info is the dynamic bytes, and the 32-byte output gives
            // an AES-256 key. The derivation is deterministic, so the same factor always yields
            // the same key, which is what lets Decrypt rebuild it.
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                staticBytes.Concat(dynamicBytes).ToArray(),
                32,
                staticBytes,
                dynamicBytes
            );
        }

        /// <summary>
        /// AES-GCM 加密
        /// </summary>
        public static string Encrypt(string plaintext, string dynamicFactor)
        {
            byte[] key = DeriveKey(dynamicFactor);
            byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);

            // Each call gets a fresh random 12-byte nonce, so encrypting the same text twice gives
            // different output.
            byte[] nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
            RandomNumberGenerator.Fill(nonce);

            // GCM does not pad, so the ciphertext is exactly as long as the UTF-8 plaintext, and
            // the tag uses the full 16 bytes.
            byte[] ciphertext = new byte[plainBytes.Length];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);

            // Decrypt depends on the layout nonce | ciphertext | tag; for example, a 5-byte
            // plaintext gives 12 + 5 + 16 = 33 bytes, which is 44 Base64 characters.
            var combined = new byte[nonce.Length + ciphertext.Length + tag.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, combined, nonce.Length + ciphertext.Length, tag.Length);

            return Convert.ToBase64String(combined);
        }

        /// <summary>
        /// AES-GCM 解密
        /// </summary>
        public static string? Decrypt(string encrypted, string dynamicFactor)
        {
            // Bad Base64, a wrong factor and altered data all throw (the last two fail the tag
            // check), and every one of them maps to null, so a caller cannot tell these cases
            // apart.
            try
            {
                byte[] key = DeriveKey(dynamicFactor);
                byte[] combined = Convert.FromBase64String(encrypted);

                int nonceSize = AesGcm.NonceByteSizes.MaxSize;
                int tagSize = AesGcm.TagByteSizes.MaxSize;
                // Fewer than 28 bytes cannot hold both nonce and tag; exactly 28 bytes decodes to
                // an empty string.
                if (combined.Length < nonceSize + tagSize)
                    return null;

                var nonce = new byte[nonceSize];
                var tag = new byte[tagSize];
                var ciphertext = new byte[combined.Length - nonceSize - tagSize];

                Buffer.BlockCopy(combined, 0, nonce, 0, nonceSize);
                Buffer.BlockCopy(combined, nonceSize, ciphertext, 0, ciphertext.Length);
                // The offsets mirror Encrypt: the first 12 bytes are the nonce, the last 16 bytes
                // are the tag, and everything between is the ciphertext.
                Buffer.BlockCopy(combined, nonceSize + ciphertext.Length, tag, 0, tagSize);

                var plainBytes = new byte[ciphertext.Length];

                using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
                // The tag is checked before any plaintext is returned; a mismatch throws and lands
                // in the catch.
                aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);

                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 生成客户端唯一ID
        /// 基于所有主物理网卡MAC排序后拼接 + C盘卷序列号 + 入口程序集名，保证在同一台机器上稳定（排序防止枚举顺序抖动）
        /// </summary>
        public static Guid GenerateClientId()
        {
            // A part that falls back to its placeholder text still produces an ID, but that ID
            // changes once the real value becomes readable. The assembly name is lower-cased, so
            // its casing does not matter, while two different programs on one machine get
            // different IDs.
            string[] parts = new[]
            {
                GetAllPhysicalMacAddresses(),
                GetSystemVolumeSerial(),
                Assembly.GetEntryAssembly()!.GetName().Name!.ToLower()
            };
            string combined = string.Join("|", parts);

            // Only the first 16 of the 32 hash bytes become the Guid, so the same three parts
            // always give the same Guid.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            byte[] guidBytes = new byte[16];
            Array.Copy(hash, guidBytes, 16);

            return new Guid(guidBytes);
        }

        /// <summary>
        /// 获取本机IPV4地址
        /// </summary>
        public static string? GetLocalIpAddress()
        {
            try
            {
                // Unlike the MAC list, this requires the adapter to be up. The result is the first
                // IPv4 address in enumeration order, or null when no adapter qualifies or
                // enumeration throws.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                        && (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                            || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        && !IsVirtualAdapter(ni))
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(addr => addr.Address.ToString())
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }


        private static string GetAllPhysicalMacAddresses()
        {
            try
            {
                // Operational status is not checked here, so a disconnected cable or switched-off
                // Wi-Fi still contributes its MAC and the ID stays the same.
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            && !IsVirtualAdapter(ni))
                    .Select(ni => ni.GetPhysicalAddress().ToString())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac != "000000000000")
                    .OrderBy(mac => mac) // 固定顺序
                    .ToArray();

                // Sorting makes the string independent of the order in which adapters are listed;
                // for example, MACs B2… and 0A… always join as "0A…,B2…".
                return macs.Length > 0 ? string.Join(",", macs) : "no-physical-mac";
            }
            catch
            {
                return "no-physical-mac";
            }
        }

        /// <summary>
        /// 判定是否为虚拟/非物理网卡（VPN、虚拟机、隧道等）
        /// 过滤后只保留真实有线/无线物理网卡，保证客户端ID稳定
        /// </summary>
        private static bool IsVirtualAdapter(NetworkInterface ni)
        {
            // These are plain substring tests on the lower-cased name and description, so a
            // keyword anywhere in either string marks the adapter as virtual. Loopback and tunnel
            // types are excluded whatever their names.
            string name = ni.Name.ToLowerInvariant();
            string desc = (ni.Description ?? "").ToLowerInvariant();

            return name.Contains("virtual") || desc.Contains("virtual")
                || name.Contains("vmware") || desc.Contains("vmware")
                || name.Contains("virtualbox") || desc.Contains("virtualbox")
                || name.Contains("vpn") || desc.Contains("vpn")
                || name.Contains("tap") || desc.Contains("tap")
                || name.Contains("tun") || desc.Contains("tun")
                || name.Contains("wfp") || desc.Contains("wfp")        // Hyper-V WFP
                || name.Contains("qos") || desc.Contains("qos")        // QoS 数据包调度器
                || name.Contains("lldp") || desc.Contains("lldp")      // 虚拟LLDP
                || name.Contains("deterministic") || desc.Contains("deterministic") // 确定性网络设备
                || name.Contains("wi-fi direct") || desc.Contains("wi-fi direct")  // Wi-Fi直连虚拟网卡
                || name.Contains("hyper-v") || desc.Contains("hyper-v")
                || name.Contains("bluetooth") || desc.Contains("bluetooth")
                || name.Contains("kernel debug") || desc.Contains("kernel debug")
                || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
        }


        /// <summary>
        /// 获取系统盘卷序列号（Windows C盘）
        /// </summary>
        private static string GetSystemVolumeSerial()
        {
            try
            {
                // The capacity of 261 is passed as the volume name buffer size, and no file system
                // name buffer is requested.
                var volNameBuilder = new StringBuilder(261);
                if (GetVolumeInformation("C:\\", volNameBuilder, volNameBuilder.Capacity,
                    out uint serialNumber, out _, out _, null, 0))
                {
                    // The serial is written as eight upper-case hex digits, for example 0x1A2B3C4D
                    // becomes "1A2B3C4D".
                    return serialNumber.ToString("X8");
                }
            }
            catch { }
            // This is reached when the call returns false or throws.
            return "no-vol";
        }
    }
}
