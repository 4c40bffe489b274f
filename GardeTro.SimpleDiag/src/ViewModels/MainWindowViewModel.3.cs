/*
 * Holds the bindable state of the main window as CommunityToolkit.Mvvm observable properties:
 * connected-craft details, the hangar list, the selected aircraft with its configs and blackbox
 * records, and the visibility flags for those sections. The toolkit's source generator supplies
 * each property's storage and change notification. This part holds no logic, so any derived or
 * display value here is assigned by whoever sets its source value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    #region Properties

    /// <summary>
    /// For each property the generator raises PropertyChanging and PropertyChanged only when the
    /// new value differs from the stored one, so assigning the same string again does not refresh
    /// bindings.
    /// </summary>
    [ObservableProperty]
    public partial string CraftName { get; set; }

    [ObservableProperty]
    public partial string PilotName { get; set; }

    [ObservableProperty]
    public partial string HardwareId { get; set; }

    /// <summary>
    /// Stored apart from HardwareId; setting one leaves the other unchanged.
    /// </summary>
    [ObservableProperty]
    public partial string HardwareIdDisplay { get; set; }

    [ObservableProperty]
    public partial string PortInfo { get; set; }

    [ObservableProperty]
    public partial string BuildInfo { get; set; }

    [ObservableProperty]
    public partial string BoardVersion { get; set; }

    [ObservableProperty]
    public partial string BoardInfoDisplay { get; set; }

    [ObservableProperty]
    public partial string FirmwareVariantDisplay { get; set; }

    /// <summary>
    /// Assigning a new collection notifies through PropertyChanged, while adding or removing items
    /// notifies only through the collection's own CollectionChanged.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<GardeTro.Comm.Client.Data.AircraftRecord> HangarAircrafts { get; set; }

    /// <summary>
    /// Nothing here ties this flag to HangarAircrafts, so it has to be set whenever the list's item
    /// count changes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsHangarEmpty { get; set; }

    [ObservableProperty]
    public partial bool IsCurrentAircraftRegistered { get; set; }

    [ObservableProperty]
    public partial string CurrentAircraftName { get; set; }

    [ObservableProperty]
    public partial bool IsHardwareIdExists { get; set; }

    [ObservableProperty]
    public partial string HangarButtonText { get; set; }

    [ObservableProperty]
    public partial string ReceiverModeDisplay { get; set; }

    [ObservableProperty]
    public partial string ReceiverProtocolDisplay { get; set; }

    [ObservableProperty]
    public partial string ReceiverProtocolSummary { get; set; }

    /// <summary>
    /// Setting this also raises PropertyChanged for IsSelectedAircraftNotVisible, so bindings on
    /// that name re-read it each time this flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedAircraftNotVisible))]
    public partial bool IsSelectedAircraftVisible { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftName { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftHardwareId { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftFirmware { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftBoard { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftFrameName { get; set; }

    [ObservableProperty]
    public partial string SelectedAircraftNotes { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedAircraftConnected { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<GardeTro.Comm.Client.Data.BfConfigRecord> SelectedAircraftConfigs { get; set; }

    /// <summary>
    /// Like IsHangarEmpty, this has to be kept in step with SelectedAircraftConfigs by whoever
    /// changes the list.
    /// </summary>
    [ObservableProperty]
    public partial bool IsConfigListEmpty { get; set; }

    [ObservableProperty]
    public partial bool IsConfigSectionsVisible { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<GardeTro.Comm.Client.Data.BlackBoxRecord> SelectedConfigBlackboxes { get; set; }

    /// <summary>
    /// Has to be updated together with SelectedConfigBlackboxes, because nothing here derives it
    /// from that list.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBlackboxListEmpty { get; set; }

    [ObservableProperty]
    public partial bool IsBlackboxSectionsVisible { get; set; }

    #endregion
}
