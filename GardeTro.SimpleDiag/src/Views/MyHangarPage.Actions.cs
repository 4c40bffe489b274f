/*
 * Handles the hangar page's click actions and tears down its blackbox preview. Each handler finds
 * the hosting MainWindow through the visual tree, hands the work to it, and returns without action
 * when no window or expected data context is found. A static helper shows a 1–10 score slider
 * dialog and returns the chosen score, or null when the dialog is not confirmed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using GardeTro.Comm.Client.Data;
using System.Linq;
using System.Threading.Tasks;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

public partial class MyHangarPage : UserControl
{
    // Blackbox preview interactions
    private static readonly SolidColorBrush HoverBackgroundBrush = new(Color.Parse("#1a1a2e"));
    private static readonly SolidColorBrush DefaultBackgroundBrush = new(Color.Parse("#0d0d14"));
    private static readonly SolidColorBrush SelectedBorderBrush = new(Color.Parse("#00aaff"));
    private static readonly SolidColorBrush DefaultBorderBrush = new(Color.Parse("#33ffffff"));
    private static readonly SolidColorBrush ChartBgBrush = new(Color.Parse("#16213e"));

    #region Blackbox Preview Helpers

    private void HideBlackboxPreview()
    {
        _bbPreviewChart?.ClearFrames();
        // The analyzer is disposed and then nulled, so nothing keeps using a disposed instance.
        _bbPreviewAnalyzer?.Dispose();
        _bbPreviewAnalyzer = null;

        // Remove preview panel from BlackboxFilesList
        if (_bbPreviewPanel?.Parent is Panel parent)
        {
            parent.Children.Remove(_bbPreviewPanel);
        }

        _selectedBbRecord = null;
        _selectedBlackboxBorder = null;
    }

    #endregion
    private async void ViewAircraftDetail_Click(object sender, RoutedEventArgs e)
    {
        if (this.FindAncestorOfType<MainWindow>() is not { } main) return;
        if (sender is Border border && border.DataContext is AircraftRecord aircraft)
        {
            // Any exception is caught here and shown as a toast, because an exception escaping an
            // async void handler is not observed by any caller.
            try { await main.ShowAircraftDetailDialogAsync(aircraft); }
            catch (Exception ex) { main.ShowToast("打开详情失败: " + ex.Message, "error"); }
        }
    }

    private async void HangarAction_Click(object sender, RoutedEventArgs e)
    {
        var mw = this.FindAncestorOfType<MainWindow>();
        if (mw?.ViewModel == null) return;
        // When a hardware ID already exists, config import runs; otherwise the add-aircraft flow
        // opens.
        if (mw.ViewModel.IsHardwareIdExists) await mw.ImportConfigAsync(sender, e);
        else mw.AddAircraft_Click(sender, e);
    }

    private static async Task<int?> ShowScoreInputDialogAsync(MainWindow owner, string title, double currentScore, string? scoreLabel = null, string? currentText = null)
    {
        // The start value is the rounded score clamped into 1–10, with values below 1 replaced by
        // 5: 7.6 gives 8, 0.3 gives 5 and 12 gives 10.
        int maxScore = (int)Math.Round(currentScore);
        if (maxScore < 1) maxScore = 5;
        if (maxScore > 10) maxScore = 10;

        var label = new TextBlock
        {
            Text = scoreLabel ?? $"⭐ {maxScore}", FontSize = 28,
            FontWeight = Avalonia.Media.FontWeight.Bold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#ffaa55")), Margin = new Avalonia.Thickness(0,0,0,8)
        };
        var scoreSlider = new Slider { Minimum = 1, Maximum = 10, TickFrequency = 1, IsSnapToTickEnabled = true, Value = maxScore, Width = 360 };
        // Any text in scoreLabel matching the rounded currentScore is swapped for the slider
        // value: with label "7 分", score 7 and slider 9, it shows "9 分".
        scoreSlider.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) label.Text = scoreLabel?.Replace($"{(int)Math.Round(currentScore)}", $"{(int)Math.Round(scoreSlider.Value)}") ?? $"⭐ {(int)Math.Round(scoreSlider.Value)}"; };
        var panel = new StackPanel { Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        panel.Children.Add(label); panel.Children.Add(scoreSlider);
        var ok = await StandardFormDialog.Create(title, owner).AddField("评分（1-10 分）", panel).WithConfirmText("提交评分").ShowAsync();
        return ok ? (int)Math.Round(scoreSlider.Value) : null;
    }

    private void DeleteConfigButton_Click(object? sender, RoutedEventArgs e)
    {
        // Both a config in the button's data context and a host window are required before the
        // selected aircraft is checked.
        if (sender is not Button { DataContext: BfConfigRecord config } || this.FindAncestorOfType<MainWindow>() is not { } main) return;
        if (main.SelectedAircraft is not { } aircraft) return;
        main.DeleteConfig_Click(config, aircraft);
    }
}
