/*
 * Runs a four-step import wizard for dataflash files. It holds the current step, the file list
 * with selection flags, the aircraft and config lists, and the import status as observable
 * properties. Changing the step or either import flag runs a hook that raises change notifications
 * for the computed properties built on them. Choosing an aircraft reloads that aircraft's configs.
 * ImportAsync then passes each selected file to MainWindow.ImportBlackboxFileAsync and writes a
 * tally of the results into ImportProgress.
 */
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
        /// Current wizard step. The computed properties below treat 1 to 4 as the steps, and every
        /// change runs OnStepChanged.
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
        /// This turns false while an import runs. It stays false once ImportDone is set, because
        /// nothing in this class clears ImportDone.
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
        /// against the cyan fill; a reached step's label, on the dark background, uses ActiveText.
        /// </summary>
        public Avalonia.Media.ISolidColorBrush Step1CircleBrush => Step >= 1 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step1TextBrush => Step >= 1 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step2CircleBrush => Step >= 2 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step2TextBrush => Step >= 2 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step3CircleBrush => Step >= 3 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step3TextBrush => Step >= 3 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step4CircleBrush => Step >= 4 ? ActiveCircle : InactiveCircle;
        public Avalonia.Media.ISolidColorBrush Step4TextBrush => Step >= 4 ? ActiveCircleFg : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step1LabelBrush => Step >= 1 ? ActiveText : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step2LabelBrush => Step >= 2 ? ActiveText : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step3LabelBrush => Step >= 3 ? ActiveText : InactiveText;
        public Avalonia.Media.ISolidColorBrush Step4LabelBrush => Step >= 4 ? ActiveText : InactiveText;

        private static readonly Avalonia.Media.ISolidColorBrush ActiveCircle = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0xD4, 0xFF));
        private static readonly Avalonia.Media.ISolidColorBrush ActiveText = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0xD4, 0xFF));
        private static readonly Avalonia.Media.ISolidColorBrush InactiveCircle = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x21, 0x26, 0x2D));
        private static readonly Avalonia.Media.ISolidColorBrush InactiveText = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x8B, 0x94, 0x9E));
        private static readonly Avalonia.Media.ISolidColorBrush ActiveCircleFg = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x00, 0x00, 0x00));

        /// <summary>
        /// The count is rebuilt from the whole list instead of tracking each toggle. Nothing here
        /// watches IsSelected, so the count only changes when this method is called.
        /// </summary>
        public void UpdateSelectedFileCount()
        {
            SelectedFileCount = DataflashFiles.Count(f => f.IsSelected);
        }

        /// <summary>
        /// The step-based properties have no backing fields. The view only sees their new values
        /// because this hook raises their names, so any new step-dependent property must be added
        /// here too. Every step change also clears ErrorMessage.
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
            OnPropertyChanged(nameof(Step1LabelBrush));
            OnPropertyChanged(nameof(Step2LabelBrush));
            OnPropertyChanged(nameof(Step3LabelBrush));
            OnPropertyChanged(nameof(Step4LabelBrush));
        }

        /// <summary>
        /// CanStartImport reads both IsImporting and ImportDone, so the change hook of each flag
        /// must raise it.
        /// </summary>
        partial void OnIsImportingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanStartImport));
        }

        partial void OnImportDoneChanged(bool value)
        {
            OnPropertyChanged(nameof(CanStartImport));
        }

        /// <summary>
        /// ImportAsync never resets these counters, so repeated calls on the same instance add to
        /// the earlier totals.
        /// </summary>
        public int ImportedCount { get; private set; }
        public int SkippedCount { get; private set; }
        public string? LastImportedFilePath { get; private set; }

        /// <summary>加载机库中的飞机（不含已删除）</summary>
        public async Task LoadAircraftListAsync()
        {
            var aircrafts = await LocalDataQueries.GetMyAircraftsAsync();
            AircraftList = new ObservableCollection<AircraftRecord>(aircrafts);
            IsAircraftEmpty = aircrafts.Count == 0;
        }

        /// <summary>
        /// 选择飞机后加载它的配置。已选配置若属于该飞机则保持选中（预选飞机+配置时如此）。
        /// </summary>
        partial void OnSelectedAircraftChanged(AircraftRecord? value) => _ = LoadConfigsAsync(value);

        private async Task LoadConfigsAsync(AircraftRecord? aircraft)
        {
            // The ID is taken before the await so the current choice can survive the list swap.
            // For example, a config already picked for aircraft A stays selected after A's configs
            // load if its ConfigId is in the new list, and is cleared otherwise.
            var keepConfigId = SelectedConfig?.ConfigId;
            // With no aircraft the list is empty, so the FirstOrDefault below leaves
            // SelectedConfig null.
            var configs = aircraft == null ? [] : await LocalDataQueries.GetLocalConfigsAsync(aircraft.AircraftId);
            ConfigList = new ObservableCollection<BfConfigRecord>(configs);
            SelectedConfig = configs.FirstOrDefault(c => c.ConfigId == keepConfigId);
        }

        /// <summary>
        /// 导入选中的文件到所选飞机（及配置）下。单个文件出错计为跳过，其余继续。
        /// </summary>
        public async Task ImportAsync()
        {
            if (SelectedAircraft is not { } aircraft) return;
            // ToList takes a snapshot, so the loop works on a fixed set even if selection flags
            // change during the awaits. With nothing selected the loop is skipped, and the summary
            // reports zero successes.
            var files = DataflashFiles.Where(f => f.IsSelected).ToList();
            IsImporting = true;
            for (int i = 0; i < files.Count; i++)
            {
                // i + 1 gives a 1-based position, so the first of three files shows 1/3.
                ImportProgress = $"正在导入 {i + 1}/{files.Count}: {files[i].FileName}";
                try
                {
                    var localPath = await MainWindow.ImportBlackboxFileAsync(files[i].SourcePath, files[i].FileName, aircraft.AircraftId, SelectedConfig?.ConfigId);
                    // A null path from the import call counts as skipped and writes no log entry.
                    if (localPath == null) { SkippedCount++; continue; }
                    ImportedCount++;
                    LastImportedFilePath = localPath;
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and counted as skipped, so the remaining
                    // files are still processed.
                    FileLogger.Log($"[导入黑盒] 处理 {files[i].FileName} 出错: {ex.Message}");
                    SkippedCount++;
                }
            }
            // The skipped clause is added only when SkippedCount is above zero. For example, 5
            // imported and 0 skipped shows only the success count.
            ImportProgress = $"成功 {ImportedCount} 个" + (SkippedCount > 0 ? $"，跳过 {SkippedCount} 个（重复、无法解析或短于 30 秒）" : "");
            IsImporting = false;
            // Together with IsImporting going false above, this keeps CanStartImport false after a
            // finished run.
            ImportDone = true;
        }
    }
}
