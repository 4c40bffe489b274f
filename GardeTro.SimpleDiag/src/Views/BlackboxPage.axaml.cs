/*
 * Hosts the blackbox log analysis view, where every file, download and export button passes its
 * click to the MainWindow that contains this page, found by walking up the visual tree at click
 * time. The chart and stick indicator are exposed so MainWindow can load data into them, while the
 * stick mode selector only updates the local indicator.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// BlackBox 日志分析页面
/// </summary>
public partial class BlackboxPage : UserControl
{
    public BlackboxPage()
    {
        // Builds the XAML tree, which sets the named controls behind Chart and RcStick.
        InitializeComponent();
    }

    /// <summary>Chart 控件 (供 MainWindow 加载数据)</summary>
    public BlackBoxChart Chart => BlackboxChart;

    /// <summary>摇杆指示器 (供 MainWindow 数据绑定)</summary>
    public RcStickIndicator RcStick => RcIndicator;

    private void OpenBlackboxFile_Click(object? sender, RoutedEventArgs e)
    {
        // Null when the page is not inside a MainWindow, so the click does nothing.
        var main = this.FindAncestorOfType<MainWindow>();
        main?.OpenBlackboxFile_Click(sender, e);
    }

    private void ImportLocalBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        main?.ImportLocalBlackbox_Click(sender, e);
    }

    private void DownloadBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        main?.DownloadBlackbox_Click(sender, e);
    }

    private void StopBlackboxDownload_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        main?.StopBlackboxDownload_Click(sender, e);
    }

    private void ExportBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        main?.ExportBlackbox_Click(sender, e);
    }

    private void ExportRawBlackbox_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        main?.ExportRawBlackbox_Click(sender, e);
    }

    /// <summary>
    /// 摇杆模式切换
    /// </summary>
    private void StickModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        // Stops here without a MainWindow, even though only the local indicator changes.
        if (main == null) return;

        if (sender is not ComboBox comboBox) return;
        var selected = (comboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Null or unknown tags fall back to Mode2, e.g. Tag "Mode4" selects Mode2.
        RcIndicator.StickMode = selected switch
        {
            "Mode1" => GardeTro.UI.Controls.StickMode.Mode1,
            "Mode2" => GardeTro.UI.Controls.StickMode.Mode2,
            "Mode3" => GardeTro.UI.Controls.StickMode.Mode3,
            _ => GardeTro.UI.Controls.StickMode.Mode2
        };
    }
}
