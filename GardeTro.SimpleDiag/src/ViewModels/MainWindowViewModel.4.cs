/*
 * Holds the main window view model's bindable state as backing fields. The CommunityToolkit.Mvvm
 * source generator turns each [ObservableProperty] field into a public property, for example
 * _cpuLoad into CpuLoad, which raises PropertyChanged only when set to a different value. This
 * generation requires the class to be partial. Readings are stored as preformatted strings that
 * start as "—", while the percentage doubles start at 0.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty] private string _selectedConfigTitle = "实时配置";
    [ObservableProperty] private string _voltage = "—";
    [ObservableProperty] private string _current = "—";
    [ObservableProperty] private string _cpuLoad = "—";
    [ObservableProperty] private string _cycleTime = "—";
    [ObservableProperty] private string _rssi = "—";
    [ObservableProperty] private string _roll = "—";
    [ObservableProperty] private string _pitch = "—";
    [ObservableProperty] private string _yaw = "—";
    [ObservableProperty] private string _motor1 = "—";
    [ObservableProperty] private string _motor2 = "—";
    [ObservableProperty] private string _motor3 = "—";
    [ObservableProperty] private string _motor4 = "—";
    [ObservableProperty] private string _throttle = "—";
    /// <summary>
    /// These numeric companions of the motor and throttle strings are separate doubles, so they
    /// start at 0 instead of the "—" placeholder.
    /// </summary>
    [ObservableProperty] private double _motor1Pct;
    [ObservableProperty] private double _motor2Pct;
    [ObservableProperty] private double _motor3Pct;
    [ObservableProperty] private double _motor4Pct;
    [ObservableProperty] private double _throttlePct;
    [ObservableProperty] private string _statusText = "等待连接";
    [ObservableProperty] private string _firmwareInfo = "";
    [ObservableProperty] private string _statusDynamicInfo = "";
    [ObservableProperty] private bool _isWriting;
    [ObservableProperty] private string _writeProgressText = "";
    [ObservableProperty] private double _writeProgressPercent;
    [ObservableProperty] private string _logContent = "";
    [ObservableProperty] private string _toastMessage = "";
    /// <summary>
    /// The toast starts hidden, but its icon and type already hold "✅" and "success".
    /// </summary>
    [ObservableProperty] private bool _showToast;
    [ObservableProperty] private string _toastIcon = "✅";
    [ObservableProperty] private string _toastType = "success";
    /// <summary>
    /// The explicit false is the same as the bool default.
    /// </summary>
    [ObservableProperty] private bool _autoReconnect = false;
    [ObservableProperty] private string _blackboxStatus = "";
    [ObservableProperty] private bool _isBlackboxDownloading;
    [ObservableProperty] private bool _isBlackboxLoading;
    [ObservableProperty] private string _blackboxLoadButtonText = "加载";
    [ObservableProperty] private bool _hasBlackboxData;
}
