/*
 * Runs the desktop app's startup. After XAML loads, it creates the main window, clears the temp
 * directory on exit, and hooks the window's Opened event to the start sequence. That sequence
 * shares one ServiceApiClient: it first verifies the device is not locked and shuts the app down
 * on a lock or on any error. It then either shows the login dialog or refreshes the signed-in
 * user's info. Last, it starts data sync on the thread pool and a silent update check, awaiting
 * neither.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GardeTro.Comm.Client;
using GardeTro.SimpleDiag.Converters;
using GardeTro.SimpleDiag.Views;

namespace GardeTro.SimpleDiag
{
    public class App : Application
    {
        public static bool IsInstallingUpdate { get; set; }

        public override void Initialize()
        {
            FileLogger.Log("App.Initialize 开始");
            AvaloniaXamlLoader.Load(this);
            FileLogger.Log("App.Initialize 完成");
        }

        public override void OnFrameworkInitializationCompleted()
        {
            FileLogger.Log("App.OnFrameworkInitializationCompleted 开始");

            // Window creation and the exit and open handlers are set up only under the classic
            // desktop lifetime; under any other lifetime this method only logs and calls the base.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                FileLogger.Log("创建 MainWindow");
                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                FileLogger.Log("MainWindow 创建完成");

                // 退出时清理 Temp
                desktop.Exit += (_, _) =>
                {
                    FileLogger.Log("App 退出，清空临时目录");
                    // Exit is raised on every shutdown, also by the program's own Shutdown calls,
                    // which never raise ShutdownRequested.
                    LocalUserContext.ClearTempDir();
                };

                // 主窗口显示后：设备锁定检查 → 登录检查 → 自动登录 → 后台数据同步
                mainWindow.Opened += async (_, _) => await OnAppStartedAsync(desktop, mainWindow);
            }

            FileLogger.Log("App.OnFrameworkInitializationCompleted 完成");
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>App 启动流程：设备锁定 → 登录检查 → 数据同步</summary>
        private static async Task OnAppStartedAsync(IClassicDesktopStyleApplicationLifetime desktop, Avalonia.Controls.Window mainWindow)
        {
            // One client instance serves the lock check, the user info refresh and the background
            // sync.
            var api = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());

            // ① 检查设备是否被禁用
            if (!await CheckDeviceLockAsync(api, desktop, mainWindow))
                return; // 设备被锁定，程序将退出

            // ① 检查是否已登录（无登录信息时自动弹出登录框）
            if (LocalUserContext.CurrentUser == null && mainWindow is MainWindow mw)
            {
                FileLogger.Log("App 启动：未登录状态，自动弹出登录框");
                // Awaiting the dialog pauses the sequence, so sync and the update check start only
                // after the dialog closes.
                await mw.ShowLoginDialogAsync();
                // 登录框关闭后无论成功失败，都直接进入主界面
                // 不管登录框如何结束（登录成功/跳过/关闭），都直接进入主界面看版本
                // 数据同步放到后台，不影响主界面
            }
            // ① 已登录时从服务端拉取最新个人信息（刷新头像、昵称等）
            else if (LocalUserContext.CurrentUser != null)
            {
                try
                {
                    // The returned info is discarded here, and any failure is swallowed so startup
                    // continues.
                    await api.GetMyUserInfoAsync();
                }
                catch
                {
                    // 刷新失败时使用本地缓存
                }
            }

            // ② 后台数据同步
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // This body runs inside Task.Run and the task is discarded, so the UI is never
                    // held up; sync errors surface only in the log.
                    var service = new DataSyncService(api);
                    await service.SyncAllAsync();
                }
                catch (Exception ex)
                {
                    FileLogger.LogException(ex, "DataSync.OnStartup");
                }
            });

            // ③ 静默检查更新，有新版本才弹窗
            _ = SilentCheckUpdateAsync(mainWindow);
        }

        /// <summary>静默更新检查，有新版本才弹窗</summary>
        private static async Task SilentCheckUpdateAsync(Avalonia.Controls.Window mainWindow)
        {
            // Every failure, whether from the check or from the dialog, is logged and dropped, so
            // the check never interrupts the user.
            try
            {
                var updateService = new Services.UpdateService();
                var info = await updateService.CheckUpdateAsync();
                // A null result means no update info was obtained, and nothing is shown.
                if (info == null) return;

                var currentVersion = Comm.GetVersionText();
                if (!updateService.IsNewVersion(info.Version, currentVersion)) return;

                // The dialog is shown through the UI dispatcher, so it runs on the UI thread
                // wherever the awaited check resumed.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Views.UpdateDialog.ShowAsync(mainWindow, currentVersion, info);
                });
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "SilentUpdateCheck");
            }
        }



        /// <summary>
        /// 检查当前终端是否被禁用。被禁用时弹窗阻塞并退出程序；
        /// 服务器无响应时同样弹窗并退出（不允许无验证使用）。
        /// </summary>
        /// <returns>true=允许继续；false=已弹窗并退出</returns>
        private static async Task<bool> CheckDeviceLockAsync(
            ServiceApiClient api,
            IClassicDesktopStyleApplicationLifetime desktop,
            Avalonia.Controls.Window mainWindow)
        {
            try
            {
                var clientId = LocalUserContext.ClientId;
                FileLogger.Log($"检查终端锁定状态: clientId={clientId}");
                // The lock state comes back through exceptions rather than a return value, so
                // completing without an exception is the only path that returns true.
                await api.CheckClientIsLockAsync(clientId);
                FileLogger.Log("终端锁定检查通过，正常使用");
                return true;
            }
            catch (ClientLockedException ex)
            {
                FileLogger.Log("终端已锁定: " + ex.Message);
                // The dialog is awaited before Shutdown, so the user reads the server's lock
                // message before the app closes.
                await UI.Dialogs.StandardMessageDialog.ShowErrorAsync(
                    mainWindow, ex.Message, "设备许可验证");
                desktop.Shutdown();
                // False makes OnAppStartedAsync return before the login, sync or update steps run.
                return false;
            }
            catch (Exception ex)
            {
                // Catch order matters here: ClientLockedException must stay above this general
                // catch, or its server message would be replaced by the generic network text.
                FileLogger.LogException(ex, "CheckDeviceLock");
                await UI.Dialogs.StandardMessageDialog.ShowErrorAsync(
                    mainWindow,
                    "无法连接服务器验证设备许可，请检查网络后重试",
                    "设备许可验证");
                desktop.Shutdown();
                return false;
            }
        }

    }
}
