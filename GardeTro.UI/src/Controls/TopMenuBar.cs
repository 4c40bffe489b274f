/*
 * Builds a horizontal menu bar of buttons from a tree of TopMenuItem records and rebuilds it
 * whenever a new Items list is assigned. A top-level item with children opens a MenuFlyout, and
 * nested children become nested MenuItems through recursion. A leaf with a Command runs it on
 * click and then raises both MenuItemClicked and MenuAction. The _openButton field records which
 * top-level flyout is showing. Hovering another top-level button while a flyout is open moves the
 * open menu to that button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GardeTro.UI.Controls;

/// <summary>
/// 菜单项数据。
/// Icon: 可选的 emoji 或 Material 字符，显示在文字左侧。
/// Shortcut: 可选的快捷键提示（右对齐，#777 色）。
/// Children.Count &gt; 0 表示有子菜单。
/// IsSeparator = true 表示分割线。
/// IsDanger = true 表示危险操作（红色）。
/// </summary>
public class TopMenuItem
{
    /// <summary>
    /// Id and Label are what the bar reports in MenuItemClicked and MenuAction after the item's
    /// Command has run.
    /// </summary>
    public string Id        { get; set; } = "";
    public string Label     { get; set; } = "";
    public string? Icon     { get; set; }
    public bool   IsSeparator { get; set; }
    public bool   IsEnabled   { get; set; } = true;
    public string? Shortcut   { get; set; }
    public bool   IsDanger    { get; set; }
    public List<TopMenuItem> Children { get; set; } = new();
    public Action? Command    { get; set; }

    /// <summary>
    /// A separator is never a leaf, even though it has no children. A non-separator item with an
    /// empty Children list is a leaf.
    /// </summary>
    public bool IsLeaf       => !IsSeparator && Children.Count == 0;
    public bool HasChildren  => Children.Count > 0;
}

/// <summary>
/// 菜单点击事件参数。
/// </summary>
public class TopMenuEventArgs(string itemId, string itemLabel) : EventArgs
{
    public string ItemId    { get; } = itemId;
    public string ItemLabel { get; } = itemLabel;
}

/// <summary>
/// 顶部菜单栏。
/// Items 列表中每项若有非空 Children，则点击时弹出 MenuFlyout 下拉菜单，
/// 子项若还有自己的 Children，则递归构建为嵌套子菜单。
/// </summary>
public class TopMenuBar : Border
{
    private readonly StackPanel _menuPanel;

    /// <summary>
    /// Only assigning a different list raises the change notification that rebuilds the bar. Adding
    /// to or removing from the current list in place needs an explicit Rebuild call.
    /// </summary>
    public static readonly StyledProperty<List<TopMenuItem>> ItemsProperty =
        AvaloniaProperty.Register<TopMenuBar, List<TopMenuItem>>(nameof(Items), new());

    public List<TopMenuItem> Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public event Action<string>? MenuItemClicked;
    public event EventHandler<TopMenuEventArgs>? MenuAction;

    public TopMenuBar()
    {
        _menuPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0
        };

        Child = _menuPanel;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);

        // The handler rebuilds whichever TopMenuBar instance had its Items value changed.
        ItemsProperty.Changed.AddClassHandler<TopMenuBar>((x, _) => x.Rebuild());
    }

    // 当前展开的按钮（用于 hover-switch）
    private Button? _openButton;

    // ── 构建 UI ──────────────────────────────────────────────────────────────

    public void Rebuild()
    {
        _menuPanel.Children.Clear();
        // The old buttons and their flyouts are discarded, so a stale reference to one of them
        // would break the hover-switch check.
        _openButton = null;

        if (Items is not { Count: > 0 }) return;

        foreach (var item in Items)
        {
            var btn = CreateTopLevelButton(item);
            _menuPanel.Children.Add(btn);
        }
    }

    private Button CreateTopLevelButton(TopMenuItem item)
    {
        // With Icon "X" and Label "File", the button text becomes "X  File", with two spaces
        // between them. Without an icon, only the label is shown.
        var label = string.IsNullOrEmpty(item.Icon) ? item.Label : $"{item.Icon}  {item.Label}";

        var btn = new Button
        {
            Content   = label,
            Classes   = { "menu-bar-btn" },
            IsEnabled = item.IsEnabled
        };

        // Because of the else-if below, an item that has children never gets its own Command
        // wired.
        if (item.HasChildren)
        {
            // 有子菜单：设置 Flyout，支持 hover-switch
            var flyout = BuildMenuFlyout(item.Id, item.Children);
            btn.Flyout = flyout;

            // Opened and Closed keep _openButton pointing at this button only while its flyout is
            // showing. Closed clears the field only if no other button has taken it over.
            flyout.Opened += (_, _) => _openButton = btn;
            flyout.Closed += (_, _) =>
            {
                if (_openButton == btn) _openButton = null;
            };

            // 鼠标悬停时，如果已有菜单展开则切换
            btn.PointerEntered += (_, _) =>
            {
                // Switching only happens while a different top-level flyout is already open.
                // Hovering with nothing open does nothing.
                if (_openButton is not null && _openButton != btn)
                {
                    _openButton.Flyout?.Hide();
                    btn.Flyout?.ShowAt(btn);
                }
            };
        }
        else if (item.Command is not null)
        {
            btn.Click += (_, _) =>
            {
                // The events fire only after Command returns normally. If Command throws, the
                // exception is swallowed and neither event is raised.
                try { item.Command(); FireEvents(item.Id, item.Label); }
                catch (Exception) { /* 命令执行失败静默忽略 */ }
            };
        }

        return btn;
    }

    // ── 构建 MenuFlyout ───────────────────────────────────────────────────────
    // items 为子菜单的直接子项列表，每项若有自己的子项则递归构建嵌套 MenuItem

    private MenuFlyout BuildMenuFlyout(string ownerId, List<TopMenuItem> items)
    {
        var flyout = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };

        foreach (var it in items)
        {
            // Separator entries become Separator controls. Every other entry goes through
            // BuildMenuItem, which recurses into its children.
            if (it.IsSeparator)
            {
                flyout.Items.Add(new Separator());
                continue;
            }

            flyout.Items.Add(BuildMenuItem(ownerId, it));
        }
        return flyout;
    }

    // 构建单个 MenuItem；它自身可能有子项（嵌套子菜单）
    private MenuItem BuildMenuItem(string ownerId, TopMenuItem item)
    {
        var mi = new MenuItem
        {
            Header    = BuildHeader(item),
            IsEnabled = item.IsEnabled
        };

        // The icon is drawn as centred text in a fixed 20-unit column.
        if (!string.IsNullOrEmpty(item.Icon))
            mi.Icon = new TextBlock { Text = item.Icon, FontSize = 14, Width = 20, TextAlignment = TextAlignment.Center };

        if (item.IsDanger)
            mi.Foreground = DangerBrush;

        // Children are added as nested items using the same rules, so submenus can be nested to
        // any depth. As with top-level buttons, the parent's Command is ignored when it has
        // children.
        if (item.HasChildren)
        {
            foreach (var child in item.Children)
            {
                if (child.IsSeparator)
                    mi.Items.Add(new Separator());
                else
                    mi.Items.Add(BuildMenuItem(ownerId, child));
            }
        }
        else if (item.Command is not null)
        {
            mi.Click += (_, _) =>
            {
                try { item.Command(); FireEvents(item.Id, item.Label); }
                catch (Exception) { /* 命令执行失败静默忽略 */ }
            };
        }

        return mi;
    }

    // 构建 header：文字 + 右对齐快捷键（#777）
    private static object BuildHeader(TopMenuItem item)
    {
        // Without a shortcut, the header is just the label string.
        if (string.IsNullOrEmpty(item.Shortcut))
            return item.Label;

        // The star column gives the label the remaining width, and the auto column pushes the
        // shortcut to the right edge. The 36-unit left margin keeps the two apart.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var txt = new TextBlock { Text = item.Label, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(txt);
        Grid.SetColumn(txt, 0);

        var hint = new TextBlock
        {
            Text              = item.Shortcut,
            Foreground        = ShortcutBrush,
            FontSize          = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(36, 0, 0, 0)
        };
        grid.Children.Add(hint);
        Grid.SetColumn(hint, 1);

        return grid;
    }

    private void FireEvents(string id, string label)
    {
        // MenuItemClicked fires first with only the id. MenuAction then fires with the sender, id
        // and label.
        MenuItemClicked?.Invoke(id);
        MenuAction?.Invoke(this, new TopMenuEventArgs(id, label));
    }

    // ── 颜色 ──────────────────────────────────────────────────────────────────
    private static readonly IBrush DangerBrush    = new SolidColorBrush(Color.Parse("#f85149"));
    private static readonly IBrush ShortcutBrush  = new SolidColorBrush(Color.Parse("#777777"));
    private static readonly IBrush DisabledBrush  = new SolidColorBrush(Color.Parse("#555555"));
}
