/*
 * Holds bindable state for the main window as one part of a partial view model. This covers page
 * switching, the plugin market panel, four motor integers, a dataflash import dialog with aircraft
 * and config selection, and on/off switches for chart channels. Each field carries the toolkit's
 * ObservableProperty attribute, so a source generator creates a public property per field, named
 * without the underscore and capitalized, that raises PropertyChanged when set.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm.Client.Dataflash;
using GardeTro.Comm.Client.Data;
using GardeTro.UI;
using GardeTro.UI.Commands;
using GardeTro.UI.ViewModels;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Plugins;
using GardeTro.SimpleDiag;
using GardeTro.SimpleDiag.Views;
using GardeTro.Plugins.Market;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    // === 页面控制属性 ===
    [ObservableProperty]
    private bool _isPagePluginContent = false;

    /// <summary>
    /// Typed as object, so content of any type can be assigned here.
    /// </summary>
    [ObservableProperty]
    private object? _pluginContent = null;

    // === 插件市场面板属性 ===
    [ObservableProperty]
    private ObservableCollection<MarketPluginItem> _marketPluginList = [];

    [ObservableProperty]
    private bool _isMarketLoading = false;

    [ObservableProperty]
    private bool _isMarketError = false;
 
    /// <summary>
    /// All four motor values start at zero and surface as Motor1Int through Motor4Int.
    /// </summary>
    [ObservableProperty]
    private int _motor1Int = 0;

    [ObservableProperty]
    private int _motor2Int = 0;

    [ObservableProperty]
    private int _motor3Int = 0;

    [ObservableProperty]
    private int _motor4Int = 0;

    [ObservableProperty]
    private bool _showImportDialog = false;

    /// <summary>
    /// These collections start empty rather than null, so enumerating them before anything is
    /// loaded yields zero items.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DataflashFileInfo> _dataflashFiles = [];

    [ObservableProperty]
    private ObservableCollection<AircraftRecord> _aircraftList = [];

    [ObservableProperty]
    private ObservableCollection<BfConfigRecord> _configList = [];

    [ObservableProperty]
    private string _selectedAircraftId = string.Empty;

    [ObservableProperty]
    private string _selectedConfigId = string.Empty;

    /// <summary>
    /// The record selections are nullable while the Id strings start empty, so code reading them
    /// must handle null before a record is chosen.
    /// </summary>
    [ObservableProperty]
    private AircraftRecord ? _selectedAircraft;

    [ObservableProperty]
    private BfConfigRecord ? _selectedConfig;

    [ObservableProperty]
    private bool _isImporting = false;

    [ObservableProperty]
    private String _importProgress = string.Empty;

    [ObservableProperty]
    private int _selectedFileCount = 0;

    // 通道可视化开关
    [ObservableProperty]
    private bool _showRollRate = true;

    [ObservableProperty]
    private bool _showPitchRate = true;

    [ObservableProperty]
    private bool _showYawRate = true;

    [ObservableProperty]
    private bool _showThrottle = true;

    [ObservableProperty]
    private bool _showSpeed = true;

    /// <summary>
    /// From here to the end, each channel switch starts off, while the five above start on.
    /// </summary>
    [ObservableProperty]
    private bool _showGyro = false;

    [ObservableProperty]
    private bool _showGForce = false;

    [ObservableProperty]
    private bool _showRoll = false;

    [ObservableProperty]
    private bool _showPitchAngle = false;

    [ObservableProperty]
    private bool _showYawAngle = false;

    [ObservableProperty]
    private bool _showRcRoll = false;

    [ObservableProperty]
    private bool _showRcPitch = false;

    [ObservableProperty]
    private bool _showRcYaw = false;

    [ObservableProperty]
    private bool _showRcThrottle = false;

    [ObservableProperty]
    private bool _showVoltage = false;

    /// <summary>
    /// Writing through the generated property notifies bindings; assigning the field directly does
    /// not.
    /// </summary>
    [ObservableProperty]
    private bool _showCurrent = false;
}
