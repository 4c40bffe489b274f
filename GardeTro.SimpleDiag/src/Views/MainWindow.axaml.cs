/*
 * Builds the main diagnostics window and wires its services together. The constructor creates the
 * view model and an MSP serial communicator with its events. It also creates an API client, a
 * blackbox analyzer and port scanning, starts two background score syncs, and starts plugin
 * loading without waiting for it. Chart hover events only store the latest frame. A 16 ms timer
 * then moves that frame onto the UI thread, so the view model sees at most one hover per tick.
 * Plugin setup registers process-wide exception handlers that log a crash and kill the plugin
 * whose assembly name appears in the stack trace. It then scans the user's plugin folder, installs
 * any bundled packages and refreshes the plugin menu, navigation and status bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using GardeTro.SimpleDiag.Helpers;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created once in the constructor and set as DataContext, so every binding in the window
    /// resolves against it.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;
    private readonly StringBuilder _logBuilder = new();
    private bool _logPublishPending;
    /// <summary>
    /// The throttle timer reads and clears _pendingHoveredFrame inside this lock, so taking the
    /// frame and resetting it happen as one step.
    /// </summary>
    private readonly object _updateLock = new();
    private readonly Random _random = new();
    /// <summary>
    /// Both semaphores start and cap at a count of 1, so each admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _rxReadLock = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _cliOperationLock = new SemaphoreSlim(1, 1);
    private readonly Dictionary<Border, IBrush> _originalBackgrounds = new();

    private MspCommunicator _msp;
    private IFcService _fcService;
    private System.Timers.Timer _telemetryTimer;
    private System.Timers.Timer _toastTimer;
    private System.Timers.Timer _connectionTimer;
    private System.Timers.Timer _portScanTimer;
    /// <summary>The port of the last connect, until the user's 断开: 自动重连 connects to it again.</summary>
    private string? _reconnectPort;
    private DateTime _connectionStartTime;
    private bool _isPaused = false;

    private int _activePidProfile;
    private int _activeRateProfile;
    private Version _mspApiVersion;
    private const double ExpandedWidth = 180;
    private const double CollapsedWidth = 56;
    private bool _isSidebarCollapsed;
    private BlackBoxAnalyzer _blackboxAnalyzer;
    private PluginManager _pluginManager;
    private IPluginHost _pluginHost;
    private SimpleNavRegistrar _navRegistrar;
    private PluginMarketService _marketService;
    private bool _pluginUpdateToastShown;
    private ServiceApiClient _apiClient;
    private AircraftRecord _selectedAircraft;
    private BlackBoxRecord _contextMenuBlackbox;
    /// <summary>
    /// The getters expose the window's services and view model to other code. SelectedAircraft and
    /// ContextMenuBlackbox are plain read/write wrappers over their fields.
    /// </summary>
    public ServiceApiClient ApiClient => _apiClient;
    public MainWindowViewModel ViewModel => _viewModel;
    public MspCommunicator Msp => _msp;
    public BlackBoxAnalyzer BlackboxAnalyzer => _blackboxAnalyzer;
    public PluginManager PluginManager => _pluginManager;
    public PluginMarketService MarketService => _marketService;
    public IPluginHost PluginHost => _pluginHost;
    public AircraftRecord SelectedAircraft { get => _selectedAircraft; set => _selectedAircraft = value; }
    public BlackBoxRecord ContextMenuBlackbox { get => _contextMenuBlackbox; set => _contextMenuBlackbox = value; }
    private readonly System.Timers.Timer _viewModelUpdateTimer;
    /// <summary>
    /// A System.Timers.Timer can raise Elapsed on several thread-pool threads at once. This flag
    /// lets a new tick return early while an earlier tick's UI update is still running.
    /// </summary>
    private bool _isUpdatingViewModel;
    private Border? _selectedAircraftBorder;
    private Border? _selectedConfigBorder;
    /// <summary>
    /// Only the newest hovered frame is kept. If the chart reports five hovers within one 16 ms
    /// tick, the earlier four are overwritten and only the fifth reaches the view model.
    /// </summary>
    private BlackBoxFrame? _pendingHoveredFrame;
    private GardeTro.Comm.Client.DataSyncService.ServerScoresUpdate? _lastScoreUpdate;
    private bool _isShuttingDown;

    public MainWindow()
    {
        FileLogger.Log("MainWindow.ctor 开始" + System.Reflection.Assembly.GetEntryAssembly().GetName().Name);
        // InitializeComponent must run first, because the context menus, the top menu and
        // BlackboxPageView.Chart all rely on controls it creates.
        InitializeComponent();
        FileLogger.Log("MainWindow.ctor InitializeComponent 完成");
        InitAircraftContextMenu();
        InitBlackboxContextMenu();
        SetupTopMenu();

        FileLogger.Log("创建 MainWindowViewModel");
        _viewModel = new MainWindowViewModel();
        DataContext = _viewModel;
        // The title is read from the view model, so the view model must exist before this line.
        Title = _viewModel.AppDisplayName;
        FileLogger.Log("MainWindowViewModel 创建完成");

        FileLogger.Log("创建节流定时器");
        // 16 ms gives about 62 ticks per second (1000 / 16 = 62.5), which caps how often hover
        // data reaches the view model.
        _viewModelUpdateTimer = new System.Timers.Timer(16);
        _viewModelUpdateTimer.Elapsed += (s, ev) =>
        {
            if (_isUpdatingViewModel) return;
            
            BlackBoxFrame? frame;
            lock (_updateLock)
            {
                frame = _pendingHoveredFrame;
                _pendingHoveredFrame = null;
            }
            
            if (frame != null)
            {
                _isUpdatingViewModel = true;
                try
                {
                    // The view model's bindings belong to the UI thread.
                    Dispatcher.UIThread.Invoke(() => UpdateViewModelFromFrame(frame));
                }
                finally
                {
                    // The flag is cleared in finally, so an exception in UpdateViewModelFromFrame
                    // cannot leave every later tick skipped.
                    _isUpdatingViewModel = false;
                }
            }
        };
        // AutoReset makes the timer fire again every 16 ms instead of once.
        _viewModelUpdateTimer.AutoReset = true;
        _viewModelUpdateTimer.Start();

        FileLogger.Log("创建 MspCommunicator");
        _msp = new MspCommunicator();
        // The handlers are attached right after construction, before any connection is opened, so
        // no early message or state change is missed.
        _msp.MessageReceived += Msp_MessageReceived;
        _msp.LogReceived += Msp_LogReceived;
        _msp.ConnectionStateChanged += Msp_ConnectionStateChanged;
        _msp.BaudRateDetected += Msp_BaudRateDetected;
        _msp.UnexpectedDisconnected += Msp_UnexpectedDisconnected;
        // The adapter wraps this same communicator and is later handed to the plugin host, so
        // plugins act on the window's connection.
        _fcService = new FcServiceAdapter(_msp);
        _apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
        // The saved login session is restored before the frame name cache starts using the client.
        RestoreLoginSession();
        // The returned task is not awaited, so the constructor continues while the cache
        // refreshes.
        FrameNameCache.RefreshAsync(_apiClient);

        FileLogger.Log("创建 BlackBoxAnalyzer");
        _blackboxAnalyzer = new BlackBoxAnalyzer();
        _blackboxAnalyzer.LogReceived += BlackboxAnalyzer_LogReceived;
        _blackboxAnalyzer.FrameUpdated += BlackboxAnalyzer_FrameUpdated;
        _blackboxAnalyzer.DataLoaded += BlackboxAnalyzer_DataLoaded;
        FileLogger.Log("BlackBoxAnalyzer 创建完成");

        FileLogger.Log("调用 RefreshPorts");
        RefreshPorts();
        StartPortScanTimer();
        Log("系统初始化完成");

        // This startup sync uses its own API client instead of _apiClient. Any failure is only
        // written to the file log.
        Task.Run(async () =>
        {
            try 
            {
                FileLogger.Log("DataSync: 启动时触发后台同步...");
                var syncApiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var sync = new GardeTro.Comm.Client.DataSyncService(syncApiClient);
                await sync.SyncAllAsync();
                // The score handler is subscribed after the full sync and before the score sync,
                // so that sync's result reaches ApplyServerScores.
                sync.OnServerScoresUpdated += ApplyServerScores;
                await sync.SyncScoresAsync();
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.Startup");
            }
        });

        // A second score sync runs 5 seconds after startup with yet another fresh client. It feeds
        // the same ApplyServerScores handler.
        Task.Run(async () =>
        {
            await Task.Delay(5000);
            try
            {
                var sync = new GardeTro.Comm.Client.DataSyncService(new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText()));
                sync.OnServerScoresUpdated += ApplyServerScores;
                await sync.SyncScoresAsync();
                FileLogger.Log("DataSync: 延迟评分同步完成");
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "DataSync.DelayedScoreSync");
            }
        });

        InitCliToolBox();
        _viewModel.LogContent = "";
        FileLogger.Log("MainWindow.ctor 完成");
        _viewModel.IsSidebarCollapsed = false;

        // This is an async void call. It returns at its first await, and the rest of plugin setup
        // runs after the constructor has finished.
        InitializePluginsAsync();
        var cv = BlackboxPageView.Chart;
        cv.PropertyChanged += (s, e) =>
        {
            if (e.Property == BlackBoxChart.HoveredFrameProperty)
            {
                // The hovered frame is only stored here. The throttle timer picks it up on its
                // next tick; a null value leaves nothing to apply.
                _pendingHoveredFrame = e.NewValue as BlackBoxFrame;
            }
        };
        cv.AddMarkerRequested += (s, time) =>
        {
            // Markers are ignored until blackbox data is loaded. A negative time is a marker the
            // chart has just removed, not one to add.
            if (!_viewModel.HasBlackboxData || _blackboxAnalyzer == null || time < 0) return;
            // The time is formatted to one decimal, so a click at 12.345 s adds a "user" marker
            // labelled with 12.3.
            _blackboxAnalyzer.AddEventMarker("user", $"标记 @ {time:F1}s");
            ShowToast($"已在 {time:F1}s 添加事件标记", "success");
        };
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Each event is unsubscribed before it is subscribed, so calling this method again never
        // attaches a handler twice.
        AppDomain.CurrentDomain.UnhandledException -= OnGlobalUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnGlobalUnhandledException;

        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
        dispatcher.UnhandledException -= OnAvaloniaUiException;
        dispatcher.UnhandledException += OnAvaloniaUiException;

        FileLogger.Log("PluginFramework", "[GlobalExceptionHandler] 全局异常捕获已注册 (UI + Task + AppDomain)");
        FileLogger.Log("PluginFramework", $"[GlobalExceptionHandler] UI Dispatcher={dispatcher.GetType().Name}, Thread={Environment.CurrentManagedThreadId}");
    }

    /// <summary>
    /// Catches exceptions thrown on the Avalonia UI thread, logs them with their stack trace and
    /// then looks for a plugin to blame.
    /// </summary>
    private void OnAvaloniaUiException(object? sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        var ex = e.Exception;
        FileLogger.Log("PluginFramework", $"[AvaloniaUI] ★ Unhandled UI Exception: {ex.GetType().Name}: {ex.Message}");
        FileLogger.Log("PluginFramework", $"[AvaloniaUI] ★ StackTrace:\n{ex.StackTrace}");
        FileLogger.LogException(ex, "AvaloniaUI.Unhandled");

        // Marking the exception handled keeps the dispatcher from rethrowing it, so the window
        // stays open.
        e.Handled = true;
        FileLogger.Log("PluginFramework", "[AvaloniaUI] ★ Exception marked as Handled=true");

        TryIdentifyAndKillCrashedPlugin(ex);

        // Showing the toast can itself fail while the UI is in a bad state, so that failure is
        // logged and dropped.
        try
        {
            ShowToast("发生未处理的内部错误（已拦截），部分功能可能异常", "error");
        }
        catch (Exception toastEx)
        {
            FileLogger.Log("PluginFramework", $"[AvaloniaUI] ★ Toast failed: {toastEx.Message}");
        }
    }

    /// <summary>
    /// An AppDomain unhandled exception cannot be cancelled here, so this handler only logs it and
    /// tries to kill the faulting plugin.
    /// </summary>
    private void OnGlobalUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        var isTerminating = e.IsTerminating;
        FileLogger.Log($"PluginFramework", $"[GlobalExceptionHandler] ★ UnhandledException (IsTerminating={isTerminating}): {ex?.GetType().Name}: {ex?.Message}");
        FileLogger.Log($"PluginFramework", $"[GlobalExceptionHandler] ★ StackTrace:\n{ex?.StackTrace}");
        // ExceptionObject may be a non-Exception object. It is then wrapped in a new Exception
        // built from its ToString text, or from "Unknown" when it is null.
        FileLogger.LogException(ex ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown"),
            "GlobalExceptionHandler.Unhandled" + (isTerminating ? ".Terminating" : ""));

        TryIdentifyAndKillCrashedPlugin(ex);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        var ex = e.Exception;
        FileLogger.Log("PluginFramework", $"[GlobalExceptionHandler] ★ UnobservedTaskException: {ex.GetType().Name}: {ex.Message}");
        FileLogger.Log("PluginFramework", $"[GlobalExceptionHandler] ★ StackTrace:\n{ex.StackTrace}");
        if (ex != null)
        {
            // The exception is an AggregateException, so each inner exception is logged with its
            // own stack trace.
            foreach (var inner in ex.InnerExceptions)
            {
                FileLogger.Log("PluginFramework", $"[GlobalExceptionHandler] ★ Inner: {inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
            }
        }
        FileLogger.LogException(ex, "GlobalExceptionHandler.UnobservedTask");

        // SetObserved marks the task exception as observed, so the runtime does not escalate it
        // further.
        e.SetObserved();
        FileLogger.Log("PluginFramework", "[GlobalExceptionHandler] ★ UnobservedTask marked as Observed");

        TryIdentifyAndKillCrashedPlugin(ex);
    }

    /// <summary>
    /// Finds the faulting plugin by plain substring search for its assembly name in the stack trace
    /// text. If a plugin's assembly is "Foo.Bar", a stack line "at Foo.Bar.View.Render()" matches.
    /// Only the first match in ActivePlugins order is killed. Nothing is done when the manager does
    /// not exist yet.
    /// </summary>
    private void TryIdentifyAndKillCrashedPlugin(Exception? ex)
    {
        if (ex == null || _pluginManager == null)
        {
            FileLogger.Log("PluginFramework", $"[CrashDetect] Skipping: exNull={ex == null}, pmNull={_pluginManager == null}");
            return;
        }

        try
        {
            var stack = ex.StackTrace ?? "";
            FileLogger.Log("PluginFramework", $"[CrashDetect] Analyzing stack for {_pluginManager.ActivePlugins.Count()} active plugins...");

            foreach (var activePlugin in _pluginManager.ActivePlugins)
            {
                if (activePlugin.Instance == null) continue;

                var pluginAssemblyName = GetPluginAssembly(activePlugin)?.GetName().Name;
                FileLogger.Log("PluginFramework", $"[CrashDetect] Checking plugin: {activePlugin.PluginKey} (asm={pluginAssemblyName})");

                if (!string.IsNullOrEmpty(pluginAssemblyName) && stack.Contains(pluginAssemblyName))
                {
                    FileLogger.Log("PluginFramework", $"[CrashDetect] ★ MATCH: plugin {activePlugin.PluginKey} ({activePlugin.Manifest.Name}) found in crash stack, killing...");
                    // The kill task is discarded rather than awaited, so the exception handler
                    // returns at once.
                    _ = _pluginManager.KillPluginAsync(activePlugin.PluginKey, default);
                    return;
                }
            }

            FileLogger.Log("PluginFramework", "[CrashDetect] No matching plugin found in crash stack");
        }
        catch (Exception innerEx)
        {
            FileLogger.Log("PluginFramework", "[CrashDetect] Analysis failed: " + innerEx.Message);
        }
    }

    /// <summary>
    /// Runs when the plugin manager reports a crash. The toast, the kill and the refresh of menu,
    /// navigation and status bar all happen on the UI thread, so the crashed plugin's entries
    /// disappear from the window.
    /// </summary>
    private async Task HandlePluginCrashAsync(string pluginKey, string pluginName, Exception ex)
    {
        FileLogger.Log("PluginFramework", $"[PluginCrash] ★ Handling crash for {pluginKey} ({pluginName}): {ex.GetType().Name}: {ex.Message}");

        try
        {
            FileLogger.LogException(ex, $"PluginCrash.{pluginKey}");

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    ShowToast($"插件「{pluginName}」崩溃，已自动隔离", "error");

                    if (_pluginManager != null)
                    {
                        await _pluginManager.KillPluginAsync(pluginKey, default);
                    }

                    RefreshPluginMenu();
                    RefreshPluginNav();
                    RefreshPluginStatusBar();

                    FileLogger.Log("PluginFramework", $"[PluginCrash] ★ {pluginKey} handled successfully");
                }
                catch (Exception uiEx)
                {
                    FileLogger.LogException(uiEx, $"PluginCrash.UIHandler");
                    ShowToast($"插件崩溃处理过程中发生错误", "error");
                }
            });
        }
        catch (Exception innerEx)
        {
            FileLogger.LogException(innerEx, "PluginCrash.HandlerFailed");
        }
    }

    /// <summary>
    /// Shows the install validation reason in a warning dialog on the UI thread. If the dialog
    /// cannot be shown, a toast is shown instead.
    /// </summary>
    private async Task HandleInstallValidationFailedAsync(string pluginId, string reason)
    {
        try
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    FileLogger.Log($"PluginInstall", $"[ValidationFailed] 弹框通知用户: {pluginId} - {reason}");

                    await StandardMessageDialog.ShowWarningAsync(
                        this,
                        reason,
                        $"插件安装失败 - {pluginId}");
                }
                catch (Exception dialogEx)
                {
                    FileLogger.LogException(dialogEx, "ValidationFailed.DialogShow");
                    ShowToast("插件安装失败，请查看日志", "error");
                }
            });
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "ValidationFailed.HandlerFailed");
        }
    }

    /// <summary>
    /// Every step is inside one try block, so a failure anywhere ends plugin setup with a single
    /// log line. Plugins are then unavailable, but the window keeps running.
    /// </summary>
    private async void InitializePluginsAsync()
    {
        try
        {
            var logger = Microsoft.Extensions.Logging.Abstractions.NullLogger<PluginManager>.Instance;
            string userDir = LocalUserContext.UserDir;
            Plugins.Market.ServiceConfigs.Load();

            _pluginManager = new PluginManager(logger, userDir);
            _pluginManager.HostAppId = "GardeTro.SimpleDiag";
            // The "v" prefix is stripped, so "v1.2.3" becomes "1.2.3". TrimStart removes every
            // leading 'v', not just one.
            _pluginManager.HostAppVersion = _viewModel.AppVersion.TrimStart('v');

            // The global handlers are registered only after _pluginManager exists, because crash
            // detection checks that field first.
            RegisterGlobalExceptionHandlers();
            // Both event handlers are hooked before Initialize and ScanAsync, so crashes and
            // install failures raised while loading plugins are already handled.
            _pluginManager.PluginCrashed += (pluginKey, pluginName, ex) =>
            {
                _ = HandlePluginCrashAsync(pluginKey, pluginName, ex);
            };

            _pluginManager.InstallValidationFailed += (pluginId, reason) =>
            {
                _ = HandleInstallValidationFailedAsync(pluginId, reason);
            };

            _marketService = new PluginMarketService(Microsoft.Extensions.Logging.Abstractions.NullLogger<PluginMarketService>.Instance, null, "GardeTro.SimpleDiag", null, _pluginManager);

            var dbContext = new Plugins.Framework.PluginDbContext();
            _pluginManager.Initialize(dbContext);
            _navRegistrar = new SimpleNavRegistrar(_viewModel, this);
            var navReg = _navRegistrar;
            _pluginHost = new SimplePluginHost(_pluginManager, logger, navReg, userDir, string.Empty, string.Empty, string.Empty, _fcService, _marketService, _apiClient);
            ((SimplePluginHost)_pluginHost).SetShowViewCallback((Object control, string pageId) =>
            {
                try
                {
                    _viewModel.PluginContent = control;
                    _viewModel.NavigateTo("plugin:" + pageId);
                }
                catch (Exception ex)
                {
                    ShowToast("显示插件视图失败: " + ex.Message, "error");
                    FileLogger.LogException(ex, "ShowPluginViewCallback");
                }
            });
            ((SimplePluginHost)_pluginHost).SetStatusTextCallback((string text) =>
            {
                _viewModel.StatusDynamicInfo = text;
            });
            ((SimplePluginHost)_pluginHost).SetMainWindow(this);

            // HostServices is assigned before ScanAsync, so plugins loaded during the scan can
            // already reach the host.
            _pluginManager.HostServices = _pluginHost;
            _viewModel.PluginManager = _pluginManager;

            string exeDir = System.IO.Path.Combine(userDir, "plugins");
            // CreateDirectory does nothing when the folder already exists, so the scan always gets
            // a valid path.
            Directory.CreateDirectory(exeDir);
            await _pluginManager.ScanAsync(exeDir);

            await AutoInstallSystemPluginsAsync();

            RefreshPluginMenu();
            RefreshPluginNav();
            RefreshPluginStatusBar();

            // This call is not awaited. The method catches its own exceptions, so a failed update
            // check cannot break the setup above it.
            CheckForPluginUpdatesAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Log($"[Plugin] Initialize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Waits 3 seconds after plugin setup, then loads market categories. It returns early if the
    /// market service or view model is null, and any failure is only logged.
    /// </summary>
    private async Task CheckForPluginUpdatesAsync()
    {
        try
        {
            await Task.Delay(3000);
            if (_marketService == null || _viewModel == null) return; // 插件市场服务未启用或 ViewModel 不可用，跳过检测
            await LoadMarketCategoriesAndRefreshAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Log($"[Plugin] 启动时检查插件更新失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Installs packages placed in a SystemPlugins folder next to the executable, then deletes the
    /// folder so the next start finds nothing to install.
    /// </summary>
    private async Task AutoInstallSystemPluginsAsync()
    {
        var systemPluginsDir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "SystemPlugins");
        if (!Directory.Exists(systemPluginsDir))
        {
            return;
        }

        FileLogger.Log("[SystemPlugin] 发现 SystemPlugins 目录，开始安装...");
        // Only .zip and .nupkg files are taken, case-insensitively. "Tools.ZIP" is included and
        // "readme.txt" is ignored.
        var packageFiles = Directory.GetFiles(systemPluginsDir)
            .Where(f => Path.GetExtension(f).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                     || Path.GetExtension(f).Equals(".nupkg", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // With no packages the method returns before the delete step, so the folder and any other
        // files in it are left in place.
        if (packageFiles.Count == 0)
        {
            FileLogger.Log("[SystemPlugin] SystemPlugins 目录为空");
            return;
        }

        foreach (var packageFile in packageFiles)
        {
            try
            {
                FileLogger.Log($"[SystemPlugin] 正在安装: {Path.GetFileName(packageFile)}");
                // The null-forgiving operator is used because this method is called only from
                // InitializePluginsAsync after _pluginManager is set. Each package is installed in
                // its own try, so one failure does not stop the rest.
                bool installed = await _pluginManager!.InstallFromFileAsync(packageFile, default);
                FileLogger.Log($"[SystemPlugin] 安装结果 {Path.GetFileName(packageFile)}: {(installed ? "成功" : "失败")}");
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[SystemPlugin] 处理失败 {Path.GetFileName(packageFile)}: {ex.Message}");
            }
        }

        try
        {
            // The folder is deleted recursively whether or not each install succeeded, so a failed
            // package is not retried on the next start.
            Directory.Delete(systemPluginsDir, true);
            FileLogger.Log("[SystemPlugin] SystemPlugins 目录已删除");
        }
        catch (Exception ex)
        {
            FileLogger.Log($"[SystemPlugin] 删除 SystemPlugins 目录失败: {ex.Message}");
        }
    }
}
