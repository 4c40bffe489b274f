/*
 * Backs the CLI toolbox. The pasted text is split into commands and passed, with save set to true,
 * to WriteToFcFunc, which the window supplies. The outcome or the exception message ends up in
 * StatusText. CanWrite is recomputed whenever the connection, the text or the busy flag changes,
 * so it turns false while a write runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeTro.SimpleDiag.ViewModels;

/// <summary>
/// CLI 工具箱：粘贴 CLI 命令，逐条写入飞控并 save。写入由 MainWindow 通过 WriteToFcFunc 提供。
/// </summary>
public partial class CliToolBoxViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))] private bool _isConnected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))] private string _cliCommands = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))] private bool _isProgressVisible;
    [ObservableProperty] private double _writeProgress;
    [ObservableProperty] private string _writeProgressText = "";
    [ObservableProperty] private string _statusText = "";

    /// <summary>(命令, 是否 save) → (已发送, 失败)</summary>
    public Func<IReadOnlyList<string>, bool, Task<(int sent, int failed)>>? WriteToFcFunc { get; set; }

    public bool CanWrite => IsConnected && !IsProgressVisible && !string.IsNullOrWhiteSpace(CliCommands);

    [RelayCommand]
    private void ClearCommands()
    {
        CliCommands = "";
        StatusText = "";
    }

    [RelayCommand]
    private async Task WriteToFcAsync()
    {
        // 每行一条命令；空行和 # 开头的注释行不发送
        var commands = CliCommands.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .ToList();
        // With no writer set, or nothing left after filtering (for example, text made only of
        // blank and # lines), it returns before touching the progress state.
        if (WriteToFcFunc == null || commands.Count == 0) return;

        IsProgressVisible = true;
        WriteProgress = 0;
        WriteProgressText = "";
        StatusText = "正在写入…";
        try
        {
            var (sent, failed) = await WriteToFcFunc(commands, true);
            StatusText = failed == 0 ? $"✅ 已写入 {sent} 条并保存" : $"⚠️ 已写入 {sent} 条，失败 {failed} 条";
        }
        catch (Exception ex)
        {
            StatusText = "❌ 写入失败: " + ex.Message;
        }
        finally
        {
            // This runs in finally, so CanWrite becomes true again even after the writer throws.
            IsProgressVisible = false;
        }
    }
}
