using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GardeTro.Comm.Client.Dataflash
{
    /// <summary>
    /// 黑匣子下载：让飞控重启为 U 盘（USB 大容量存储），列出其 LOGS 文件夹中的日志文件，用完后弹出 U 盘，
    /// 飞控随后恢复正常模式。
    /// </summary>
    public class DataflashManager
    {
        public const byte MSP_REBOOT = 68;
        /// <summary>Betaflight's reboot type for USB mass storage.</summary>
        public const byte MSP_REBOOT_MSC = 2;

        private readonly MspCommunicator _msp;
        /// <summary>The mount point or drive root of the controller's drive, once found.</summary>
        private string _driveRoot;

        public event Action<string> LogReceived;

        public DataflashManager(MspCommunicator msp)
        {
            _msp = msp;
        }

        /// <summary>
        /// Returns an empty list with the link still up when the controller does not take the
        /// reboot, and an empty list with the link closed when no drive with logs appears.
        /// </summary>
        public async Task<List<DataflashFileInfo>> DownloadBlackboxFilesAsync(CancellationToken cancellationToken)
        {
            var files = new List<DataflashFileInfo>();
            var drivesBefore = ListDrives();
            var replied = new TaskCompletionSource<bool>();
            void Handler(object s, MspMessage msg)
            {
                if (msg.Function == MSP_REBOOT && msg.Direction == 1)
                    replied.TrySetResult(true);
            }

            _msp.MessageReceived += Handler;
            try
            {
                Log("[黑盒] 发送 MSP_REBOOT（大容量存储模式）...");
                _msp.SendMspCommand(MSP_REBOOT, new[] { MSP_REBOOT_MSC });
                if (await Task.WhenAny(replied.Task, Task.Delay(3000, cancellationToken)) != replied.Task)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Log("[黑盒] 飞控未响应重启命令");
                    return files;
                }
            }
            finally
            {
                _msp.MessageReceived -= Handler;
            }

            // The serial port goes away while the controller runs as a drive.
            _msp.ForceDisconnect();
            Log("[黑盒] 飞控正在重启为U盘，等待磁盘出现...");
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline;)
            {
                await Task.Delay(500, cancellationToken);
                string root = ListDrives().Except(drivesBefore).FirstOrDefault(d => Directory.Exists(Path.Combine(d, "LOGS")));
                if (root == null)
                    continue;

                _driveRoot = root;
                foreach (FileInfo file in new DirectoryInfo(Path.Combine(root, "LOGS")).GetFiles().OrderBy(f => f.Name))
                {
                    files.Add(new DataflashFileInfo { Index = files.Count + 1, FileName = file.Name, SizeBytes = file.Length, SourcePath = file.FullName });
                }
                Log($"[黑盒] U盘 {root}：{files.Count} 个日志文件");
                return files;
            }
            Log("[黑盒] 未检测到飞控U盘");
            return files;
        }

        /// <summary>
        /// Ejects the drive DownloadBlackboxFilesAsync found. rootPath is used only when none was
        /// found: on Linux the root of every file path is "/", which is never taken as the drive.
        /// True once the drive has gone.
        /// </summary>
        public bool EjectUsbDrive(string rootPath)
        {
            string drive = _driveRoot ?? rootPath;
            if (string.IsNullOrEmpty(drive) || drive == "/")
            {
                Log("[黑盒] 未找到可弹出的U盘");
                return false;
            }

            try
            {
                var eject = OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("powershell", $"-NoProfile -Command \"(New-Object -ComObject Shell.Application).Namespace(17).ParseName('{drive.TrimEnd('\\')}').InvokeVerb('Eject')\"")
                    : new ProcessStartInfo("umount", drive);
                using (Process process = Process.Start(eject))
                {
                    process.WaitForExit(15000);
                }
                for (int i = 0; i < 20 && ListDrives().Contains(drive); i++)
                {
                    Thread.Sleep(250);
                }
                bool ejected = !ListDrives().Contains(drive);
                Log(ejected ? $"[黑盒] U盘 {drive} 已弹出" : $"[黑盒] U盘 {drive} 弹出失败");
                return ejected;
            }
            catch (Exception ex)
            {
                Log($"[黑盒] 弹出U盘失败: {ex.Message}");
                return false;
            }
        }

        private static List<string> ListDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
        }

        private void Log(string message)
        {
            LogReceived?.Invoke(message);
        }
    }
}
