/*
 * Console entry point that prints this machine's fingerprint and its length, which is 64 hex
 * characters.
 */
using GardeTro.Comm.Client;

namespace GardeTro.Comm.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            string deviceId = DeviceFingerprint.GenerateDeviceId();
            Console.WriteLine("设备唯一标识码: " + deviceId);
            Console.WriteLine($"标识码长度: {deviceId.Length} 字符");
        }
    }
}
