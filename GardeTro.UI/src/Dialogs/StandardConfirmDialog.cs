/*
 * Builds and shows a modal confirmation window and reports the user's choice as a bool. ShowAsync
 * creates the dialog, awaits ShowDialog on the owner, then reads the answer from a
 * TaskCompletionSource that the buttons and keys fill through CloseDialog. However the window
 * closes, that source ends up with one value: the first one set, or false if none was.
 * ShowDeleteAsync presets the texts, icon and colour for a delete prompt.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeTro.UI.Dialogs;

public class StandardConfirmDialog : Window
{
    /// <summary>
    /// Holds the single answer; later attempts to set it are ignored, so the first choice wins.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    public Task<bool> Result => _tcs.Task;

    private StandardConfirmDialog(string title, string message, string? confirmText, string? cancelText, string? iconText, string? confirmColor)
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        // The transparent background lets the rounded Border below supply the visible shape.
        Background = Brushes.Transparent;
        WindowDecorations = WindowDecorations.BorderOnly;

        string cfmText = confirmText ?? "确认";
        string cnlText = cancelText ?? "取消";
        string icon = iconText ?? "⚠️";
        // Only these two exact strings switch the confirm button to the danger style; any other
        // value keeps the primary style unless the branch below overrides it.
        bool isDanger = confirmColor == "#ff4757" || confirmColor == "#f85149";

        Width = 460;
        SizeToContent = SizeToContent.Height;

        var btnCancel = new Button
        {
            Content = cnlText,
            Classes = { "secondary-btn" },
            MinWidth = 80,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        btnCancel.Click += (_, _) => CloseDialog(false);

        var btnConfirm = new Button
        {
            Content = cfmText,
            Classes = { isDanger ? "danger-btn" : "primary-btn" },
            MinWidth = 80,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // A custom colour that is neither a danger value nor "#00d4ff" replaces the primary class
        // with an inline brush and hand-set styling, so the button still looks like a filled
        // button without the class.
        if (confirmColor is not null && !isDanger && confirmColor != "#00d4ff")
        {
            btnConfirm.Classes.Remove("primary-btn");
            btnConfirm.Background = new SolidColorBrush(Color.Parse(confirmColor));
            btnConfirm.Foreground = new SolidColorBrush(Colors.Black);
            btnConfirm.FontWeight = FontWeight.SemiBold;
            btnConfirm.CornerRadius = new CornerRadius(8);
            btnConfirm.Padding = new Thickness(20, 10);
            btnConfirm.BorderThickness = new Thickness(0);
        }
        btnConfirm.Click += (_, _) => CloseDialog(true);

        var panel = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1a1a2e")),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Margin = new Thickness(24),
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
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Text = title,
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                    new SelectableTextBlock
                    {
                        Text = message,
                        FontSize = 14,
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 22,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 12,
                        Children = { btnCancel, btnConfirm },
                    },
                },
            },
        };

        Content = panel;

        // Escape answers false and Enter answers true, the same as clicking Cancel or Confirm.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CloseDialog(false);
            if (e.Key == Key.Enter) CloseDialog(true);
        };
    }

    private void CloseDialog(bool result)
    {
        // TrySetResult rather than SetResult, so a second close request (for example, Enter after
        // a click) does not throw.
        _tcs.TrySetResult(result);
        Close(result);
    }

    public static async Task<bool> ShowAsync(Window owner, string message, string? title = null,
        string? confirmText = null, string? cancelText = null, string? iconText = null,
        string? confirmColor = null)
    {
        var dialog = new StandardConfirmDialog(
            title ?? "确认操作", message, confirmText, cancelText, iconText, confirmColor);
        await dialog.ShowDialog(owner);
        // Covers closes that bypass CloseDialog. If a button or key already set the answer, this
        // call does nothing, so the result stays true or false as chosen.
        dialog._tcs.TrySetResult(false);
        return await dialog.Result;
    }

    /// <summary>
    /// Fills every optional argument of ShowAsync except the title, which the caller can still
    /// override.
    /// </summary>
    public static Task<bool> ShowDeleteAsync(Window owner, string message, string? title = null) =>
        ShowAsync(owner, message, title ?? "确认删除", "删除", "取消", "🗑️", "#ff4757");
}
