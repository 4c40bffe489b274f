/*
 * Holds the bindable state of the main diagnostic window: the sidebar menus, runtime product and
 * version text, the device identifier, and the fields behind the connection, hangar, black box,
 * plugin and market pages. Each [ObservableProperty] field becomes a generated public property
 * that raises PropertyChanged when its value changes, which is why the class is partial and
 * derives from ObservableObject. The constructor builds the menus, reads assembly metadata, takes
 * the client identifier and then loads the system configuration. Once loading is done, a
 * PropertyChanged handler writes each change of AutoReconnect back into that configuration and
 * saves it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.Comm.Client.Dataflash;
using GardeTro.Plugins.Market;
using GardeTro.Plugins.Framework;
using Microsoft.Win32;

namespace GardeTro.SimpleDiag.ViewModels;

/// <summary>
/// 主窗口 ViewModel — MVVM 架构
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    #region Observable Properties

    /// <summary>
    /// Holds the identifier of the active page; the starting value "connection" matches the Id of
    /// the first sidebar entry, so that entry's page is the first one shown.
    /// </summary>
    [ObservableProperty] private string _currentPage = "connection";
    [ObservableProperty] private bool _isSidebarCollapsed;
    [ObservableProperty] private bool _isPluginsExpanded;

    /// <summary>已安装插件管理列表（禁用/启用）</summary>
    [ObservableProperty] private ObservableCollection<PluginManageItem> _pluginManageList = [];

    /// <summary>是否有已安装的外部插件</summary>
    [ObservableProperty] private bool _hasInstalledPlugins;

    /// <summary>插件管理操作中（防止重复点击）</summary>
    [ObservableProperty] private bool _isPluginManaging;

    /// <summary>插件管理状态提示</summary>
    [ObservableProperty] private string _pluginManageStatus = "加载中...";

    /// <summary>侧边栏菜单项</summary>
    public List<GardeTro.UI.Controls.NavMenuItem> SidebarItems { get; }

    /// <summary>侧边栏底部菜单项</summary>
    public List<GardeTro.UI.Controls.NavMenuItem> SidebarFooterItems { get; }

    /// <summary>运行时产品名称（来自 AssemblyProduct）</summary>
    public string AppDisplayName { get; }
    /// <summary>运行时版本号字符串（来自 AssemblyInformationalVersion，如 "v1.0.0"）</summary>
    public string AppVersion { get; }
    /// <summary>运行时版权信息（来自 AssemblyCopyright）</summary>
    public string AppCopyright { get; }
    /// <summary>运行时产品描述（来自 AssemblyDescription）</summary>
    public string AppDescription { get; }
    /// <summary>当前设备 UUID（客户端稳定标识）</summary>
    public string DeviceId { get; }

    /// <summary>
    /// Starts as a default instance so the field is never null before LoadSysConfig replaces it
    /// with the loaded configuration.
    /// </summary>
    private SysConfig _sysConfig = new();

    /// <summary>插件管理器</summary>
    public PluginManager? PluginManager { get; set; }

    /// <summary>
    /// Steps run in a fixed order: menus, assembly metadata, device identifier, and finally the
    /// configuration load, which overwrites the AutoReconnect default of true.
    /// </summary>
    public MainWindowViewModel()
    {
        // Entries are matched by their string Id; the separator entry has no Id, and "plugins"
        // starts collapsed through IsExpanded = false.
        SidebarItems =
        [
            new() { Id = "connection", Icon = "🔌", Label = "连接" },
            new() { Id = "myhangar", Icon = "🛩", Label = "我的机库" },
            new() { Id = "blackbox", Icon = "📦", Label = "黑盒子" },
            new() { IsSeparator = true },
            new() { Id = "plugins", Icon = "💼", Label = "扩展功能", IsExpanded = false },
            new() { Id = "knowledgebase", Icon = "📚", Label = "知识库"},
            new() { Id = "cli_tool_box", Icon = "🔧", Label = "CLI写入"},
            new() { Id = "log", Icon = "📜", Label = "日志"},
        ];
        // Settings sits in a separate list so it can be bound apart from the main entries.
        SidebarFooterItems =
        [
            new() { Id = "settings", Icon = "⚙", Label = "设置" },
        ];

        #region 运行时程序信息

        // Reads metadata from the assembly that contains this view model, not from whichever
        // assembly made the call.
        var asm = Assembly.GetExecutingAssembly();
        // Falls back in order: the product attribute, then the assembly's simple name, then the
        // literal "SimpleDiag".
        AppDisplayName = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product
                         ?? asm.GetName().Name ?? "SimpleDiag";
        AppVersion = "v" + (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                           ?? asm.GetName().Version?.ToString(3) ?? "0.0.0");
        // An empty string, not null, when the attribute is absent, so bindings always receive a
        // string.
        AppCopyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        AppDescription = asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

        #endregion

        #region 设备信息

        // The "D" format gives 32 hex digits in hyphenated 8-4-4-4-12 groups.
        DeviceId = LocalUserContext.ClientId.ToString("D");

        #endregion

        // Runs after every other constructor step, so the configured AutoReconnect value replaces
        // the field default.
        LoadSysConfig();
    }

    /// <summary>
    /// Public, so it can be called again after construction to reload the configuration from
    /// storage.
    /// </summary>
    public void LoadSysConfig()
    {
        // Replaces the whole configuration object; the handler below reads _sysConfig when it
        // runs, so it writes into this newly loaded instance.
        _sysConfig = SysConfig.Load();
        // Set before the handler below is attached, so this handler does not save the value it has
        // just read.
        AutoReconnect = _sysConfig.AutoReconnect;
        // Subscribes to this view model's own change notifications and uses them as the single
        // place where AutoReconnect is persisted.
        PropertyChanged += (_, e) =>
        {
            // Filters on the generated property's name; changes to any other property are ignored
            // here.
            if (e.PropertyName == nameof(AutoReconnect))
            {
                // Copies the new value into the configuration before saving, so the saved file
                // reflects the toggle that was just made.
                _sysConfig.AutoReconnect = AutoReconnect;
                // Saves on every change, so each toggle writes the configuration once.
                _sysConfig.Save();
            }
        };
    }

    // 连接状态
    [ObservableProperty] private bool _isConnected;
    /// <summary>
    /// Connection text fields start in their disconnected wording until a connection updates them.
    /// </summary>
    [ObservableProperty] private string _connectionStatus = "未连接";
    [ObservableProperty] private string _connectButtonText = "连接";
    /// <summary>
    /// The brush is built from the hex string once, when the instance is created.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _statusColor = new(Color.Parse("#ff4757"));
    /// <summary>
    /// Collection of port names for the picker; SelectedPort stays null until a port is chosen.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _availablePorts = [];
    [ObservableProperty] private string? _selectedPort;
    /// <summary>
    /// Starts as true but is overwritten by LoadSysConfig in the constructor.
    /// </summary>
    [ObservableProperty] private bool _autoReconnect = true;

    // 固件信息
    [ObservableProperty] private string _firmwareVariant = "--";
    /// <summary>
    /// Firmware and board fields start as "--" or empty until values are assigned.
    /// </summary>
    [ObservableProperty] private string _firmwareVersion = "--";
    [ObservableProperty] private string _boardName = "--";
    [ObservableProperty] private string _fullBoardName = "";
    [ObservableProperty] private string _mcuType = "";
    [ObservableProperty] private string _craftName = "--";
    [ObservableProperty] private string _pilotName = "--";
    [ObservableProperty] private string _hardwareId = "";
    /// <summary>
    /// Kept apart from HardwareId so the display text can differ from the raw value.
    /// </summary>
    [ObservableProperty] private string _hardwareIdDisplay = "";
    [ObservableProperty] private string _portInfo = "";
    [ObservableProperty] private string _buildInfo = "--";
    /// <summary>
    /// Stored as the text "0", not as a number.
    /// </summary>
    [ObservableProperty] private string _boardVersion = "0";

    // 顶栏硬件信息卡片格式化显示
    [ObservableProperty] private string _boardInfoDisplay = "--";
    [ObservableProperty] private string _firmwareVariantDisplay = "--";

    // 机库页
    [ObservableProperty] private ObservableCollection<AircraftRecord> _hangarAircrafts = [];
    /// <summary>
    /// Starts true to match the empty HangarAircrafts collection it sits beside.
    /// </summary>
    [ObservableProperty] private bool _isHangarEmpty = true;
    [ObservableProperty] private bool _isCurrentAircraftRegistered;
    [ObservableProperty] private string _currentAircraftName = "";
    [ObservableProperty] private bool _isHardwareIdExists;
    /// <summary>
    /// Button caption text bound directly by the view.
    /// </summary>
    [ObservableProperty] private string _hangarButtonText = "➕ 新增飞机";

    // 接收机与 RC 链路检测
    [ObservableProperty] private string _receiverModeDisplay = "未检测";
    /// <summary>
    /// Both receiver fields start at the same "not detected" wording; the summary starts empty.
    /// </summary>
    [ObservableProperty] private string _receiverProtocolDisplay = "未检测";
    [ObservableProperty] private string _receiverProtocolSummary = "";

    // 飞机详情
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSelectedAircraftNotVisible))]
    private bool _isSelectedAircraftVisible;
    /// <summary>
    /// Details of the selected aircraft shown in the detail panel, each starting as an empty
    /// string.
    /// </summary>
    [ObservableProperty] private string _selectedAircraftName = "";
    [ObservableProperty] private string _selectedAircraftHardwareId = "";
    [ObservableProperty] private string _selectedAircraftFirmware = "";
    [ObservableProperty] private string _selectedAircraftBoard = "";
    [ObservableProperty] private string _selectedAircraftFrameName = "";
    [ObservableProperty] private string _selectedAircraftNotes = "";
    [ObservableProperty] private bool _isSelectedAircraftConnected;

    // BF Config
    [ObservableProperty] private ObservableCollection<BfConfigRecord> _selectedAircraftConfigs = [];
    /// <summary>
    /// Starts true, matching the empty config collection above.
    /// </summary>
    [ObservableProperty] private bool _isConfigListEmpty = true;
    [ObservableProperty] private bool _isConfigSectionsVisible;
    [ObservableProperty] private ObservableCollection<BlackBoxRecord> _selectedConfigBlackboxes = [];
    /// <summary>
    /// Starts true, matching the empty black box collection above.
    /// </summary>
    [ObservableProperty] private bool _isBlackboxListEmpty = true;
    [ObservableProperty] private bool _isBlackboxSectionsVisible;
    [ObservableProperty] private string _selectedConfigTitle = "";

    // 无人机状态
    [ObservableProperty] private string _voltage = "--";
    /// <summary>
    /// Live telemetry fields are display strings with "--" or "0°" placeholders until data arrives.
    /// </summary>
    [ObservableProperty] private string _current = "--";
    [ObservableProperty] private string _cpuLoad = "--";
    [ObservableProperty] private string _cycleTime = "--";
    [ObservableProperty] private string _rssi = "--";
    [ObservableProperty] private string _roll = "0°";
    [ObservableProperty] private string _pitch = "0°";
    [ObservableProperty] private string _yaw = "0°";
    /// <summary>
    /// Motor and throttle texts start at "1000", while the percentage fields below start at 0.
    /// </summary>
    [ObservableProperty] private string _motor1 = "1000";
    [ObservableProperty] private string _motor2 = "1000";
    [ObservableProperty] private string _motor3 = "1000";
    [ObservableProperty] private string _motor4 = "1000";
    [ObservableProperty] private string _throttle = "1000";
    [ObservableProperty] private double _motor1Pct;
    [ObservableProperty] private double _motor2Pct;
    [ObservableProperty] private double _motor3Pct;
    [ObservableProperty] private double _motor4Pct;
    [ObservableProperty] private double _throttlePct;

    // 连接状态（底部栏）
    [ObservableProperty] private string _statusText = "状态: 未连接";
    /// <summary>
    /// Bottom status bar texts include their label prefix inside the value.
    /// </summary>
    [ObservableProperty] private string _firmwareInfo = "固件: --";
    [ObservableProperty] private string _statusDynamicInfo = "";

    // 写入
    [ObservableProperty] private bool _isWriting;
    [ObservableProperty] private string _writeProgressText = "";
    /// <summary>
    /// Write progress is kept both as text and as a numeric percentage for a progress bar.
    /// </summary>
    [ObservableProperty] private double _writeProgressPercent;
    [ObservableProperty] private string _logContent = "";

    // Toast
    [ObservableProperty] private string _toastMessage = "";
    /// <summary>
    /// ShowToast toggles visibility, and ToastType holds a string kind whose default is "info".
    /// </summary>
    [ObservableProperty] private bool _showToast;
    [ObservableProperty] private string _toastIcon = "ℹ";
    [ObservableProperty] private string _toastType = "info";

    // 黑盒页
    [ObservableProperty] private string _blackboxStatus = "等待操作...";
    /// <summary>
    /// Separate flags track downloading and loading, so each state can be bound on its own.
    /// </summary>
    [ObservableProperty] private bool _isBlackboxDownloading;
    [ObservableProperty] private bool _isBlackboxLoading;
    [ObservableProperty] private string _blackboxLoadButtonText = "选择黑盒日志文件";
    [ObservableProperty] private bool _hasBlackboxData;
    [ObservableProperty] private string _blackboxLogCount = "0";
    [ObservableProperty] private string _blackboxDataCount = "0";
    /// <summary>
    /// Time placeholders use the hours:minutes:seconds.milliseconds shape.
    /// </summary>
    [ObservableProperty] private string _blackboxDuration = "--:--:--.---";
    [ObservableProperty] private string _blackboxCraftName = "--";
    [ObservableProperty] private string _blackboxFirmware = "--";
    [ObservableProperty] private string _blackboxStartTime = "--";
    [ObservableProperty] private string _blackboxPreview = "";

    // 黑盒飞行分析摘要
    [ObservableProperty] private string _blackboxFlightTime = "--:--:--.---";
    /// <summary>
    /// Unit suffixes are part of the placeholder strings.
    /// </summary>
    [ObservableProperty] private string _blackboxMaxSpeed = "-- m/s";
    [ObservableProperty] private string _blackboxMaxG = "-- G";

    // 进度条-游标显示
    [ObservableProperty] private string _hoveredFrameData = "";
    /// <summary>
    /// Cursor time uses the same placeholder shape as the duration fields.
    /// </summary>
    [ObservableProperty] private string _currentCursorTime = "--:--:--.---";
    // 当前位置飞行数据
    [ObservableProperty] private string _bbVoltage = "--";
    /// <summary>
    /// Black box values at the cursor are kept as display strings, not numbers.
    /// </summary>
    [ObservableProperty] private string _bbCurrent = "--";
    // 姿态速率
    [ObservableProperty] private string _bbRollRate = "--";
    [ObservableProperty] private string _bbPitchRate = "--";
    [ObservableProperty] private string _bbYawRate = "--";
    // 加速度
    [ObservableProperty] private string _bbAccX = "--";
    [ObservableProperty] private string _bbAccY = "--";
    [ObservableProperty] private string _bbAccZ = "--";
    // 陀螺仪
    [ObservableProperty] private string _bbGyroX = "--";
    [ObservableProperty] private string _bbGyroY = "--";
    [ObservableProperty] private string _bbGyroZ = "--";
    // GPS
    [ObservableProperty] private string _bbGPSAlt = "--";
    [ObservableProperty] private string _bbGPSLat = "--";
    [ObservableProperty] private string _bbGPSLon = "--";
    // 计算指标
    [ObservableProperty] private string _bbSpeed = "--";
    [ObservableProperty] private string _bbGForce = "--";
    // 姿态角
    [ObservableProperty] private double _bbRollAngle;
    [ObservableProperty] private double _bbPitchAngle;
    [ObservableProperty] private double _bbYawAngle;
    // 摇杆输入
    [ObservableProperty] private double _rcRoll = 1500;
    [ObservableProperty] private double _rcPitch = 1500;
    [ObservableProperty] private double _rcYaw = 1500;
    [ObservableProperty] private double _rcThrottle = 1000;
    // 电机输出
    [ObservableProperty] private int _motor1Int = 1000;
    [ObservableProperty] private int _motor2Int = 1000;
    [ObservableProperty] private int _motor3Int = 1000;
    [ObservableProperty] private int _motor4Int = 1000;
    /// <summary>
    /// A plain array that raises no change notifications; its four entries start at the same 1000
    /// as Motor1Int to Motor4Int.
    /// </summary>
    private int[] _motorOutputArray = [1000, 1000, 1000, 1000];

    [ObservableProperty] private bool _showImportDialog;

    /// <summary>
    /// Collection of DataflashFileInfo entries.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DataflashFileInfo> _dataflashFiles = [];

    // 机库页 — 索引选择
    [ObservableProperty] private ObservableCollection<AircraftRecord> _aircraftList = [];
    [ObservableProperty] private ObservableCollection<BfConfigRecord> _configList = [];
    /// <summary>
    /// Aircraft and config selection is held both as string ids and as record objects.
    /// </summary>
    [ObservableProperty] private string? _selectedAircraftId;
    [ObservableProperty] private string? _selectedConfigId;
    [ObservableProperty] private AircraftRecord? _selectedAircraft;
    [ObservableProperty] private BfConfigRecord? _selectedConfig;
    [ObservableProperty] private bool _isImporting;
    [ObservableProperty] private string _importProgress = "";
    /// <summary>
    /// An int counter that starts at 0.
    /// </summary>
    [ObservableProperty] private int _selectedFileCount;

    /// <summary>
    /// Chart series toggles start off, except throttle and the four stick inputs, which start on.
    /// </summary>
    [ObservableProperty] private bool _showRollRate;
    [ObservableProperty] private bool _showPitchRate;
    [ObservableProperty] private bool _showYawRate;
    [ObservableProperty] private bool _showThrottle = true;
    [ObservableProperty] private bool _showSpeed;
    [ObservableProperty] private bool _showGyro;
    [ObservableProperty] private bool _showGForce;
    [ObservableProperty] private bool _showRoll;
    [ObservableProperty] private bool _showPitchAngle;
    [ObservableProperty] private bool _showYawAngle;
    [ObservableProperty] private bool _showRcRoll = true;
    [ObservableProperty] private bool _showRcPitch = true;
    [ObservableProperty] private bool _showRcYaw = true;
    [ObservableProperty] private bool _showRcThrottle = true;
    [ObservableProperty] private bool _showVoltage;
    [ObservableProperty] private bool _showCurrent;

    /// <summary>
    /// Flags whether the page area hosts plugin content, and PluginContent holds that content as an
    /// untyped object.
    /// </summary>
    [ObservableProperty] private bool _isPagePluginContent;
    [ObservableProperty] private object? _pluginContent;

    #endregion

    #region 市场子页面（上下文切换）

    /// <summary>市场表格列表</summary>
    [ObservableProperty] private ObservableCollection<MarketPluginItem> _marketPluginList = [];

    /// <summary>市场是否正在加载</summary>
    [ObservableProperty] private bool _isMarketLoading;

    /// <summary>市场是否加载出错</summary>
    [ObservableProperty] private bool _isMarketError;

    /// <summary>市场列表是否为空</summary>
    [ObservableProperty] private bool _isMarketEmpty;

    /// <summary>市场状态文字</summary>
    [ObservableProperty] private string _marketStatus = "点击刷新获取最新插件列表";

    /// <summary>市场错误信息</summary>
    [ObservableProperty] private string _marketErrorMessage = "";

    /// <summary>市场显示的服务器地址</summary>
    [ObservableProperty] private string _marketServerUrl = "";

    /// <summary>当前选中的分类（null = 全部）</summary>
    [ObservableProperty] private CategoryInfo? _selectedCategory;

    /// <summary>是否只显示官方插件</summary>
    [ObservableProperty] private bool _officialOnly;

    /// <summary>分类 ID → 显示名称 映射</summary>
    private IReadOnlyDictionary<string, string> _categoryDisplayNames = new Dictionary<string, string>();

    #endregion
}
