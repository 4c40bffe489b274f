/*
 * Log page buttons that hand clearing and copying of the log to the hosting MainWindow and its
 * view model, and report the outcome with toasts.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GardeTro.SimpleDiag.ViewModels;

namespace GardeTro.SimpleDiag.Views;

public partial class LogPage : UserControl
{
    public LogPage()
    {
        InitializeComponent();
    }

    private void ClearLog_Click(object? sender, RoutedEventArgs e)
    {
        // Found by walking up the visual tree: if there is no MainWindow ancestor, or its
        // ViewModel isn't a MainWindowViewModel, the click does nothing.
        var main = this.FindAncestorOfType<MainWindow>();
        if (main?.ViewModel is MainWindowViewModel vm)
        {
            main.Log("日志已清空");
            // MainWindow's clear also empties the buffer that Log republishes.
            main.ClearLog_Click(sender, e);
        }
    }

    private async void CopyLog_Click(object? sender, RoutedEventArgs e)
    {
        var main = this.FindAncestorOfType<MainWindow>();
        if (main?.ViewModel is MainWindowViewModel vm)
        {
            // A null or empty log skips the clipboard and shows a warning toast instead.
            if (!string.IsNullOrEmpty(vm.LogContent))
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // With no top-level clipboard, the copy is dropped without any toast.
                if (clipboard != null)
                {
                    // The success toast appears only after the clipboard write has finished.
                    await clipboard.SetTextAsync(vm.LogContent);
                    main.ShowToast("日志已复制到剪贴板", "success");
                }
            }
            else
            {
                main.ShowToast("没有可复制的日志", "warning");
            }
        }
    }
}
