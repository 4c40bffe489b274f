/*
 * Builds a borderless, self-drawn modal window that walks the user through an ordered list of
 * steps, each with a title and a content control, and reports through a task whether the wizard
 * was finished or cancelled. Callers create it with Create, chain AddStep and the option methods,
 * then await ShowAsync. Every navigation goes through ShowStep, which runs the old step's exit
 * hook, swaps the hosted content, sets which buttons are visible, redraws the step indicator and
 * then runs the new step's enter hook. Moving forward and finishing depend on the current step's
 * validation, while moving back does not. The single completion source is shared by the finish,
 * cancel and window-close paths.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace GardeTro.UI.Dialogs
{
    public class StandardWizardDialog : Window
    {
        /// <summary>
        /// Completed exactly once by FinishDialog or CancelDialog, or with false when the window
        /// closes any other way. TrySetResult makes any later
        /// call a no-op, so the first result wins.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs;
        /// <summary>
        /// Steps in display order; a step's position here is its zero-based number in the indicator
        /// and in _currentStepIndex.
        /// </summary>
        private readonly List<WizardStep> _steps;
        /// <summary>
        /// Index into _steps of the step being shown, or -1 before any step has been shown; the
        /// Opened handler, GoNext and FinishDialog all treat the negative value as that state.
        /// </summary>
        private int _currentStepIndex;
        private string _finishText;
        private string _cancelText;
        /// <summary>
        /// Kept so ShowMinimizeButton and ShowMaximizeButton can change the buttons' visibility
        /// after construction.
        /// </summary>
        private readonly Button _minBtnField;
        private readonly Button _maxBtnField;
        private readonly StackPanel _stepIndicatorPanel;
        private readonly Border _contentHost;
        private readonly Button _prevButton;
        private readonly Button _nextButton;
        private readonly Button _finishButton;
        private readonly Button _cancelButton;
        private readonly TextBlock _stepTitleText;
        private readonly Border _titleBarBorder;
        /// <summary>
        /// Read only while the constructor builds the buttons, so both start visible; later changes
        /// go through ShowMinimizeButton and ShowMaximizeButton.
        /// </summary>
        private bool _showMinimize = true;
        private bool _showMaximize = true;

        public Task<bool> Result => _tcs.Task;

        private StandardWizardDialog(string title, string? iconText, double width, double height)
        {
            _tcs = new TaskCompletionSource<bool>();
            _steps = new List<WizardStep>();
            _currentStepIndex = -1;
            _finishText = "完成";
            _cancelText = "取消";

            // Centering on the owner works with the owner window that ShowAsync passes to
            // ShowDialog.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = true;
            Background = Brushes.Transparent;
            // With system decorations off, the title bar, dragging, maximizing and closing below
            // are all drawn and handled by this class; the transparent background lets the rounded
            // corners of the outer border show.
            WindowDecorations = WindowDecorations.None;
            Width = width;
            Height = height;
            MinWidth = 480;
            MinHeight = 360;

            var title_ = title;
            var icon_ = iconText ?? "📋";

            // ── Title Bar Buttons ──
            var minBtn = new Button
                {
                    Content = new TextBlock { Text = "—", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    Classes = { "window-control-btn" },
                    Name = "__minBtn",
                    IsVisible = _showMinimize
                };
                ToolTip.SetTip(minBtn, "最小化");
                minBtn.Click += (_, _) => WindowState = WindowState.Minimized;
                _minBtnField = minBtn;

                var maxBtn = new Button
                {
                    Content = new TextBlock { Text = "□", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    Classes = { "window-control-btn" },
                    Name = "__maxBtn",
                    IsVisible = _showMaximize
                };
                ToolTip.SetTip(maxBtn, "最大化");
                maxBtn.Click += (_, _) =>
                {
                    // Toggles between maximized and normal and swaps the glyph to match the new
                    // state; the title-bar double-tap handler repeats this so both stay in step.
                    var maximize = WindowState != WindowState.Maximized;
                    WindowState = maximize ? WindowState.Maximized : WindowState.Normal;
                    ((TextBlock)((Button)maxBtn).Content!).Text = maximize ? "❏" : "□";
                };
                _maxBtnField = maxBtn;

                var closeBtn = new Button
                {
                    Content = new TextBlock { Text = "✕", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    Classes = { "window-control-btn", "close" }
                };
                ToolTip.SetTip(closeBtn, "关闭");
                // Closing from the title bar counts as cancelling, so Result completes with false.
                closeBtn.Click += (_, _) => CancelDialog();

                var btnGroup = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 0,
                    Margin = new Avalonia.Thickness(0, 4, 8, 4),
                    Children = { minBtn, maxBtn, closeBtn }
                };

                var titleBarContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Avalonia.Thickness(16, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = icon_, FontSize = 20, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = title_, FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
                    }
                };

                // Fills the star column so the title stays at the left edge and the window buttons
                // at the right.
                var titleBarSpacer = new Border { Background = Brushes.Transparent };

                var titleBarGrid = new Grid
                {
                    ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"),
                    Children =
                    {
                        titleBarContent,
                        titleBarSpacer,
                        btnGroup
                    }
                };
                Grid.SetColumn(titleBarContent, 0);
                Grid.SetColumn(titleBarSpacer, 1);
                Grid.SetColumn(btnGroup, 2);

                _titleBarBorder = new Border
                {
                    Height = 40,
                    BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff"), 1),
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop { Color = Color.Parse("#1a1a2e"), Offset = 0 },
                            new GradientStop { Color = Color.Parse("#0f0f1a"), Offset = 1 }
                        }
                    },
                    Child = titleBarGrid
                };
                // Only a left-button press starts a move drag; without system decorations this bar
                // is the way to move the window.
                _titleBarBorder.PointerPressed += (_, e) =>
                {
                    if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                        BeginMoveDrag(e);
                };
                // Same toggle as the maximize button, including its glyph update, so
                // double-tapping and clicking leave the button showing the same state.
                _titleBarBorder.DoubleTapped += (_, _) =>
                {
                    var maximize = WindowState != WindowState.Maximized;
                    WindowState = maximize ? WindowState.Maximized : WindowState.Normal;
                    ((TextBlock)((Button)maxBtn).Content!).Text = maximize ? "❏" : "□";
                };

                // ── Step Indicator (dynamically built by RenderStepIndicator) ──
                _stepIndicatorPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 0,
                    Margin = new Avalonia.Thickness(0, 20, 0, 16)
                };

                // ── Step Title ──
                _stepTitleText = new TextBlock
                {
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 0, 16),
                    IsVisible = false
                };

                // ── Content Host ──
                _contentHost = new Border
                {
                    Margin = new Avalonia.Thickness(32, 8, 32, 16),
                    Background = new SolidColorBrush(Color.Parse("#14142a"), 1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    BorderBrush = new SolidColorBrush(Color.Parse("#2a3a5a"), 1),
                    BorderThickness = new Avalonia.Thickness(1),
                    ClipToBounds = true
                };

                // ── Button Bar ──
                _prevButton = new Button { Content = "上一步", Classes = { "secondary-btn" }, MinWidth = 90, IsVisible = false };
                // Going back never runs the current step's validation; only its exit hook runs
                // inside ShowStep.
                _prevButton.Click += (_, _) => GoPrev();

                _nextButton = new Button { Content = "下一步", Classes = { "primary-btn" }, MinWidth = 90 };
                _nextButton.Click += (_, _) => GoNext();

                // Hidden until the last step is shown; ShowStep also refreshes its text from
                // _finishText.
                _finishButton = new Button { Content = _finishText, Classes = { "primary-btn" }, MinWidth = 90, IsVisible = false };
                _finishButton.Click += (_, _) => FinishDialog();

                _cancelButton = new Button { Content = _cancelText, Classes = { "secondary-btn" }, MinWidth = 90 };
                _cancelButton.Click += (_, _) => CancelDialog();

                var buttonBar = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#1a1a2e"), 1),
                    BorderBrush = new SolidColorBrush(Color.Parse("#22ffffff"), 1),
                    BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
                    Padding = new Avalonia.Thickness(32, 16, 32, 16),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 12,
                        Children = { _prevButton, _cancelButton, _nextButton, _finishButton }
                    }
                };

                // ── Main Layout ──
                var rootGrid = new Grid
                {
                    RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto,*,Auto"),
                    Background = new SolidColorBrush(Color.Parse("#0f0f1a"), 1),
                    Children =
                    {
                        _titleBarBorder,
                        _stepIndicatorPanel,
                        _stepTitleText,
                        _contentHost,
                        buttonBar
                    }
                };
                // Rows are title bar, step indicator, step title, content and button bar; the star
                // row lets the content host take all the height the auto rows leave over.
                Grid.SetRow(_titleBarBorder, 0);
                Grid.SetRow(_stepIndicatorPanel, 1);
                Grid.SetRow(_contentHost, 3);
                Grid.SetRow(buttonBar, 4);

                Content = new Panel
                {
                    Children =
                    {
                        new Border
                        {
                            // This border clips the whole layout to rounded corners; the second
                            // border is drawn over it as an outline, kept on top by its ZIndex and
                            // skipped by hit testing so clicks reach the controls beneath.
                            Background = new SolidColorBrush(Color.Parse("#0f0f1a"), 1),
                            CornerRadius = new Avalonia.CornerRadius(8),
                            ClipToBounds = true,
                            Child = rootGrid
                        },
                        new Border
                        {
                            BorderBrush = new SolidColorBrush(Color.Parse("#4a6a8a"), 1),
                            BorderThickness = new Avalonia.Thickness(1),
                            CornerRadius = new Avalonia.CornerRadius(8),
                            IsHitTestVisible = false,
                            ZIndex = 9999
                        }
                    }
                };

                // Escape cancels from any step, just like the cancel and close buttons.
                KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape) CancelDialog();
                };

                // Shows the first step when the window opens, unless a step was already shown, for
                // instance through GoToStep before opening; with no steps nothing is shown.
                Opened += (_, _) =>
                {
                    if (_steps.Count > 0 && _currentStepIndex < 0)
                        ShowStep(0);
                };

                // A close that bypasses Finish and Cancel still completes the result as cancelled.
                Closed += (_, _) => _tcs.TrySetResult(false);
        }

        /// <summary>
        /// Rebuilds the indicator from scratch on each call, so it reflects the current index and
        /// step list. For n steps it adds n circle-and-label items with n-1 connectors between
        /// them. Example with three steps and index 1: step 0 is done and shows a check mark, step
        /// 1 is active and shows 2, step 2 is pending and shows 3; the connector after step 0 takes
        /// the highlight colour because that step is done, the one after step 1 does not. Each
        /// connector's 20-unit bottom margin lifts the centred line toward the circles.
        /// </summary>
        private void RenderStepIndicator()
        {
            ((StackPanel)_stepIndicatorPanel).Children.Clear();

            for (int i = 0; i < _steps.Count; i++)
            {
                var isActive = i == _currentStepIndex;
                // Steps before the current index count as done and those after it as pending; when
                // the index is -1, no step is active or done.
                var isDone = i < _currentStepIndex;

                // Circle
                var circle = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new Avalonia.CornerRadius(16),
                    Background = (isActive || isDone)
                        ? new SolidColorBrush(Color.Parse("#00d4ff"), 1)
                        : new SolidColorBrush(Color.Parse("#16213e"), 1),
                    BorderBrush = (isActive || isDone)
                        ? null
                        : new SolidColorBrush(Color.Parse("#33ffffff"), 1),
                    BorderThickness = (isActive || isDone)
                        ? new Avalonia.Thickness(0)
                        : new Avalonia.Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = isDone ? "✓" : (i + 1).ToString(),
                        FontSize = isDone ? 16 : 13,
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = (isActive || isDone)
                            ? new SolidColorBrush(Colors.Black, 1)
                            : new SolidColorBrush(Color.Parse("#a0a0a0"), 1),
                    }
                };

                // The label colour tells the three states apart: highlight colour for the active
                // step, white for done steps, grey for pending ones.
                var label = new TextBlock
                {
                    Text = _steps[i].Title,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 6, 0, 0),
                    Foreground = isActive
                        ? new SolidColorBrush(Color.Parse("#00d4ff"), 1)
                        : isDone
                            ? new SolidColorBrush(Colors.White, 1)
                            : new SolidColorBrush(Color.Parse("#a0a0a0"), 1),
                    FontWeight = isActive ? FontWeight.SemiBold : FontWeight.Normal
                };

                // Stack circle + label vertically per step
                var stepItem = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { circle, label }
                };

                ((StackPanel)_stepIndicatorPanel).Children.Add(stepItem);

                // Connector line between steps
                if (i < _steps.Count - 1)
                {
                    ((StackPanel)_stepIndicatorPanel).Children.Add(new Border
                    {
                        Width = 60,
                        Height = 2,
                        Background = isDone
                            ? new SolidColorBrush(Color.Parse("#00d4ff"), 1)
                            : new SolidColorBrush(Color.Parse("#33ffffff"), 1),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Avalonia.Thickness(4, 0, 4, 20),
                        CornerRadius = new Avalonia.CornerRadius(1)
                    });
                }
            }
        }

        /// <summary>
        /// Central step switch used by Opened, GoNext, GoPrev and GoToStep. An out-of-range index
        /// is ignored and nothing changes. The old step's exit hook runs before the index moves,
        /// and the new step's enter hook runs last, after content, buttons and indicator are in
        /// place, so the hook sees the final state and can adjust it. Asking for the current index
        /// again runs its exit and enter hooks again.
        /// </summary>
        private void ShowStep(int index)
        {
            if (index < 0 || index >= _steps.Count) return;

            if (_currentStepIndex >= 0 && _currentStepIndex < _steps.Count)
            {
                _steps[_currentStepIndex].OnExit(this);
            }

            _currentStepIndex = index;
            var step = _steps[index];

            _contentHost.Child = step.Content;
            _stepTitleText.Text = step.Title;

            // Example with three steps: index 0 shows only next, index 1 shows previous and next,
            // index 2 shows previous and finish. With a single step, index 0 shows finish alone.
            _prevButton.IsVisible = index > 0;
            _nextButton.IsVisible = index < _steps.Count - 1;
            _finishButton.IsVisible = index == _steps.Count - 1;
            // The fallback covers a null passed to WithFinishText.
            _finishButton.Content = _finishText ?? "完成";

            RenderStepIndicator();
            step.OnEnter(this);
        }

        public void GoNext()
        {
            // Does nothing before the first step is shown, or on the last step, where finish takes
            // the place of next.
            if (_currentStepIndex < 0 || _currentStepIndex >= _steps.Count - 1) return;
            var step = _steps[_currentStepIndex];
            // A failed validation leaves the wizard on the current step without running any exit
            // or enter hook.
            if (!step.OnValidate(this)) return;
            ShowStep(_currentStepIndex + 1);
        }

        public void GoPrev()
        {
            // At the first step, or with none shown, there is nothing to go back to.
            if (_currentStepIndex <= 0) return;
            ShowStep(_currentStepIndex - 1);
        }

        /// <summary>
        /// Jumps directly without validating the current step; only the range check in ShowStep
        /// applies.
        /// </summary>
        public void GoToStep(int index) => ShowStep(index);

        public void FinishDialog()
        {
            // When no step has been shown yet, finishing skips validation entirely.
            if (_currentStepIndex >= 0 && _currentStepIndex < _steps.Count)
            {
                var step = _steps[_currentStepIndex];
                if (!step.OnValidate(this)) return;
            }
            // The result is set before Close, so the Closed handler's TrySetResult(false) finds
            // the task already completed and changes nothing.
            _tcs.TrySetResult(true);
            Close(true);
        }

        public void CancelDialog()
        {
            // Cancelling never validates; if a result was already set, this call cannot change it.
            _tcs.TrySetResult(false);
            Close(false);
        }

        /// <summary>
        /// Reads -1 until the first step is shown.
        /// </summary>
        public int CurrentStepIndex => _currentStepIndex;
        public int StepCount => _steps.Count;

        /// <summary>
        /// Returns the dialog itself so calls can be chained; step order follows the order of these
        /// calls.
        /// </summary>
        public StandardWizardDialog AddStep(string title, Control content)
        {
            _steps.Add(new WizardStep(title, content));
            return this;
        }

        public StandardWizardDialog AddStep(string title, Control content, Func<StandardWizardDialog, bool> onValidate)
        {
            // Only validation is set; the step's enter and exit hooks stay unset.
            _steps.Add(new WizardStep(title, content) { ValidateHandler = onValidate });
            return this;
        }

        /// <summary>
        /// Each hook receives the dialog, so it can read CurrentStepIndex or call the navigation
        /// methods.
        /// </summary>
        public StandardWizardDialog AddStep(string title, Control content,
            Action<StandardWizardDialog>? onEnter = null,
            Action<StandardWizardDialog>? onExit = null,
            Func<StandardWizardDialog, bool>? onValidate = null)
        {
            _steps.Add(new WizardStep(title, content)
            {
                EnterHandler = onEnter,
                ExitHandler = onExit,
                ValidateHandler = onValidate
            });
            return this;
        }

        public StandardWizardDialog WithFinishText(string text)
        {
            // Not applied to the button here; ShowStep picks it up when the next step is shown.
            _finishText = text;
            return this;
        }

        public StandardWizardDialog WithCancelText(string text)
        {
            _cancelText = text;
            // Unlike the finish text, the cancel button's text is set at once, because no step
            // change refreshes it.
            _cancelButton.Content = text;
            return this;
        }

        public StandardWizardDialog ShowMinimizeButton(bool show)
        {
            // Can be called before or after the window is shown; the button's visibility changes
            // immediately.
            _showMinimize = show;
            if (_minBtnField != null) _minBtnField.IsVisible = show;
            return this;
        }

        public StandardWizardDialog ShowMaximizeButton(bool show)
        {
            _showMaximize = show;
            if (_maxBtnField != null) _maxBtnField.IsVisible = show;
            return this;
        }

        public async Task<bool> ShowAsync()
        {
            // An empty wizard is never shown and reports false.
            if (_steps.Count == 0) return false;

            // Falls back to the main window of a classic desktop application and stores it in
            // OwnerWindow; without that lifetime or a main window, the dialog is not shown and the
            // result is false.
            var owner = OwnerWindow ?? (OwnerWindow = (Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);

            if (owner == null) return false;

            // ShowDialog completes when the window closes; by then finishing, cancelling or the
            // Closed handler has completed Result, so awaiting it returns at once.
            await ShowDialog(owner);
            return await Result;
        }

        /// <summary>
        /// Owner for the modal; may stay null until ShowAsync resolves it.
        /// </summary>
        public Window? OwnerWindow { get; set; }

        /// <summary>
        /// The only way to construct the dialog; the defaults give a 680 by 520 window, above the
        /// 480 by 360 minimum set in the constructor.
        /// </summary>
        public static StandardWizardDialog Create(string title, Window? owner = null, string? iconText = null, double width = 680, double height = 520)
        {
            return new StandardWizardDialog(title, iconText, width, height)
            {
                OwnerWindow = owner
            };
        }
    }
}
