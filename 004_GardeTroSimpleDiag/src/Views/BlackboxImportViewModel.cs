using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.Comm.Client.Dataflash;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace GardeTro.SimpleDiag.Views
{
    public partial class BlackboxImportViewModel : ObservableObject
    {
        /// <summary>
        /// Steps are numbered 1 to 4. A value outside that range leaves every IsStepN false.
        /// </summary>
        [ObservablePropertyAttribute]
        private int _step = 1;

        [ObservablePropertyAttribute]
        private ObservableCollection<DataflashFileInfo> _dataflashFiles = new();

        [ObservablePropertyAttribute]
        private int _selectedFileCount;

        [ObservablePropertyAttribute]
        private ObservableCollection<AircraftRecord> _aircraftList = new();

        [ObservablePropertyAttribute]
        private AircraftRecord? _selectedAircraft;

        [ObservablePropertyAttribute]
        private ObservableCollection<BfConfigRecord> _configList = new();

        [ObservablePropertyAttribute]
        private BfConfigRecord? _selectedConfig;

        [ObservablePropertyAttribute]
        private bool _isImporting;

        [ObservablePropertyAttribute]
        private string _importProgress = "";

        [ObservablePropertyAttribute]
        private string _errorMessage = "";

        [ObservablePropertyAttribute]
        private bool _isAircraftEmpty;

        [ObservablePropertyAttribute]
        private bool _importDone;

        /// <summary>
        /// Computed from IsImporting and ImportDone, and refreshed only by their change handlers
        /// below. It stays false once ImportDone is set, until ImportDone is reset.
        /// </summary>
        public bool CanStartImport => !IsImporting && !ImportDone;

        public bool IsStep1 => Step == 1;
        public bool IsStep2 => Step == 2;
        public bool IsStep3 => Step == 3;
        public bool IsStep4 => Step == 4;
        public bool IsLastStep => Step == 4;

        /// <summary>
        /// The &gt;= test keeps finished steps lit, so Step 3 highlights circles 1 to 3 and leaves
        /// circle 4 inactive. Number text on a lit circle uses ActiveCircleFg (black) so it reads
        /// against the cyan fill.
        /// </summary>
        public Avalonia.Media.ISolidColorBrush Step1CircleBrush => Step >= 1 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step1TextBrush => Step >= 1 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step2CircleBrush => Step >= 2 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step2TextBrush => Step >= 2 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step3CircleBrush => Step >= 3 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step3TextBrush => Step >= 3 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step4CircleBrush => Step >= 4 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step4TextBrush => Step >= 4 ? ActiveCircleFg : InactiveText;

        /// <summary>
        /// Static, so all instances share these brushes.
        /// </summary>
        private static readonly Avalonia.Media.ISolidColorBrush ActiveCircle = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0xD4, 0xFF));
        private static readonly Avalonia.Media.ISolidColorBrush ActiveText = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0xD4, 0xFF));
        private static readonly Avalonia.Media.ISolidColorBrush InactiveCircle = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x21, 0x26, 0x2D));
        private static readonly Avalonia.Media.ISolidColorBrush InactiveText = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x8B, 0x94, 0x9E));
        private static readonly Avalonia.Media.ISolidColorBrush ActiveCircleFg = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0x00, 0x00));

        /// <summary>
        /// Toggling an item's IsSelected does not update this count, so call this after each
        /// selection change. An empty list gives 0.
        /// </summary>
        public void UpdateSelectedFileCount()
        {
            SelectedFileCount = DataflashFiles.Count(f => f.IsSelected);
        }

        /// <summary>
        /// Every IsStepN, IsLastStep and step brush is computed from Step and has no backing field,
        /// so bindings refresh only because of these notifications. Any new Step-derived property
        /// needs its own line here. Any step change also clears the error from the previous step.
        /// </summary>
        partial void OnStepChanged(int value)
        {
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsStep3));
            OnPropertyChanged(nameof(IsStep4));
            OnPropertyChanged(nameof(IsLastStep));
            ErrorMessage = "";
            OnPropertyChanged(nameof(Step1CircleBrush));
            OnPropertyChanged(nameof(Step1TextBrush));
            OnPropertyChanged(nameof(Step2CircleBrush));
            OnPropertyChanged(nameof(Step2TextBrush));
            OnPropertyChanged(nameof(Step3CircleBrush));
            OnPropertyChanged(nameof(Step3TextBrush));
            OnPropertyChanged(nameof(Step4CircleBrush));
            OnPropertyChanged(nameof(Step4TextBrush));
        }

        partial void OnIsImportingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanStartImport));
        }

        partial void OnImportDoneChanged(bool value)
        {
            OnPropertyChanged(nameof(CanStartImport));
        }
    }
}
