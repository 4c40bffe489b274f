/*
 * Shows a modal prompt with a title, a message and one text box, and hands back the trimmed text
 * or null. The static ShowAsync is the way in: it builds the window, awaits ShowDialog on the
 * owner, then reads the shared _tcs. Confirm and Enter complete it with the trimmed text, and
 * Cancel and Escape complete it with null. Any other close is turned into null by ShowAsync once
 * the window is gone.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Layout;

namespace GardeTro.UI.Dialogs;

/// <summary>
/// 标准输入对话框
/// 使用方式：string? name = await StandardInputDialog.ShowAsync(this, "标题", "提示文字");
/// </summary>
public class StandardInputDialog : Window
{
    /// <summary>
    /// Completed through CloseDialog, or with null when the window is closed any other way. The first of button, Escape or Enter wins.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();
    private readonly TextBox _inputBox;

    /// <summary>
    /// 对话框结果：输入的文本，null 表示取消
    /// </summary>
    public Task<string?> Result => _tcs.Task;

    private StandardInputDialog(string title, string message, string? defaultValue, string? iconText, string? placeholder)
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.Transparent;
        WindowDecorations = WindowDecorations.BorderOnly;

        string icon = iconText ?? "✏\uFE0F";
        Width = 460;
        SizeToContent = SizeToContent.Height;

        // A null defaultValue becomes an empty box, so the placeholder shows. Any default text is
        // selected when the window opens.
        _inputBox = new TextBox
        {
            Text = defaultValue ?? "",
            PlaceholderText = placeholder ?? "请输入..."
        };

        var cancelButton = new Button
        {
            Content = "取消",
            Classes = { "secondary-btn" },
            MinWidth = 80,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        cancelButton.Click += (_, _) => CloseDialog(null);

        var confirmButton = new Button
        {
            Content = "确定",
            Classes = { "primary-btn" },
            MinWidth = 80,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // Trim strips surrounding spaces, so input of only spaces comes back as an empty string
        // rather than null. A null Text yields null, the same as cancel.
        confirmButton.Click += (_, _) => CloseDialog(_inputBox.Text?.Trim());

        var content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1a1a2e")),
            CornerRadius = new Avalonia.CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Avalonia.Thickness(1),
            Child = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 20,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = icon,
                                FontSize = 28,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = title,
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new TextBlock
                    {
                        Text = message,
                        FontSize = 14,
                        Classes = { "muted" },
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    _inputBox,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 12,
                        Children = { cancelButton, confirmButton }
                    }
                }
            }
        };

        Content = content;

        // Escape cancels, and Enter confirms with the same trimmed text as the confirm button. If
        // a key and a button both end up calling CloseDialog, TrySetResult keeps the first result.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseDialog(null);
            }
            else if (e.Key == Key.Return)
            {
                CloseDialog(_inputBox.Text?.Trim());
            }
        };

        // Focusing the box and selecting its default on open lets the user type straight away and
        // replace the default with the first keystroke.
        Opened += (_, _) =>
        {
            _inputBox.Focus();
            _inputBox.SelectAll();
        };
    }

    /// <summary>
    /// Close is called without a value because the result travels through _tcs, and ShowDialog's
    /// own return is not used.
    /// </summary>
    private void CloseDialog(string? result)
    {
        _tcs.TrySetResult(result);
        Close();
    }

    /// <summary>
    /// 显示输入对话框并等待用户输入
    /// </summary>
    public static async Task<string?> ShowAsync(Window owner, string title, string message,
        string? defaultValue = null, string? iconText = null, string? placeholder = null)
    {
        var dialog = new StandardInputDialog(title, message, defaultValue, iconText, placeholder);
        await dialog.ShowDialog(owner);
        // This completes the task for closes that skip CloseDialog. If CloseDialog already ran,
        // this call does nothing and the earlier text or null is returned.
        dialog._tcs.TrySetResult(null);
        return await dialog.Result;
    }
}
