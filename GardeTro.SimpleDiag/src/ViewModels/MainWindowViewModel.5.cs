/*
 * Holds bindable display state as text summaries with "-" placeholders, per-reading strings, and
 * numeric angle and stick values. The CommunityToolkit generator turns each [ObservableProperty]
 * field into a public property that raises change notifications, so bound views update when values
 * are assigned through those properties.
 */
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using System.Text.Json;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Starts null, so bound text shows nothing until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private string _hoveredFrameData;

    [ObservableProperty]
    private string _currentCursorTime;

    /// <summary>
    /// Summary strings start as "-" so the view shows a placeholder before any value arrives;
    /// setting the field directly skips PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private string _blackboxLogCount = "-";

    [ObservableProperty]
    private string _blackboxDataCount = "-";

    [ObservableProperty]
    private string _blackboxDuration = "-";

    [ObservableProperty]
    private string _blackboxCraftName = "-";

    [ObservableProperty]
    private string _blackboxFirmware = "-";

    [ObservableProperty]
    private string _blackboxStartTime = "-";

    [ObservableProperty]
    private string _blackboxPreview = "-";

    [ObservableProperty]
    private string _blackboxFlightTime = "-";

    [ObservableProperty]
    private string _blackboxMaxSpeed = "-";

    [ObservableProperty]
    private string _blackboxMaxG = "-";

    /// <summary>
    /// These readings start null, unlike the "-" summaries above, so bound text stays empty until
    /// set.
    /// </summary>
    [ObservableProperty] private string _bbVoltage;
    [ObservableProperty] private string _bbCurrent;
    [ObservableProperty] private string _bbRollRate;
    [ObservableProperty] private string _bbPitchRate;
    [ObservableProperty] private string _bbYawRate;
    [ObservableProperty] private string _bbAccX;
    [ObservableProperty] private string _bbAccY;
    [ObservableProperty] private string _bbAccZ;
    [ObservableProperty] private string _bbGyroX;
    [ObservableProperty] private string _bbGyroY;
    [ObservableProperty] private string _bbGyroZ;
    [ObservableProperty] private string _bbGPSAlt;
    [ObservableProperty] private string _bbGPSLat;
    [ObservableProperty] private string _bbGPSLon;
    [ObservableProperty] private string _bbSpeed;
    [ObservableProperty] private string _bbGForce;
    /// <summary>
    /// Doubles default to 0, so bound controls start at zero.
    /// </summary>
    [ObservableProperty] private double _bbRollAngle;
    [ObservableProperty] private double _bbPitchAngle;
    [ObservableProperty] private double _bbYawAngle;
    [ObservableProperty] private double _rcRoll;
    [ObservableProperty] private double _rcPitch;
    [ObservableProperty] private double _rcYaw;
    [ObservableProperty] private double _rcThrottle;
}
