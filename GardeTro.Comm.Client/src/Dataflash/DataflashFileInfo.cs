/*
 * Holds one downloadable black-box file listed from the flight controller, with a byte size
 * formatted for display and a selection flag that raises PropertyChanged so bound views refresh.
 */
using System.ComponentModel;

namespace GardeTro.Comm.Client.Dataflash
{
    /// <summary>
    /// 飞控上待下载的黑匣子文件信息（仅 Client 内部使用）
    /// </summary>
    public class DataflashFileInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int    Index      { get; set; }
        public string FileName   { get; set; } = "";
        public long   SizeBytes { get; set; }
        public string SourcePath { get; set; } = "";

        /// <summary>
        /// SizeDisplay is computed on read and raises no change event, so a bound view shows a new
        /// SizeBytes only when it re-reads the property.
        /// </summary>
        public string SizeDisplay => SizeBytes switch
        {
            < 1024       => $"{SizeBytes} B",
            < 1048576    => $"{SizeBytes / 1024.0:F1} KB",
            _            => $"{SizeBytes / 1048576.0:F1} MB",
        };

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
