/*
 * Entry point of the app. It starts the file log, records the client identity, and installs
 * process-wide handlers that log unhandled and unobserved task exceptions. It then runs the
 * Avalonia desktop lifetime, which blocks until shutdown. An exception at startup is logged and
 * rethrown, and the exit line is logged either way.
 */
using Avalonia;
using System;
using System.Threading.Tasks;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag
{
    internal class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Initialize comes before every Log call, including the identity lines that follow.
            FileLogger.Initialize();
            FileLogger.Log("=== 程序启动 ===");
            FileLogger.Log("ClientID:" + LocalUserContext.ClientId.ToString("D"));
            FileLogger.Log("ClientIdEncrypt:" + LocalUserContext.ClientIdEncrypt);
            FileLogger.Log("IsDev:" + LocalUserContext.IsDevClient);

            // 初始化服务器 API 客户端
            try
            {
                var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "ServiceApiClient");
            }

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    FileLogger.LogException(ex, "UnhandledException");
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                FileLogger.LogException(e.Exception, "UnobservedTaskException");
                // After logging, the task exception is marked as observed.
                e.SetObserved();
            };

            try
            {
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "Main");
                // The rethrow keeps the original failure, and the finally block still records the
                // exit line.
                throw;
            }
            finally
            {
                FileLogger.Log("=== 程序退出 ===");
            }
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
