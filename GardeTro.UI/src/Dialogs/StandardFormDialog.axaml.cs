/*
 * Builds a borderless modal form window in code and reports whether the user confirmed it. Callers
 * get an instance from Create, append rows with AddField or AddContent, and set the confirm label
 * and an optional async validator through the With methods. They then await ShowAsync. The close
 * button, Cancel and Escape go through CloseDialog with false. Confirm runs the validator first
 * and closes with true only when it passes. Each of these paths completes the shared _tcs, and
 * ShowAsync sets false for closes that bypass CloseDialog, so Result has settled by the time
 * ShowAsync returns after showing the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace GardeTro.UI.Dialogs;

public class StandardFormDialog : Window
{
    /// <summary>
    /// Completed through CloseDialog, or as false in ShowAsync for other closes. TrySetResult means
    /// the first close path wins and later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Holds the caller's rows in the order they were added, with its Spacing of 20 separating
    /// them. It sits inside the scroll viewer, so rows beyond the height cap scroll instead of
    /// growing the window.
    /// </summary>
    private readonly StackPanel _formContent;
    private readonly Button _confirmButton;
    /// <summary>
    /// Starts as the default label and is replaced by WithConfirmText. The button reads it again on
    /// Loaded, because builder calls run after the constructor has already set the button's
    /// content.
    /// </summary>
    private string _confirmText;

    // 校验函数：返回 true 通过，返回 false 则不关闭窗口
    private Func<Task<bool>>? _confirmValidator;

    /// <summary>
    /// 获取弹窗结果（true=确认，false=取消）
    /// </summary>
    public Task<bool> Result => _tcs.Task;

    private StandardFormDialog(string title, string? iconText, double? width = null)
    {
        _tcs = new TaskCompletionSource<bool>();
        _confirmText = "确认";

        // 窗口设置
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.Transparent;
        // With no system decorations the window has no native title bar, so the custom bar below
        // supplies the title, the close button and dragging.
        WindowDecorations = WindowDecorations.None;  // 无边框无标题栏

        // 使用传入的图标或默认图标
        string icon = iconText ?? "📝";

        // 窗口尺寸
        Width = width ?? 580;
        // With SizeToContent on height, the window grows with the form up to MaxHeight 600. Past
        // that, the star row holding the scroll viewer shrinks and the form scrolls, while the
        // title bar and the button bar keep their Auto heights.
        SizeToContent = SizeToContent.Height;  // 窗口自动适应正文区高度
        MaxHeight = 600;  // 限制最大高度

        // 表单内容容器
        _formContent = new StackPanel
        {
            Spacing = 20
        };

        // ========== 创建自定义标题栏 ==========
        var titleIcon = new TextBlock
        {
            Text = icon,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                titleIcon,
                titleText
            }
        };

        // 关闭按钮
        var closeIcon = new TextBlock
        {
            Text = "✕",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var closeButton = new Button
        {
            Content = closeIcon,
            Classes = { "window-control-btn", "close" }
        };
        ToolTip.SetTip(closeButton, "关闭");
        closeButton.Click += (_, _) => CloseDialog(false);  // 取消返回false

        var rightButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Avalonia.Thickness(0, 4, 8, 4),
            Spacing = 0,
            Children = { closeButton }
        };

        // The transparent Border in the star column fills the gap between the title and the close
        // button. A non-null background makes it hit-testable, so presses there reach titleBar and
        // start a drag.
        var titleGrid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"),
            Children =
            {
                titleContent,
                new Border { Background = Brushes.Transparent, [Grid.ColumnProperty] = 1 },
                rightButtons
            }
        };
        Grid.SetColumn(titleContent, 0);
        Grid.SetColumn(rightButtons, 2);

        var titleBar = new Border
        {
            Height = 40,
            Background = new LinearGradientBrush
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop { Color = Color.Parse("#1a1a2e"), Offset = 0 },
                    new GradientStop { Color = Color.Parse("#0f0f1a"), Offset = 1 }
                }
            },
            Child = titleGrid
        };

        titleBar.PointerPressed += (_, e) =>
        {
            // Only left-button presses move the window. BeginMoveDrag hands the drag to the
            // platform using this pressed event.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // 表单区滚动容器（长表单或内部有滚动条时可用）
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24, 16, 20, 8),
                Spacing = 20,
                Children = { _formContent }
            }
        };

        // 底部按钮栏
        var cancelButton = new Button
        {
            Content = "取消",
            Classes = { "secondary-btn" },
            MinWidth = 90,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        cancelButton.Click += (_, _) => CloseDialog(false);

        _confirmButton = new Button
        {
            Content = _confirmText,
            Classes = { "primary-btn" },
            MinWidth = 90,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // The returned task is not awaited here. OnConfirmAsync disables the button itself, so a
        // second click cannot start another validation while one is pending.
        _confirmButton.Click += (_, _) => OnConfirmAsync();

        var buttonBar = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1a1a2e")),
            BorderBrush = new SolidColorBrush(Color.Parse("#22ffffff")),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(24, 16, 24, 16),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 12,
                Children = { cancelButton, _confirmButton }
            }
        };

        // 主布局
        var mainGrid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            Background = new SolidColorBrush(Color.Parse("#0f0f1a"))
        };
        mainGrid.Children.Add(titleBar);
        Grid.SetRow(titleBar, 0);
        mainGrid.Children.Add(scrollViewer);
        Grid.SetRow(scrollViewer, 1);
        mainGrid.Children.Add(buttonBar);
        Grid.SetRow(buttonBar, 2);

        // The lower Border clips mainGrid to the 8-pixel rounded corners. The upper Border draws
        // the 1-pixel outline above it without clipping, and because it is not hit-testable,
        // clicks fall through to the controls underneath.
        Content = new Avalonia.Controls.Panel
        {
            Children =
            {
                // 背景容器（带裁剪）
                new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#0f0f1a")),
                    ClipToBounds = true,
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Child = mainGrid
                },
                // 边框层（不裁剪）
                new Border
                {
                    BorderBrush = new SolidColorBrush(Color.Parse("#4a6a8a")),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    IsHitTestVisible = false,
                    ZIndex = 9999
                }
            }
        };

        // 键盘快捷键
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseDialog(false);  // 取消返回false
            }
        };

        // 加载后设置按钮标签
        Loaded += (_, _) =>
        {
            // Reapplies the label here, since WithConfirmText runs after construction and only
            // changes the field.
            _confirmButton.Content = _confirmText;
        };
    }

    /// <summary>
    /// 确认按钮点击处理（支持异步校验）
    /// </summary>
    private async Task OnConfirmAsync()
    {
        // The button stays disabled for the whole run, so repeated clicks cannot start overlapping
        // validations. The finally block re-enables it whether the validator passes, fails or
        // throws.
        _confirmButton.IsEnabled = false;

        try
        {
            // 如果有校验函数，先执行校验
            if (_confirmValidator != null)
            {
                var isValid = await _confirmValidator();
                if (!isValid)
                {
                    // Leaves the window open and _tcs unset, so the user can correct the form and
                    // confirm again.
                    return; // 校验失败，不关闭窗口
                }
            }

            // 校验通过，返回true
            CloseDialog(true);
        }
        finally
        {
            _confirmButton.IsEnabled = true;
        }
    }

    private void CloseDialog(bool result)
    {
        // The result is set before Close, so ShowAsync, which resumes after the window closes,
        // finds the real answer already in place and its fallback false is ignored.
        _tcs.TrySetResult(result);
        Close(result);
    }

    // ==================== 构建方法 ====================

    /// <summary>
    /// 添加表单字段
    /// </summary>
    public StandardFormDialog AddField(string label, Control input)
    {
        // Stacks the label above the input with 6 pixels between them and appends the pair as one
        // row after any earlier rows. It returns the same dialog so calls can chain.
        var fieldContainer = new StackPanel
        {
            Spacing = 6
        };

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 13
        };

        fieldContainer.Children.Add(labelText);
        fieldContainer.Children.Add(input);

        _formContent.Children.Add(fieldContainer);

        return this;
    }

    /// <summary>
    /// 添加自定义内容（如表格、按钮组等）
    /// </summary>
    public StandardFormDialog AddContent(Control content)
    {
        // Appends the control as its own row, with no label and no wrapper.
        _formContent.Children.Add(content);
        return this;
    }

    // ==================== 链式调用配置 ====================

    /// <summary>
    /// 设置确认按钮文本
    /// </summary>
    public StandardFormDialog WithConfirmText(string text)
    {
        _confirmText = text;
        return this;
    }

    /// <summary>
    /// 设置确认按钮校验函数（异步）
    /// 在点击「确认」时会调用此函数，返回false则不关闭窗口
    /// </summary>
    /// <param name="validator">校验函数，返回true表示通过</param>
    public StandardFormDialog WithConfirmValidator(Func<Task<bool>> validator)
    {
        // Only one validator is kept, so a later call replaces the earlier one.
        _confirmValidator = validator;
        return this;
    }

    // ==================== 公共方法 ====================

    /// <summary>
    /// 显示对话框并等待结果
    /// </summary>
    /// <returns>true=确认，false=取消</returns>
    public async Task<bool> ShowAsync()
    {
        // Without an owner the dialog is never shown and false comes back at once. Result stays
        // incomplete in that case.
        if (OwnerWindow == null)
            return false;

        // The value Close passes to ShowDialog is not used. The outcome is read from _tcs instead.
        await ShowDialog(OwnerWindow);
        // CloseDialog sets Result before closing. Any other close completes it here as cancel.
        _tcs.TrySetResult(false);
        return await Result;
    }

    /// <summary>
    /// 所有者窗口
    /// </summary>
    public Window? OwnerWindow { get; set; }

    // ==================== 静态工厂方法 ====================

    /// <summary>
    /// 创建表单弹窗
    /// </summary>
    public static StandardFormDialog Create(string title, Window? owner = null, string? iconText = null, double? width = null)
    {
        // OwnerWindow is set through the initializer, so a dialog created without an owner returns
        // false from ShowAsync until OwnerWindow is assigned.
        return new StandardFormDialog(title, iconText, width)
        {
            OwnerWindow = owner
        };
    }
}
