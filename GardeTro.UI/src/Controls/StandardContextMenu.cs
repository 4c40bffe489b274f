/*
 * Builds Avalonia context menus fluently. Each Add call creates a MenuItem or Separator, appends
 * it to a private list and returns the same builder so calls can be chained. Every AddItem
 * overload funnels into the full one, and AddSubMenu runs a callback on a fresh nested builder
 * before moving that builder's items under a new MenuItem. Build, AttachTo and the implicit
 * conversion all produce a ContextMenu holding the accumulated controls.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace GardeTro.UI.Controls;

public class StandardContextMenu
{
    private readonly List<Control> _items = new();

    /// <summary>
    /// The constructor is private, so callers start from Create. AddSubMenu can still construct
    /// nested builders directly.
    /// </summary>
    private StandardContextMenu()
    {
    }

    public static StandardContextMenu Create() => new StandardContextMenu();

    /// <summary>
    /// A danger item keeps its click handler and only gets a red foreground. A null onClick or
    /// gesture leaves the item without one.
    /// </summary>
    public StandardContextMenu AddItem(string header, string? icon, EventHandler<RoutedEventArgs>? onClick = null,
        bool isDanger = false, bool isEnabled = true, KeyGesture? gesture = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = isEnabled };
        
        ApplyIcon(item, icon);
        
        if (isDanger)
        {
            item.Foreground = new SolidColorBrush(Color.Parse("#f85149"));
        }
        
        if (onClick != null)
        {
            item.Click += onClick;
        }
        
        if (gesture != null)
        {
            item.InputGesture = gesture;
        }
        
        _items.Add(item);
        return this;
    }

    /// <summary>
    /// With three arguments, C# prefers the overload that needs no optional parameters, so this
    /// call reaches the icon/onClick overload, which then calls the full one.
    /// </summary>
    public StandardContextMenu AddItem(string header, EventHandler<RoutedEventArgs>? onClick)
    {
        return AddItem(header, null, onClick);
    }

    public StandardContextMenu AddItem(string header, string? icon, EventHandler<RoutedEventArgs>? onClick)
    {
        return AddItem(header, icon, onClick, false, true, null);
    }

    public StandardContextMenu AddItem(string header, string? icon, KeyGesture? gesture, EventHandler<RoutedEventArgs>? onClick = null,
        bool isDanger = false)
    {
        return AddItem(header, icon, onClick, isDanger, true, gesture);
    }

    public StandardContextMenu AddItem(string header, string? icon)
    {
        return AddItem(header, icon, null, false, true, null);
    }

    public StandardContextMenu AddSeparator()
    {
        _items.Add(new Separator());
        return this;
    }

    /// <summary>
    /// configure runs completely before the parent MenuItem exists, so items added to the nested
    /// builder later are not picked up.
    /// </summary>
    public StandardContextMenu AddSubMenu(string header, string? icon, Action<StandardContextMenu> configure)
    {
        var subMenu = new StandardContextMenu();
        configure(subMenu);
        
        var item = new MenuItem { Header = header };
        ApplyIcon(item, icon);
        
        foreach (var subItem in subMenu._items)
        {
            item.Items.Add(subItem);
        }
        
        _items.Add(item);
        return this;
    }

    public StandardContextMenu AddSubMenu(string header, Action<StandardContextMenu> configure)
    {
        return AddSubMenu(header, null, configure);
    }

    public ContextMenu Build()
    {
        var menu = new ContextMenu();
        
        foreach (var item in _items)
        {
            menu.Items.Add(item);
        }
        
        return menu;
    }

    public void AttachTo(Control control)
    {
        control.ContextMenu = Build();
    }

    public static implicit operator ContextMenu(StandardContextMenu builder) => builder.Build();

    /// <summary>
    /// A null or empty icon leaves the item without an icon. Otherwise the text goes into a 20-wide
    /// centred TextBlock, so icons of different widths occupy the same column.
    /// </summary>
    private static void ApplyIcon(MenuItem item, string? iconText)
    {
        if (string.IsNullOrEmpty(iconText))
        {
            return;
        }
        
        var iconBlock = new TextBlock
        {
            Text = iconText,
            FontSize = 14,
            Width = 20,
            TextAlignment = TextAlignment.Center
        };
        
        item.Icon = iconBlock;
    }
}
