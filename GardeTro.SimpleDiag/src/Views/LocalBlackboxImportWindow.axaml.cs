/*
 * Keeps the state of a two-step import view (file details, aircraft and config lists with their
 * selections, an error text); changing the step refreshes the step flags and clears the error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using GardeTro.Comm.Client.Data;

namespace GardeTro.SimpleDiag.Views;

public partial class LocalBlackboxImportViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 1, so the view opens with IsStep1 true and IsStep2 false.
    /// </summary>
    [ObservableProperty] private int _step = 1;
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _fileSize = "";
    [ObservableProperty] private string _fileFormat = "";
    [ObservableProperty] private ObservableCollection<AircraftRecord> _aircraftList = new();
    [ObservableProperty] private AircraftRecord? _selectedAircraft;
    [ObservableProperty] private ObservableCollection<BfConfigRecord> _configList = new();
    [ObservableProperty] private BfConfigRecord? _selectedConfig;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isAircraftEmpty;

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;

    /// <summary>
    /// IsStep1 and IsStep2 are computed from Step and get no generated notifications, so they are
    /// raised here after each step change.
    /// </summary>
    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        ErrorMessage = "";
    }
}
