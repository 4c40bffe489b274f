/*
 * Holds the editable state of an aircraft form as observable properties, with numeric values such
 * as weight and motor KV kept as text. The toolkit generates public change-notifying properties
 * from the fields. CanSave and HardwareIdDisplay are computed properties, so the change hooks at
 * the end raise their notifications when the fields they read change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// Edit aircraft ViewModel.
/// Holds the drone type, brand and frame name selections.
/// </summary>
public partial class EditAircraftViewModel : ObservableObject
{
    [ObservableProperty]
    private string _aircraftName = "";

    [ObservableProperty]
    private string _hardwareId = "";

    [ObservableProperty]
    private string _firmwareInfo = "";

    [ObservableProperty]
    private string _boardInfo = "";

    [ObservableProperty]
    private string _note = "";

    [ObservableProperty]
    private string _weightText = "";

    [ObservableProperty]
    private string _bladesText = "";

    [ObservableProperty]
    private string _motorKVText = "";

    [ObservableProperty]
    private string _statorSizeText = "";

    [ObservableProperty]
    private string _scoreText = "";

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = "";

    // ── Dropdown data ──────────────────────────────────────────

    [ObservableProperty]
    private ObservableCollection<DroneTypeItem> _droneTypes = [];

    /// <summary>
    /// Selections are nullable because nothing may be chosen yet.
    /// </summary>
    [ObservableProperty]
    private DroneTypeItem? _selectedDroneType;

    [ObservableProperty]
    private ObservableCollection<BrandItem> _brands = [];

    [ObservableProperty]
    private BrandItem? _selectedBrand;

    [ObservableProperty]
    private ObservableCollection<FrameNameItem> _frameNames = [];

    [ObservableProperty]
    private FrameNameItem? _selectedFrameName;

    /// <summary>
    /// Returns HardwareId unchanged unless it is null or empty, so a null value shows as "".
    /// </summary>
    public string HardwareIdDisplay => !string.IsNullOrEmpty(HardwareId) ? HardwareId : "";

    // ── Validation ─────────────────────────────────────────────

    public bool CanSave => !string.IsNullOrWhiteSpace(AircraftName);

    /// <summary>
    /// Without this notification, a control bound to CanSave would not update; for example,
    /// entering "  " keeps CanSave false.
    /// </summary>
    partial void OnAircraftNameChanged(string value) => OnPropertyChanged(nameof(CanSave));
    /// <summary>
    /// HardwareIdDisplay has no backing field, so it needs this notification to refresh.
    /// </summary>
    partial void OnHardwareIdChanged(string value) => OnPropertyChanged(nameof(HardwareIdDisplay));
}
