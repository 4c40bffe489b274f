/*
 * Builds and shows a modal message box over an owner window in four variants (success, error,
 * warning, info), which differ only in icon text, accent color and default title. Each public
 * static helper creates a new dialog through the private constructor and awaits ShowDialog, so the
 * caller resumes only after the box closes. The constructor lays out an icon-and-title row, a
 * selectable wrapping message and a confirm button, and the box closes on that button, Enter or
 * Escape.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Interactivity;

namespace GardeTro.UI.Dialogs
{
    public class StandardMessageDialog : Window
    {
        /// <summary>
        /// Private, so dialogs come only from the helpers below. The accentColor string must be one
        /// Color.Parse accepts, because it is parsed for the title foreground and possibly for the
        /// button.
        /// </summary>
        private StandardMessageDialog(string title, string message, string iconText, string accentColor)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;
            // The window itself stays transparent, so the rounded Border built below supplies the
            // visible fill and outline.
            Background = Brushes.Transparent;
            WindowDecorations = WindowDecorations.BorderOnly;
            Width = 460;
            // Width stays fixed at 460 while height follows the content, so a long message wraps
            // and makes the box taller rather than wider.
            SizeToContent = SizeToContent.Height;

            var okBtn = new Button
            {
                Content = "确定",
                Classes = { "primary-btn" },
                MinWidth = 80,
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            // Only the info accent "#00d4ff" leaves the button with its primary-btn class styling.
            // Any other accent, such as "#ff4757" from ShowErrorAsync, sets an explicit background
            // brush parsed from that string.
            if (accentColor != "#00d4ff")
            {
                okBtn.Background = new SolidColorBrush(Color.Parse(accentColor));
            }

            // Closes without a result value, matching the result-less ShowDialog awaited by the
            // helpers.
            okBtn.Click += (_, _) => Close();

            var root = new Border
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
                                    Text = iconText,
                                    FontSize = 28,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new TextBlock
                                {
                                    Text = title,
                                    FontSize = 18,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = new SolidColorBrush(Color.Parse(accentColor)),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new SelectableTextBlock
                        {
                            Text = message,
                            FontSize = 14,
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            LineHeight = 22
                        },
                        okBtn
                    }
                }
            };

            Content = root;

            // Enter and Escape both just close the box, so the keyboard gives no separate confirm
            // or cancel outcome. Other keys are ignored.
            KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Escape)
                {
                    Close();
                }
            };
        }

        public static async Task ShowSuccessAsync(Window owner, string message, string title = "成功")
        {
            var dialog = new StandardMessageDialog(title, message, "✅", "#3fb950");
            // The await completes only when the dialog closes. The owner is also what CenterOwner
            // positions the box against.
            await dialog.ShowDialog(owner);
        }

        public static async Task ShowErrorAsync(Window owner, string message, string title = "错误")
        {
            var dialog = new StandardMessageDialog(title, message, "❌", "#ff4757");
            await dialog.ShowDialog(owner);
        }

        public static async Task ShowWarningAsync(Window owner, string message, string title = "警告")
        {
            // The U+FE0F variation selector asks for emoji-style rendering of the preceding
            // symbol.
            var dialog = new StandardMessageDialog(title, message, "⚠\uFE0F", "#d29922");
            await dialog.ShowDialog(owner);
        }

        public static async Task ShowInfoAsync(Window owner, string message, string title = "提示")
        {
            var dialog = new StandardMessageDialog(title, message, "ℹ\uFE0F", "#00d4ff");
            await dialog.ShowDialog(owner);
        }
    }
}
