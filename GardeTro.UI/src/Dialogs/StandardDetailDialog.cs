using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeTro.UI.Dialogs;

/// <summary>
/// 标准化详情弹窗 — 所有详情弹窗的基座。
/// 提供统一的标题栏、内容区、底部按钮栏。
/// </summary>
public class StandardDetailDialog : Window
{
    /// <summary>
    /// Completed at most once in effect: TrySetResult ignores later calls, so the first of
    /// CloseDialog or the fallback in ShowAsync decides the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    private readonly Border _titleBarBorder;
    private readonly Border _contentHost;
    private readonly StackPanel _buttonPanel;
    private string _confirmText = "确定";
    private string _cancelText = "取消";
    // Asked by the default confirm button; false keeps the dialog open.
    private Func<bool>? _confirmValidator;
    /// <summary>
    /// Read by the constructor body when the buttons are built; field initializers run first, so
    /// both buttons start visible.
    /// </summary>
    private bool _showMinimize = true;
    private bool _showMaximize = true;
    private readonly Button? _minBtn;
    private readonly Button? _maxBtn;
    private readonly TextBlock _titleTextBlock;
    private readonly TextBlock _iconTextBlock;
    /// <summary>
    /// Each tuple is one bottom button: label, style flags, and the value CloseDialog receives when
    /// it is clicked. An empty list means the default cancel/confirm pair.
    /// </summary>
    private readonly List<(string text, bool isPrimary, bool isDanger, bool result)> _customButtons = new();
    /// <summary>
    /// Set by ClearBottomButtons so RenderButtons leaves caller-added buttons in place.
    /// </summary>
    private bool _externalButtonControl;

    public Task<bool> Result => _tcs.Task;

    /// <summary>
    /// 构造函数 — 创建标准外壳 UI。
    /// </summary>
    private StandardDetailDialog(string title, string? iconText, double width, double height)
    {
        _tcs = new TaskCompletionSource<bool>();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        Background = Brushes.Transparent;
        WindowDecorations = WindowDecorations.None;
        Width = width;
        Height = height;
        MinWidth = 400;
        MinHeight = 320;

        // A null or empty icon falls back to the document glyph.
        var iconStr = string.IsNullOrEmpty(iconText) ? "📄" : iconText;

        // Window control buttons
        var minBtn = new Button
        {
            Content = new TextBlock { Text = "—", FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Classes = { "window-control-btn" },
            Name = "__minBtn",
            IsVisible = _showMinimize
        };
        ToolTip.SetTip(minBtn, "最小化");
        minBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        _minBtn = minBtn;

        var maxBtn = new Button
        {
            Content = new TextBlock { Text = "□", FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Classes = { "window-control-btn" },
            Name = "__maxBtn",
            IsVisible = _showMaximize
        };
        ToolTip.SetTip(maxBtn, "最大化");
        // isMax is read before the state flips, so the glyph shows the new state: leaving
        // maximized restores "□", entering it shows "❏".
        maxBtn.Click += (_, _) =>
        {
            var isMax = WindowState == WindowState.Maximized;
            WindowState = isMax ? WindowState.Normal : WindowState.Maximized;
            ((TextBlock)maxBtn.Content!).Text = isMax ? "□" : "❏";
        };
        _maxBtn = maxBtn;

        var closeBtn = new Button
        {
            Content = new TextBlock { Text = "✕", FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Classes = { "window-control-btn", "close" }
        };
        ToolTip.SetTip(closeBtn, "关闭");
        closeBtn.Click += (_, _) => CloseDialog(false);

        var controlPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 8, 4),
            Spacing = 0
        };
        controlPanel.Children.Add(minBtn);
        controlPanel.Children.Add(maxBtn);
        controlPanel.Children.Add(closeBtn);

        // Title text & icon
        _iconTextBlock = new TextBlock
        {
            Text = iconStr,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        _titleTextBlock = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var leftPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        leftPanel.Children.Add(_iconTextBlock);
        leftPanel.Children.Add(_titleTextBlock);

        var titleBarGrid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto")
        };
        titleBarGrid.Children.Add(leftPanel);
        Grid.SetColumn(leftPanel, 0);
        titleBarGrid.Children.Add(new Border { Background = Brushes.Transparent });
        // Index 1 is the transparent filler Border added just above; it takes the star column so
        // the controls are pushed to the right edge.
        Grid.SetColumn(titleBarGrid.Children[1], 1);
        titleBarGrid.Children.Add(controlPanel);
        Grid.SetColumn(controlPanel, 2);

        _titleBarBorder = new Border
        {
            Height = 40,
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff"), 1),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop { Color = Color.Parse("#1a1a2e"), Offset = 0 },
                    new GradientStop { Color = Color.Parse("#0f0f1a"), Offset = 1 }
                ]
            },
            Child = titleBarGrid
        };
        _titleBarBorder.PointerPressed += (_, e) =>
        {
            // Only the left button starts a window drag; other buttons on the title bar do nothing
            // here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        // Mirrors the maximize button's toggle, including the glyph update, so both paths keep the
        // icon in step.
        _titleBarBorder.DoubleTapped += (_, _) =>
        {
            var isMax = WindowState == WindowState.Maximized;
            WindowState = isMax ? WindowState.Normal : WindowState.Maximized;
            ((TextBlock)maxBtn.Content!).Text = isMax ? "□" : "❏";
        };

        // Content area
        _contentHost = new Border
        {
            Margin = new Thickness(32, 24, 32, 24),
            Background = new SolidColorBrush(Color.Parse("#14142a"), 1),
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.Parse("#2a3a5a"), 1),
            BorderThickness = new Thickness(1)
        };

