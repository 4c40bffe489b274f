/*
 * Partial-method hooks that keep other view-model state consistent after generated observable
 * properties change. Each motor value is written into its slot of the backing array. Changing the
 * file list updates the selected-file count. Choosing an aircraft copies its id and reloads its
 * configurations.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeTro.Comm.Client.Data;
using GardeTro.Comm.Client.Dataflash;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>同步更新数组（UI使用对象数组，保存命令仍用数组）</summary>
    partial void OnMotor1IntChanged(int value) { _motorOutputArray![0] = value; OnPropertyChanged(nameof(MotorOutputArray)); }
    /// <summary>
    /// Writing an array element raises no notification on its own, so MotorOutputArray is announced
    /// explicitly; indices 0 to 3 match motors 1 to 4.
    /// </summary>
    partial void OnMotor2IntChanged(int value) { _motorOutputArray![1] = value; OnPropertyChanged(nameof(MotorOutputArray)); }
    partial void OnMotor3IntChanged(int value) { _motorOutputArray![2] = value; OnPropertyChanged(nameof(MotorOutputArray)); }
    partial void OnMotor4IntChanged(int value) { _motorOutputArray![3] = value; OnPropertyChanged(nameof(MotorOutputArray)); }

    partial void OnDataflashFilesChanged(ObservableCollection<DataflashFileInfo> value) => UpdateSelectedFileCount();

    /// <summary>
    /// SelectedAircraftId becomes null when the selection is cleared, and LoadConfigsForAircraft
    /// still receives the null.
    /// </summary>
    partial void OnSelectedAircraftChanged(AircraftRecord? value)
    {
        SelectedAircraftId = value?.AircraftId;
        LoadConfigsForAircraft(value);
    }

}
