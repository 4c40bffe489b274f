/*
 * Builds the hangar page's three linked lists (aircraft cards, config cards, and a blackbox list
 * built in code) and handles selection and hover on them. Selecting an aircraft sets the main
 * window's selection and loads its configs. Selecting a config loads its blackboxes. The page
 * keeps one selected border per list, and hover handlers restore a row's background on exit unless
 * that row is selected. The blackbox list is rebuilt from the view model's
 * SelectedConfigBlackboxes on data-context changes, when that property is reassigned, or when the
 * collection raises change events, and each rebuild re-inserts the single reusable chart preview
 * under the selected record.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GardeTro.Comm;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views;

public partial class MyHangarPage : UserControl
{
    /// <summary>
    /// Selected borders for each list; ListItem_PointerExited checks them so a selected row keeps
    /// its highlight after the pointer leaves.
    /// </summary>
    private Border? _selectedAircraftBorder;
    private Border? _selectedConfigBorder;
    /// <summary>
    /// Background a border had when the pointer entered, keyed by border; entries exist only while
    /// a row is hovered and are removed on exit.
    /// </summary>
    private readonly Dictionary<Border, IBrush> _originalBackgrounds = new();
    private Border? _selectedBlackboxBorder;
    private BlackBoxAnalyzer? _bbPreviewAnalyzer;
    /// <summary>
    /// Preview panel and its parts are created once by EnsurePreviewPanel and then moved between
    /// rows on each rebuild instead of being recreated.
    /// </summary>
    private Border? _bbPreviewPanel;
    private TextBlock? _bbPreviewTitle;
    private BlackBoxChart? _bbPreviewChart;
    /// <summary>
    /// Record whose row gets the preview inserted after it; RebuildBlackboxList matches it by
    /// reference.
    /// </summary>
    private BlackBoxRecord? _selectedBbRecord;
    /// <summary>
    /// Stays null until a resource lookup succeeds, so later calls to GetBbContextMenu retry the
    /// lookup.
    /// </summary>
    private ContextMenu? _cachedBbContextMenu;

    /// <summary>
    /// OnDataContextChanged can fire many times; this flag keeps the lambdas below from being
    /// attached more than once.
    /// </summary>
    private bool _subscribedToDataChanges;

    public MyHangarPage()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Subscription runs at most once, but the list is rebuilt on every data-context change.
        SubscribeToDataChanges();
        RebuildBlackboxList();
    }

    private void SubscribeToDataChanges()
    {
        if (_subscribedToDataChanges)
            return;
        // If the context is not yet the expected view model, the flag stays false and a later
        // context change retries.
        if (DataContext is not MainWindowViewModel vm)
            return;

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.SelectedConfigBlackboxes))
                RebuildBlackboxList();
        };

        // The handler attaches to the collection instance present at this moment, and only if that
        // collection raises change notifications.
        if (vm.SelectedConfigBlackboxes is System.Collections.Specialized.INotifyCollectionChanged ncc)
            ncc.CollectionChanged += (_, _) => RebuildBlackboxList();

        _subscribedToDataChanges = true;
    }

    private ContextMenu? GetBbContextMenu()
    {
        if (_cachedBbContextMenu != null)
            return _cachedBbContextMenu;

        var mainWindow = this.FindAncestorOfType<MainWindow>();
        // The lookup honours the window's current theme variant; a missing key or a resource that
        // is not a ContextMenu leaves the cache null.
        if (mainWindow?.Resources.TryGetResource("BlackboxContextMenu", mainWindow.ActualThemeVariant, out var resource) == true
            && resource is ContextMenu menu)
        {
            _cachedBbContextMenu = menu;
        }
        return _cachedBbContextMenu;
    }

    // ── Blackbox 数据预览面板 ──

    private void EnsurePreviewPanel()
    {
        // The method is idempotent, so repeated clicks reuse the same chart and title controls.
        if (_bbPreviewPanel != null) return;

        _bbPreviewTitle = new TextBlock
        {
            Text = "数据预览",
            FontSize = 12,
            Foreground = SolidColorBrush.Parse("#e0e0e0"),
            VerticalAlignment = VerticalAlignment.Center
        };

        // All telemetry series are switched off except the four RC stick channels (roll, pitch,
        // yaw, throttle).
        _bbPreviewChart = new BlackBoxChart
        {
            ShowRollRate = false, ShowPitchRate = false, ShowYawRate = false,
            ShowThrottle = false, ShowSpeed = false, ShowGyro = false,
            ShowGForce = false, ShowRoll = false, ShowPitchAngle = false,
            ShowYawAngle = false, ShowVoltage = false, ShowCurrent = false,
            ShowRcRoll = true, ShowRcPitch = true, ShowRcYaw = true, ShowRcThrottle = true
        };

        var chartBorder = new Border
        {
            Background = ChartBgBrush,
            CornerRadius = new CornerRadius(6),
            Height = 300,
            Padding = new Thickness(4),
            Child = _bbPreviewChart
        };

        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Text = "📈",
                    FontSize = 12,
                    Foreground = SolidColorBrush.Parse("#ff9500"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                _bbPreviewTitle
            }
        };

        var contentPanel = new StackPanel
        {
            Spacing = 4,
            Children = { headerPanel, chartBorder }
        };

        // The panel is not added to the visual tree here; RebuildBlackboxList places it after the
        // selected row.
        _bbPreviewPanel = new Border
        {
            Background = DefaultBackgroundBrush,
            Padding = new Thickness(8, 4, 8, 8),
            CornerRadius = new CornerRadius(8),
            BorderBrush = DefaultBorderBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8, 4, 8, 8),
            Child = contentPanel
        };
    }

    private void RebuildBlackboxList()
    {
        // Clearing also detaches the preview panel, which must happen before it is added again
        // because a control can have only one parent.
        BlackboxFilesList.Children.Clear();

        var config = (DataContext as MainWindowViewModel)?.SelectedConfigBlackboxes;
        // With a null or empty collection the list stays empty and the preview is not shown.
        if (config == null || config.Count == 0)
            return;

        foreach (var bb in config)
        {
            var border = CreateBlackboxItemBorder(bb);
            BlackboxFilesList.Children.Add(border);

            // The preview goes directly after the matching row; with the third of five records
            // selected, the order is row1, row2, row3, preview, row4, row5.
            if (ReferenceEquals(bb, _selectedBbRecord) && _bbPreviewPanel != null)
                BlackboxFilesList.Children.Add(_bbPreviewPanel);
        }
    }

    /// <summary>
    /// Every binding in the row resolves against bb, because the outer border's DataContext is set
    /// to bb and its children inherit it.
    /// </summary>
    private Border CreateBlackboxItemBorder(BlackBoxRecord bb)
    {
        var lockIconBorder = new Border
        {
            Background = SolidColorBrush.Parse("#332200"),
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            Child = new TextBlock
            {
                Text = "🎬",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = SolidColorBrush.Parse("#ff9500")
            }
        };

        var formatText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidColorBrush.Parse("#ff9500")
        };
        formatText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("FileFormat"));

        var durationText = new TextBlock
        {
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#e6edf3")
        };
        // F0 rounds to whole milliseconds, so 1234.6 displays as "1235ms".
        durationText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("DurationMs") { StringFormat = "{0:F0}ms" });

        var framesText = new TextBlock
        {
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#8b949e")
        };
        // N0 adds group separators; under an en-US culture, 12345 becomes "12,345" followed by the
        // frame suffix.
        framesText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("TotalDataPoints") { StringFormat = "{0:N0} 帧" });

        var idText = new TextBlock
        {
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#555")
        };
        idText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("ShortBlackBoxId") { StringFormat = "ID:{0}" });

        var headerLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                formatText,
                new TextBlock { Text = "·", Foreground = SolidColorBrush.Parse("#555"), FontSize = 11 },
                durationText,
                new TextBlock { Text = "·", Foreground = SolidColorBrush.Parse("#555"), FontSize = 11 },
                framesText,
                new TextBlock { Text = "·", Foreground = SolidColorBrush.Parse("#555"), FontSize = 11 },
                idText
            }
        };

        // The four children are bound by index below: 0 upload time, 1 max speed, 2 max G, 3 user
        // score (which falls back to a zero score if its binding fails). Reordering them would
        // swap the displayed values.
        var statsLine1 = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { FontSize = 10, Foreground = SolidColorBrush.Parse("#555") },
                new TextBlock { FontSize = 10, Foreground = SolidColorBrush.Parse("#555") },
                new TextBlock { FontSize = 10, Foreground = SolidColorBrush.Parse("#555") },
                new TextBlock { FontSize = 10, Foreground = SolidColorBrush.Parse("#ffaa55") }
            }
        };
        ((TextBlock)statsLine1.Children[0]).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("UploadedAt") { StringFormat = "{0:yyyy-MM-dd HH:mm}" });
        ((TextBlock)statsLine1.Children[1]).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("MaxSpeed") { StringFormat = "{0:F1} km/h" });
        ((TextBlock)statsLine1.Children[2]).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("MaxG") { StringFormat = "{0:F1} G" });
        ((TextBlock)statsLine1.Children[3]).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("UserScore") { StringFormat = "评分 {0}", FallbackValue = "评分 0" });

        var infoPanel = new StackPanel();
        infoPanel.Children.Add(headerLine);
        infoPanel.Children.Add(statsLine1);

        var leftContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        leftContent.Children.Add(lockIconBorder);
        leftContent.Children.Add(infoPanel);

        var innerContent = new StackPanel
        {
            Spacing = 4,
            Children = { leftContent }
        };

        // In a DockPanel the last child fills the remaining space, so the right-docked warning
        // badge is added before innerContent.
        var dock = new DockPanel();
        var warning = new Border
        {
            Background = SolidColorBrush.Parse("#33ff9500"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "⚠ 待完善",
                FontSize = 10,
                Foreground = SolidColorBrush.Parse("#ff9500")
            }
        };
        // The badge shows only while the record reports IsInfoIncomplete.
        warning.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsInfoIncomplete"));
        ToolTip.SetTip(warning, new ToolTip { Content = new TextBlock { Text = "黑盒子信息不完整，右键编辑完善" } });
        warning.SetValue(DockPanel.DockProperty, Dock.Right);

        dock.Children.Add(warning);
        dock.Children.Add(innerContent);

        var border = new Border
        {
            Background = DefaultBackgroundBrush,
            Padding = new Thickness(12, 10),
            Margin = new Thickness(8, 6, 8, 0),
            CornerRadius = new CornerRadius(6),
            BorderBrush = DefaultBorderBrush,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = dock,
            DataContext = bb
        };

        border.PointerEntered += ListItem_PointerEntered;
        border.PointerExited += ListItem_PointerExited;
        border.PointerPressed += BlackboxListItem_PointerPressed;

        // Every row shares the same cached menu instance; if the lookup failed, rows get no
        // context menu.
        var menu = GetBbContextMenu();
        if (menu != null)
            border.ContextMenu = menu;

        return border;
    }

    private void ListItem_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            // Only the first entry is recorded, so a repeated enter does not overwrite the saved
            // brush with the hover brush.
            if (!_originalBackgrounds.ContainsKey(border))
                _originalBackgrounds[border] = border.Background!;
            border.Background = HoverBackgroundBrush;
        }
    }

    private void ListItem_PointerExited(object? sender, PointerEventArgs e)
    {
        // An exit with no recorded entry does nothing.
        if (sender is Border border && _originalBackgrounds.TryGetValue(border, out var original))
        {
            // Selected borders keep the hover brush as their selection look, so the saved entry is
            // dropped without restoring it.
            if (border == _selectedAircraftBorder || border == _selectedConfigBorder || border == _selectedBlackboxBorder)
            {
                _originalBackgrounds.Remove(border);
                return;
            }
            border.Background = original;
            _originalBackgrounds.Remove(border);
        }
    }

    private void SelectAircraft_Click(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not AircraftRecord aircraft)
            return;

        var window = this.FindAncestorOfType<MainWindow>();
        var vm = window?.ViewModel;
        if (vm == null) return;

        // The previous selection is reset to the default brushes, not to its saved hover entry.
        if (_selectedAircraftBorder != null && _selectedAircraftBorder != border)
        {
            _selectedAircraftBorder.Background = DefaultBackgroundBrush;
            _selectedAircraftBorder.BorderBrush = DefaultBorderBrush;
        }

        _selectedAircraftBorder = border;
        border.Background = HoverBackgroundBrush;
        border.BorderBrush = SelectedBorderBrush;

        // The window's SelectedAircraft is set before configs load; ConfigCard_Initialized reads
        // it when building each card's menu.
        window!.SelectedAircraft = aircraft;
        vm.SelectedAircraftId = aircraft.AircraftId;
        window.UpdateSelectedAircraftDisplay();
        window.LoadAircraftConfigs(aircraft.AircraftId);
        window.ShowToast($"已选择: {aircraft.DisplayName}", "info");
    }

    private void SelectConfig_Click(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press selects a config; other buttons are ignored.
        var pointerPoint = e.GetCurrentPoint(sender as Visual);
        if (!pointerPoint.Properties.IsLeftButtonPressed)
            return;

        if (sender is not Border border || border.DataContext is not BfConfigRecord config)
            return;

        var window = this.FindAncestorOfType<MainWindow>();
        var vm = window?.ViewModel;
        if (vm == null) return;

        if (_selectedConfigBorder != null && _selectedConfigBorder != border)
        {
            _selectedConfigBorder.Background = DefaultBackgroundBrush;
            _selectedConfigBorder.BorderBrush = DefaultBorderBrush;
        }

        _selectedConfigBorder = border;
        border.Background = HoverBackgroundBrush;
        border.BorderBrush = SelectedBorderBrush;

        vm.SelectedConfigId = config.ConfigId;
        vm.SelectedConfigTitle = $"配置 {config.FirmwareType} {config.FirmwareVersion} - {config.CraftName ?? "未命名"}";
        // Loading blackboxes for the config eventually changes SelectedConfigBlackboxes, which
        // triggers RebuildBlackboxList through the subscription.
        window!.LoadConfigBlackboxes(config.ConfigId);
    }

    /// <summary>
    /// A config card gets its menu only if an aircraft is already selected when the card
    /// initializes.
    /// </summary>
    private void ConfigCard_Initialized(object? sender, EventArgs e)
    {
        if (sender is not Border border || border.DataContext is not BfConfigRecord config)
            return;

        var mainWindow = this.FindAncestorOfType<MainWindow>();
        var aircraft = mainWindow?.SelectedAircraft;
        if (aircraft == null)
            return;

        mainWindow!.BuildConfigCardMenu(border, config, aircraft);
    }

    private void BlackboxListItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Control);
        // A right press only records the row's blackbox as the context-menu target on the main
        // window and returns without changing the selection or preview.
        if (point.Properties.IsRightButtonPressed)
        {
            if (sender is Border rightClickBorder && rightClickBorder.DataContext is BlackBoxRecord rightClickBb)
            {
                var mainWindow = this.FindAncestorOfType<MainWindow>();
                if (mainWindow != null)
                {
                    mainWindow.ContextMenuBlackbox = rightClickBb;
                }
            }
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
            return;
        if (sender is not Border border || border.DataContext is not BlackBoxRecord bb)
            return;

        // Both fields must be set before the rebuild so it can find the selected record and place
        // the preview after it.
        _selectedBbRecord = bb;
        _selectedBlackboxBorder = border;
        // Created before the rebuild, which places it under the selected row.
        EnsurePreviewPanel();

        // The rebuild creates new row borders, so the border stored above is detached until
        // ApplySelectionStyle replaces it with the new row.
        RebuildBlackboxList();
        ApplySelectionStyle();

        // The preview load is started without awaiting, so the handler returns while it runs.
        _ = ShowBlackboxPreviewAsync(bb);
    }

    private void ApplySelectionStyle()
    {
        // The method scans the rebuilt rows for the first one bound to the selected record, styles
        // it, and stores it as the selected border. The preview panel is skipped because its
        // inherited DataContext is not a BlackBoxRecord.
        foreach (var child in BlackboxFilesList.Children)
        {
            if (child is not Border item) continue;
            if (item.DataContext is not BlackBoxRecord bbData) continue;
            if (bbData != _selectedBbRecord) continue;

            item.Background = HoverBackgroundBrush;
            item.BorderBrush = SelectedBorderBrush;
            _selectedBlackboxBorder = item;
            break;
        }
    }
}
