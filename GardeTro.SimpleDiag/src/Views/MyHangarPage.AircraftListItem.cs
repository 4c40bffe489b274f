/*
 * Builds in code the visual tree for one aircraft entry in a list: a card with an icon, name and
 * hardware id on the left and a rating button on the right, and below them a row with firmware
 * details, an online badge and the average score. Nearly all text and state comes from reflection
 * bindings. These look up properties by name at runtime on the DataContext that the card inherits
 * from its item. The selection highlight instead binds to the enclosing ItemsControl's
 * DataContext. Pointer, press, double-tap, click and context-menu behaviour is wired to handlers
 * and resources that live elsewhere in the page class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using System;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.Converters;
using GardeTro.SimpleDiag.ViewModels;

namespace GardeTro.SimpleDiag.Views;

public partial class MyHangarPage : UserControl
{
    /// <summary>
    /// The item argument is used only for the selection converter's parameter, and scope is not
    /// read. The other bindings work only once the returned Border inherits the item as its
    /// DataContext.
    /// </summary>
    private Control BuildAircraftListItem(object? item, INameScope scope)
    {
        var itemBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF0D0D14),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The binding walks the logical tree up to the nearest ItemsControl, so it reads that
        // control's view model rather than the item. The converter compares SelectedAircraftId
        // with this item's AircraftId. If item is not an AircraftRecord, the parameter is null.
        itemBorder.Bind(Border.BorderBrushProperty, new ReflectionBinding("DataContext.SelectedAircraftId")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), Tree = TreeType.Logical },
            Converter = this.FindResource("EqualityToBorderBrushConverter") as IValueConverter,
            ConverterParameter = (item as AircraftRecord)?.AircraftId,
        });
        // The thickness is fixed, so selection changes only the brush and the card keeps the same
        // size.
        itemBorder.BorderThickness = new Thickness(1);
        itemBorder.PointerEntered += ListItem_PointerEntered;
        itemBorder.PointerExited += ListItem_PointerExited;
        // A press anywhere on the card, including over its text, goes to SelectAircraft_Click.
        itemBorder.PointerPressed += SelectAircraft_Click;
        // Double taps are a routed event, so they are attached through AddHandler instead of a CLR
        // event.
        itemBorder.AddHandler((RoutedEvent)InputElement.DoubleTappedEvent, new EventHandler<RoutedEventArgs>(ViewAircraftDetail_Click));
        itemBorder.Cursor = new Cursor(StandardCursorType.Hand);
        // The as cast leaves the card without a context menu if the resource is missing or has
        // another type.
        itemBorder.ContextMenu = this.FindResource("AircraftContextMenu") as ContextMenu;

        var content = new StackPanel { Spacing = 4 };
        itemBorder.Child = content;

        // The star column takes the remaining width, which pushes the auto-sized rate button to
        // the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
        };
        content.Children.Add(headerGrid);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        Grid.SetColumn(titleRow, 0);
        headerGrid.Children.Add(titleRow);

        var iconBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A3A5C),
            CornerRadius = new CornerRadius(4),
            Width = 28,
            Height = 28,
            Child = new TextBlock
            {
                Text = "✈",
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFF00D4FF),
            },
        };
        titleRow.Children.Add(iconBorder);

        var namePanel = new StackPanel();
        titleRow.Children.Add(namePanel);

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFE6EDF3),
        };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        namePanel.Children.Add(nameText);

        var idRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        namePanel.Children.Add(idRow);

        var hardwareIdText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF8B949E),
            FontFamily = new FontFamily("Consolas"),
        };
        hardwareIdText.Bind(TextBlock.TextProperty, new ReflectionBinding("HardwareIdDisplay"));
        idRow.Children.Add(hardwareIdText);

        var rateButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0xFF2A2A4A),
            Foreground = new ImmutableSolidColorBrush(0xFFAAFFAA),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(rateButton, 1);
        // A binding with no path targets the whole item, so the converter decides enabling from
        // the full record rather than from one property.
        rateButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding
        {
            Converter = CanRateDroneTypeConverter.Instance,
        });
        ToolTip.SetTip(rateButton, "点击给机型/机架评分");
        // Tag is bound to the item itself, which passes the item to OnRateClicked through the
        // sender.
        rateButton.Bind(Control.TagProperty, new ReflectionBinding());
        rateButton.Click += OnRateClicked;
        headerGrid.Children.Add(rateButton);

        var ratingText = new TextBlock { FontSize = 10 };
        // This also binds to the whole item, so the button label comes from the converter's view
        // of the record.
        ratingText.Bind(TextBlock.TextProperty, new ReflectionBinding
        {
            Converter = DroneTypeRatingConverter.Instance,
        });
        rateButton.Content = ratingText;

        // The left margin of 36 equals the 28-pixel icon plus the title row's 8-pixel spacing,
        // which lines the details up under the name.
        var detailRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(36, 0, 0, 0),
        };
        content.Children.Add(detailRow);

        var firmwareTypeText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FF),
        };
        firmwareTypeText.Bind(TextBlock.TextProperty, new ReflectionBinding("FirmwareType"));
        detailRow.Children.Add(firmwareTypeText);

        var firmwareVersionText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FF),
        };
        firmwareVersionText.Bind(TextBlock.TextProperty, new ReflectionBinding("FirmwareVersion"));
        detailRow.Children.Add(firmwareVersionText);

        var onlineBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A3A5C),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
        };
        // The badge is shown only while IsCurrentConnected is true.
        onlineBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsCurrentConnected"));
        onlineBadge.Child = new TextBlock
        {
            Text = "在线",
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF00FF88),
        };
        detailRow.Children.Add(onlineBadge);

        var scoreText = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFFFAA55),
        };
        // A null score or an unresolved path shows a zero score. Other values get one decimal
        // place, so 4.36 is shown as 4.4.
        scoreText.Bind(TextBlock.TextProperty, new ReflectionBinding("AvgScore")
        {
            StringFormat = "评分 {0:F1}",
            TargetNullValue = "评分 0.0",
            FallbackValue = "评分 0.0",
        });
        detailRow.Children.Add(scoreText);

        // Only the outer border is returned, and every other element is reachable through its
        // Child.
        return itemBorder;
    }
}
