/*
 * Builds the sidebar entirely in code. The constructor places a scrolling panel for Items above a
 * footer panel docked at the bottom. RebuildNav empties both panels and recreates one button per
 * visible item, recursing into children only when an item is expanded. Leaf buttons are kept in
 * _leafButtons, so a change of SelectedItemId only recolours existing buttons, while a new list, a
 * collapse toggle or a group click rebuilds everything. A leaf click sets SelectedItemId and then
 * raises NavigationRequested; a group click flips IsExpanded on the item itself and rebuilds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeTro.UI.Controls;

/// <summary>
/// 侧边栏导航。
/// Items 自上而下排列，FooterItems 固定在底部。
/// 叶子项点击后成为选中项并触发 NavigationRequested(Id)；有 Children 的项点击时切换 IsExpanded。
/// IsCollapsed = true 时只显示图标，宽度在 ExpandedWidth / CollapsedWidth 之间切换。
/// </summary>
public class NavSidebar : Border
{
    /// <summary>
    /// The two panels are created once; only their children are replaced on each rebuild.
    /// </summary>
    private readonly StackPanel _itemsPanel;
    private readonly StackPanel _footerPanel;
    // 当前显示的叶子按钮（用于高亮选中项）
    private readonly List<(NavMenuItem Item, Button Button)> _leafButtons = new();

    /// <summary>
    /// As in TopMenuBar, the default list is shared by every NavSidebar; assign a fresh list.
    /// </summary>
    public static readonly StyledProperty<List<NavMenuItem>> ItemsProperty =
        AvaloniaProperty.Register<NavSidebar, List<NavMenuItem>>(nameof(Items), new());

    /// <summary>
    /// Footer entries get the same buttons, nesting and selection as Items, but no automatic
    /// separators.
    /// </summary>
    public static readonly StyledProperty<List<NavMenuItem>> FooterItemsProperty =
        AvaloniaProperty.Register<NavSidebar, List<NavMenuItem>>(nameof(FooterItems), new());

    /// <summary>
    /// Two-way by default, so a click writes the page key back to the bound source.
    /// </summary>
    public static readonly StyledProperty<string> SelectedItemIdProperty =
        AvaloniaProperty.Register<NavSidebar, string>(nameof(SelectedItemId), "",
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Changing this both resizes and rebuilds, since collapsed buttons drop labels, arrows and
    /// separator headings.
    /// </summary>
    public static readonly StyledProperty<bool> IsCollapsedProperty =
        AvaloniaProperty.Register<NavSidebar, bool>(nameof(IsCollapsed));

    public List<NavMenuItem> Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public List<NavMenuItem> FooterItems
    {
        get => GetValue(FooterItemsProperty);
        set => SetValue(FooterItemsProperty, value);
    }

    public string SelectedItemId
    {
        get => GetValue(SelectedItemIdProperty);
        set => SetValue(SelectedItemIdProperty, value);
    }

    public bool IsCollapsed
    {
        get => GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    /// <summary>
    /// These are plain fields, not styled properties: setting them resizes at once but bypasses
    /// OnPropertyChanged, and they cannot be binding targets.
    /// </summary>
    private double _expandedWidth = 180;
    private double _collapsedWidth = 56;

    public double ExpandedWidth
    {
        get => _expandedWidth;
        set { _expandedWidth = value; UpdateWidth(); }
    }

    public double CollapsedWidth
    {
        get => _collapsedWidth;
        set { _collapsedWidth = value; UpdateWidth(); }
    }

    /// <summary>
    /// 为 true 时，在顶层独立叶子项与其后的分组项之间自动插入分割线。
    /// </summary>
    public bool ShowSeparatorAfterStandalone { get; set; } = true;

    public event Action<string>? NavigationRequested;

    public NavSidebar()
    {
        _itemsPanel  = new StackPanel { Spacing = 2, Margin = new Thickness(6, 8) };
        _footerPanel = new StackPanel { Spacing = 2, Margin = new Thickness(6, 8) };

        var dock = new DockPanel();
        DockPanel.SetDock(_footerPanel, Dock.Bottom);
        dock.Children.Add(_footerPanel);
        // The footer is added before the scroll viewer because DockPanel's last child fills the
        // remaining space, so the items scroll while the footer keeps its place at the bottom.
        dock.Children.Add(new ScrollViewer { Content = _itemsPanel });

        Child = dock;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0, 0, 1, 0);
        // Applies the initial width of 180, since IsCollapsed starts false.
        UpdateWidth();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A selection change only restyles existing leaf buttons; the other properties rebuild
        // because they change which buttons exist or what they show.
        if (change.Property == SelectedItemIdProperty)
            UpdateSelection();
        else if (change.Property == ItemsProperty || change.Property == FooterItemsProperty)
            RebuildNav();
        else if (change.Property == IsCollapsedProperty)
        {
            UpdateWidth();
            RebuildNav();
        }
    }

    private void UpdateWidth() => Width = IsCollapsed ? _collapsedWidth : _expandedWidth;

    // ── 构建 UI ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Items are changed in place by their owner, so it calls this afterwards to show them.
    /// </summary>
    public void RebuildNav()
    {
        // Clearing _leafButtons together with the panels keeps UpdateSelection from styling
        // buttons that are no longer shown.
        _itemsPanel.Children.Clear();
        _footerPanel.Children.Clear();
        _leafButtons.Clear();

        if (Items is { Count: > 0 })
        {
            // Example: Items [Home (leaf), Tools (group with children), About (leaf)] yields Home,
            // a line, then Tools; About is last, so nothing follows it. The separator is given
            // null, so it is always a line, never a heading.
            for (var i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                AddItem(_itemsPanel, item, 0);

                // 独立项后紧跟分组项时插入分割线
                if (ShowSeparatorAfterStandalone && item.IsLeaf
                    && i + 1 < Items.Count && Items[i + 1].Children.Count > 0)
                    _itemsPanel.Children.Add(CreateSeparator(null));
            }
        }

        if (FooterItems is { Count: > 0 })
        {
            foreach (var item in FooterItems)
                AddItem(_footerPanel, item, 0);
        }

        // Runs after every rebuild because freshly created buttons start unselected.
        UpdateSelection();
    }

    private void AddItem(Panel panel, NavMenuItem item, int depth)
    {
        // A separator item stops here: it gets no button and its Children are never drawn.
        if (item.IsSeparator)
        {
            panel.Children.Add(CreateSeparator(item.Label));
            return;
        }

        panel.Children.Add(CreateItemButton(item, depth));

        // A collapsed group contributes only its own button; expanded children are indented by
        // depth through the button padding.
        if (item.Children.Count > 0 && item.IsExpanded)
        {
            foreach (var child in item.Children)
                AddItem(panel, child, depth + 1);
        }
    }

    // 分割线；带 Label 的分割项在展开状态下显示为小标题
    private Control CreateSeparator(string? label)
    {
        // While IsCollapsed is true, a labelled separator is drawn as the same plain line as an
        // unlabelled one.
        if (!IsCollapsed && !string.IsNullOrEmpty(label))
        {
            return new TextBlock
            {
                Text       = label,
                FontSize   = 11,
                Foreground = MutedBrush,
                Margin     = new Thickness(10, 8, 0, 2)
            };
        }

        return new Border { Height = 1, Background = SeparatorBrush, Margin = new Thickness(4, 6) };
    }

    private Button CreateItemButton(NavMenuItem item, int depth)
    {
        var content = new DockPanel();

        // The arrow is docked right before the icon and label are added; the label, added last,
        // fills whatever width remains.
        if (item.Children.Count > 0 && !IsCollapsed)
        {
            var arrow = new TextBlock
            {
                Text              = item.IsExpanded ? "▾" : "▸",
                Foreground        = MutedBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(arrow, Dock.Right);
            content.Children.Add(arrow);
        }

        content.Children.Add(new TextBlock
        {
            Text              = item.Icon,
            FontSize          = 16,
            Width             = 24,
            TextAlignment     = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // 折叠时只显示图标
        if (!IsCollapsed)
        {
            content.Children.Add(new TextBlock
            {
                Text              = item.Label,
                Margin            = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Padding indents 14 per level, so depth 0 starts at 8 and depth 2 at 36; collapsed
        // buttons get no left padding so the icon can centre.
        var btn = new Button
        {
            Content                    = content,
            Classes                    = { "nav-item" },
            Background                 = Brushes.Transparent,
            Foreground                 = TextBrush,
            HorizontalAlignment        = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = IsCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            Height                     = 36,
            CornerRadius               = new CornerRadius(6),
            Padding                    = new Thickness(IsCollapsed ? 0 : 8 + depth * 14, 0, 8, 0)
        };

        // 描述优先；折叠时无描述则以 Label 作提示
        var tip = !string.IsNullOrEmpty(item.Description) ? item.Description : IsCollapsed ? item.Label : null;
        // Example: an expanded item with no description gets no tooltip, because its label is
        // already visible.
        if (tip is not null)
            ToolTip.SetTip(btn, tip);

        // Only leaves take part in selection; group buttons are never registered and so are never
        // highlighted.
        if (item.IsLeaf)
        {
            _leafButtons.Add((item, btn));
            btn.Click += (_, _) =>
            {
                // Selected first, so the handler's own navigation has the last word on the
                // two-way bound page.
                SelectedItemId = item.Id;
                NavigationRequested?.Invoke(item.Id);
            };
        }
        else
        {
            btn.Click += (_, _) =>
            {
                // This mutates the caller's NavMenuItem, so the expanded state survives rebuilds
                // and is seen by anyone holding the same list.
                item.IsExpanded = !item.IsExpanded;
                RebuildNav();
            };
        }

        return btn;
    }

    /// <summary>
    /// If SelectedItemId matches no shown leaf, such as "" or a page inside a collapsed group,
    /// every button stays unhighlighted.
    /// </summary>
    private void UpdateSelection()
    {
        foreach (var (item, btn) in _leafButtons)
        {
            var selected = item.Id == SelectedItemId;
            // The class is set alongside the brushes; the brushes are local values, so they take
            // priority over style setters on the button itself.
            btn.Classes.Set("selected", selected);
            btn.Background = selected ? SelectedBrush : Brushes.Transparent;
            btn.Foreground = selected ? AccentBrush : TextBrush;
        }
    }

    // ── 颜色 ──────────────────────────────────────────────────────────────────
    private static readonly IBrush TextBrush      = new SolidColorBrush(Color.Parse("#c0c0c0"));
    private static readonly IBrush MutedBrush     = new SolidColorBrush(Color.Parse("#777777"));
    private static readonly IBrush AccentBrush    = new SolidColorBrush(Color.Parse("#00d4ff"));
    /// <summary>
    /// The 33 alpha prefix gives the accent colour at about one-fifth opacity.
    /// </summary>
    private static readonly IBrush SelectedBrush  = new SolidColorBrush(Color.Parse("#3300d4ff"));
    private static readonly IBrush SeparatorBrush = new SolidColorBrush(Color.Parse("#33ffffff"));
}
