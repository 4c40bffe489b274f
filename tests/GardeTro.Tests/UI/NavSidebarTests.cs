/*
 * Checks NavSidebar alone in a 400 by 400 headless window. Show places it left-aligned, ItemButton
 * finds an item's button by its label text, and Click sends a press and release at the button's
 * centre. Hit testing and the sidebar's own pointer handling therefore run as for real input. The
 * tests cover selecting a leaf, opening and closing a parent, and the collapsed width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GardeTro.UI.Controls;
using Xunit;

namespace GardeTro.Tests.UI;

public class NavSidebarTests
{
    private static (Window, NavSidebar) Show(List<NavMenuItem> items)
    {
        // Left alignment keeps the window from stretching the sidebar, so its Bounds width follows
        // ExpandedWidth or CollapsedWidth.
        var sidebar = new NavSidebar { Items = items, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var window = new Window { Width = 400, Height = 400, Content = sidebar };
        window.Show();
        return (window, sidebar);
    }

    /// <summary>
    /// Takes the first button whose descendants include a TextBlock with exactly the label, so
    /// labels must be unique among the items.
    /// </summary>
    private static Button ItemButton(NavSidebar sidebar, string label) =>
        sidebar.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label));

    private static void Click(Window window, Control target)
    {
        var p = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
    }

    [AvaloniaFact]
    public void ClickOnLeafRaisesItsIdAndHighlightsIt()
    {
        var (window, sidebar) = Show([
            new() { Id = "connection", Icon = "🔌", Label = "连接" },
            new() { Id = "blackbox", Icon = "📦", Label = "黑盒子" }]);
        sidebar.SelectedItemId = "connection";
        string? requested = null;
        sidebar.NavigationRequested += id => requested = id;

        Click(window, ItemButton(sidebar, "黑盒子"));

        Assert.Equal("blackbox", requested);
        Assert.Equal("blackbox", sidebar.SelectedItemId);
        // Selection moves: the clicked item gains the "selected" class and the previous one loses
        // it.
        Assert.Contains("selected", ItemButton(sidebar, "黑盒子").Classes);
        Assert.DoesNotContain("selected", ItemButton(sidebar, "连接").Classes);
    }

    [AvaloniaFact]
    public void ParentShowsAndHidesItsChildren()
    {
        var parent = new NavMenuItem { Id = "plugins", Icon = "💼", Label = "扩展功能",
            Children = [new() { Id = "plugin:x", Icon = "🔌", Label = "插件X" }] };
        var (window, sidebar) = Show([parent]);
        bool ChildShown() => sidebar.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "插件X");

        // Children start hidden; each click on the parent flips them between shown and hidden.
        Assert.False(ChildShown());
        Click(window, ItemButton(sidebar, "扩展功能"));
        Assert.True(ChildShown());
        Click(window, ItemButton(sidebar, "扩展功能"));
        Assert.False(ChildShown());
    }

    [AvaloniaFact]
    public void IsCollapsedSwitchesWidth()
    {
        var (window, sidebar) = Show([new() { Id = "connection", Icon = "🔌", Label = "连接" }]);
        // The widths are set after showing; the next layout pass applies them.
        sidebar.ExpandedWidth = 180;
        sidebar.CollapsedWidth = 56;

        sidebar.IsCollapsed = true;
        // Bounds changes only at layout, so UpdateLayout runs before each width check.
        window.UpdateLayout();
        Assert.Equal(56, sidebar.Bounds.Width);

        sidebar.IsCollapsed = false;
        window.UpdateLayout();
        Assert.Equal(180, sidebar.Bounds.Width);
    }
}