        // Bottom button row
        _buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        var buttonRow = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1a1a2e"), 1),
            BorderBrush = new SolidColorBrush(Color.Parse("#22ffffff"), 1),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(32, 16, 32, 16),
            Child = _buttonPanel
        };

        // Main grid layout
        var rootGrid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            Background = new SolidColorBrush(Color.Parse("#0f0f1a"), 1)
        };
        rootGrid.Children.Add(_titleBarBorder);
        rootGrid.Children.Add(_contentHost);
        rootGrid.Children.Add(buttonRow);
        Grid.SetRow(_titleBarBorder, 0);
        Grid.SetRow(_contentHost, 1);
        Grid.SetRow(buttonRow, 2);

        // Window border frame
        Content = new Panel
        {
            Children =
            {
                new Border
                {
                    // The inner Border clips the grid to the rounded corners; the second Border
                    // draws the outline on top (high ZIndex) and ignores hit testing so it never
                    // takes clicks meant for the content.
                    Background = new SolidColorBrush(Color.Parse("#0f0f1a"), 1),
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Child = rootGrid
                },
                new Border
                {
                    BorderBrush = new SolidColorBrush(Color.Parse("#4a6a8a"), 1),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    IsHitTestVisible = false,
                    ZIndex = 9999
                }
            }
        };

        // Escape counts as a cancel and reports false.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                CloseDialog(false);
        };
    }

    public StandardDetailDialog WithContent(Control content)
    {
        _contentHost.Child = content;
        return this;
    }

    /// <summary>
    /// Used only by the default button pair; ignored once SetButtons or SetCloseOnly fills the
    /// custom list.
    /// </summary>
    public StandardDetailDialog WithConfirmText(string text)
    {
        _confirmText = text;
        return this;
    }

    /// <summary>
    /// Asked when the default confirm button is pressed; false keeps the dialog open.
    /// </summary>
    public StandardDetailDialog WithConfirmValidator(Func<bool> validator)
    {
        _confirmValidator = validator;
        return this;
    }

    public StandardDetailDialog WithCancelText(string text)
    {
        _cancelText = text;
        return this;
    }

    /// <summary>
    /// Replaces any earlier custom buttons. Passing no tuples empties the list, which brings back
    /// the default cancel/confirm pair.
    /// </summary>
    public StandardDetailDialog SetButtons(params (string text, bool isPrimary, bool isDanger, bool result)[] buttons)
    {
        _customButtons.Clear();
        _customButtons.AddRange(buttons);
        return this;
    }

    public StandardDetailDialog SetCloseOnly()
    {
        _customButtons.Clear();
        // One primary button labelled close that reports false, the same as cancelling.
        _customButtons.Add(("关闭", true, false, false));
        return this;
    }

    public StandardDetailDialog ShowMinimizeButton(bool show)
    {
        _showMinimize = show;
        if (_minBtn is not null)
            _minBtn.IsVisible = show;
        return this;
    }

    public StandardDetailDialog ShowMaximizeButton(bool show)
    {
        _showMaximize = show;
        if (_maxBtn is not null)
            _maxBtn.IsVisible = show;
        return this;
    }

    public StandardDetailDialog HideContentFrame()
    {
        // The content host's margin is kept; only its fill, outline and padding go away.
        _contentHost.Background = Brushes.Transparent;
        _contentHost.BorderBrush = Brushes.Transparent;
        _contentHost.Padding = new Thickness(0);
        return this;
    }

    /// <summary>
    /// 异步显示弹窗并返回结果。
    /// </summary>
    public async Task<bool> ShowAsync()
    {
        // Buttons are built here, so the button setters must be called before ShowAsync to take
        // effect.
        RenderButtons();
        // The fallback main window is also stored back into OwnerWindow. With no owner found the
        // method returns false and the window is never shown.
        var owner = OwnerWindow ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null) return false;

        await ShowDialog(owner);
        // Covers closes that skipped CloseDialog; if CloseDialog already set a value this call
        // does nothing, so e.g. clicking a (…, true) button still returns true.
        _tcs.TrySetResult(false);
        return await Result;
    }

    /// <summary>
    /// 显式关闭弹窗并返回结果。
    /// </summary>
    public void CloseDialog(bool result)
    {
        // The result is set before Close so it wins over the false fallback that ShowAsync sets
        // once ShowDialog returns.
        _tcs.TrySetResult(result);
        Close(result);
    }

    public void ClearBottomButtons()
    {
        // From here on RenderButtons will not rebuild the row, so buttons added through
        // AddBottomButton survive ShowAsync.
        _externalButtonControl = true;
        _buttonPanel.Children.Clear();
    }

    public void AddBottomButton(Button button)
    {
        // Without a prior ClearBottomButtons, buttons added here are cleared when ShowAsync calls
        // RenderButtons.
        _buttonPanel.Children.Add(button);
    }

    public Window? OwnerWindow { get; set; }

    /// <summary>
    /// The only way to build an instance, since the constructor is private; size defaults to 580 by
    /// 520.
    /// </summary>
    public static StandardDetailDialog Create(string title, Window? owner = null,
        string? iconText = null, double width = 580, double height = 520)
    {
        return new StandardDetailDialog(title, iconText, width, height) { OwnerWindow = owner };
    }

    private void RenderButtons()
    {
        if (_externalButtonControl) return;
        _buttonPanel.Children.Clear();

        if (_customButtons.Count > 0)
        {
            // Each iteration's deconstructed result is a fresh variable, so every click handler
            // closes with its own tuple's value.
            foreach (var (text, isPrimary, isDanger, result) in _customButtons)
            {
                var btn = CreateButton(text, isPrimary, isDanger);
                btn.Click += (_, _) => CloseDialog(result);
                _buttonPanel.Children.Add(btn);
            }
        }
        else
        {
            var cancelBtn = CreateButton(_cancelText, false, false);
            cancelBtn.Click += (_, _) => CloseDialog(false);
            _buttonPanel.Children.Add(cancelBtn);

            var confirmBtn = CreateButton(_confirmText, true, false);
            // A null validator makes the expression null, and null != false is true, so the dialog
            // closes; only an explicit false from the validator keeps it open.
            confirmBtn.Click += (_, _) => { if (_confirmValidator?.Invoke() != false) CloseDialog(true); };
            _buttonPanel.Children.Add(confirmBtn);
        }
    }

    private static Button CreateButton(string text, bool isPrimary, bool isDanger)
    {
        var btn = new Button
        {
            Content = text,
            MinWidth = 90,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Danger takes precedence over primary: a tuple with both flags set gets only the
        // danger-btn style.
        if (isDanger)
            btn.Classes.Add("danger-btn");
        else if (isPrimary)
            btn.Classes.Add("primary-btn");
        else
            btn.Classes.Add("secondary-btn");

        return btn;
    }
}
