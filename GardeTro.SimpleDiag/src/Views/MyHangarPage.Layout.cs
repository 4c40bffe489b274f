/*
 * Builds the page's whole visual tree in code: a header row with a bound action button above a
 * two-column grid, with an aircraft list on the left and configuration and flight-log details on
 * the right. InitializeComponent calls BuildLayout, which creates each control, binds it by
 * property name to the DataContext, and registers two named controls in a NameScope that is
 * attached to the page at the end. Only after that can FindControl resolve "BlackboxFilesList"
 * into the field. Aircraft and configuration items are built per item by BuildAircraftListItem and
 * BuildConfigCard on the page instance. Sections show or hide according to boolean view-model
 * properties such as IsHangarEmpty and IsSelectedAircraftVisible.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeTro.SimpleDiag.Views;

public partial class MyHangarPage : UserControl
{
    /// <summary>
    /// Null until InitializeComponent has run, then the StackPanel that BuildLayout registered
    /// under the same name; nothing here gives it children or an items source.
    /// </summary>
    private StackPanel BlackboxFilesList;

    /// <summary>
    /// BuildLayout must run first because it attaches the name scope to the page; before that,
    /// FindControl has no scope in which to resolve the name.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(null, this);
        BlackboxFilesList = this.FindControl<StackPanel>("BlackboxFilesList");
    }

    /// <summary>
    /// Builds the tree from the innermost controls outward and assigns the outermost grid to
    /// root.Content. Only then does it attach and complete the scope, so every Register call must
    /// come before the final two lines.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, MyHangarPage root)
    {
        // Collects named controls while the tree is built; it is not attached to the page until
        // the end of the method.
        var nameScope = new NameScope();

        // Page header: title and hangar action button
        var headerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // Row 0 of rootGrid, the Auto row, so the header takes only the height it needs.
        Grid.SetRow(headerPanel, 0);
        headerPanel.Children.Add(new TextBlock
        {
            Text = "🛩 我的机库",
            FontSize = 24,
            FontWeight = FontWeight.SemiBold
        });

        var hangarActionButton = new Button { Name = "BtnHangarAction" };
        nameScope.Register("BtnHangarAction", hangarActionButton);
        hangarActionButton.Classes.Add("primary-btn");
        // ReflectionBinding finds HangarButtonText on the DataContext by reflection at runtime, so
        // renaming that property breaks the binding without any compile error; the same holds for
        // every binding in this method.
        hangarActionButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("HangarButtonText"));
        hangarActionButton.Click += root.HangarAction_Click;
        // The button is disabled whenever IsConnected is false or cannot be resolved.
        hangarActionButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsConnected"));
        headerPanel.Children.Add(hangarActionButton);

        // Aircraft list card
        var aircraftHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // Row 0 of aircraftGrid.
        Grid.SetRow(aircraftHeader, 0);
        aircraftHeader.Children.Add(new TextBlock
        {
            Text = "✈",
            FontSize = 16,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FFu),
            VerticalAlignment = VerticalAlignment.Center
        });
        aircraftHeader.Children.Add(new TextBlock
        {
            Text = "飞机列表",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        var aircraftCountText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FFu)
        };
        // Shows the collection's Count; the badge updates only if the collection raises a property
        // change for Count.
        aircraftCountText.Bind(TextBlock.TextProperty, new ReflectionBinding("HangarAircrafts.Count"));
        aircraftHeader.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A3A5Cu),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 2, 6, 2),
            Child = aircraftCountText
        });

        var emptyHangarPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 32, 0, 32)
        };
        // Row 1 is Auto, so when IsHangarEmpty hides this panel the row collapses to zero height.
        Grid.SetRow(emptyHangarPanel, 1);
        emptyHangarPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsHangarEmpty"));
        emptyHangarPanel.Children.Add(new TextBlock
        {
            Text = "暂无飞机记录",
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF555555u),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        emptyHangarPanel.Children.Add(new TextBlock
        {
            Text = "连接飞控后点击「新增飞机」添加",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF444444u),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });

        // The template accepts any item type and passes both the item and the template's name
        // scope to BuildAircraftListItem.
        var aircraftItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((item, scope) => root.BuildAircraftListItem(item, scope))
        };
        aircraftItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("HangarAircrafts"));
        var aircraftScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 0),
            Content = aircraftItems
        };
        // Row 2 is the star row, so the ScrollViewer gets a bounded height and can scroll. In an
        // Auto row it would grow with its content instead.
        Grid.SetRow(aircraftScroll, 2);

        var aircraftGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        aircraftGrid.Children.Add(aircraftHeader);
        aircraftGrid.Children.Add(emptyHangarPanel);
        aircraftGrid.Children.Add(aircraftScroll);

        // The right margin of 12 separates this card from the detail column.
        var aircraftCard = new Border
        {
            Margin = new Thickness(0, 0, 12, 0),
            Child = aircraftGrid
        };
        aircraftCard.Classes.Add("content-card");
        // Column 0 of contentGrid, the 0.35* column.
        Grid.SetColumn(aircraftCard, 0);

        // Flight controller configuration section
        var configHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Row 0 of detailGrid. Unlike the badge below, the header has no visibility binding.
        Grid.SetRow(configHeader, 0);
        configHeader.Children.Add(new TextBlock
        {
            Text = "📋",
            FontSize = 14,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FFu),
            VerticalAlignment = VerticalAlignment.Center
        });
        configHeader.Children.Add(new TextBlock
        {
            Text = "飞控配置",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });
        var configCountText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF00D4FFu)
        };
        configCountText.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedAircraftConfigs.Count"));
        var configCountBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A3A5Cu),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 2, 6, 2),
            Child = configCountText
        };
        // The count badge appears only while IsConfigSectionsVisible is true, even though the
        // header beside it stays visible.
        configCountBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsConfigSectionsVisible"));
        configHeader.Children.Add(configCountBadge);

        var emptyConfigPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 24)
        };
        emptyConfigPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsConfigListEmpty"));
        emptyConfigPanel.Children.Add(new TextBlock
        {
            Text = "暂无配置数据",
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF555555u),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        emptyConfigPanel.Children.Add(new TextBlock
        {
            Text = "连接飞控后点击「导入飞控配置」",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF444444u),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });

        var configItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((item, _) => root.BuildConfigCard(item))
        };
        configItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SelectedAircraftConfigs"));

        var configPanel = new StackPanel();
        configPanel.Children.Add(emptyConfigPanel);
        configPanel.Children.Add(configItems);
        // An empty panel of fixed height 8 used as bottom spacing under the cards.
        configPanel.Children.Add(new StackPanel { Height = 8 });

        // These local values take precedence over whatever the content-card style sets for
        // padding, border and corner radius.
        var configCard = new Border
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            CornerRadius = new CornerRadius(0),
            Child = configPanel
        };
        configCard.Classes.Add("content-card");
        // The card and its ScrollViewer are bound to the same property, so both appear and
        // disappear together.
        configCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSelectedAircraftVisible"));

        var configScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Row 1 of detailGrid is Auto. Auto rows measure with unlimited height, so the MaxHeight
        // binding below is what keeps this ScrollViewer bounded and scrollable.
        Grid.SetRow(configScroll, 1);
        configScroll.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSelectedAircraftVisible"));
        configScroll.Padding = new Thickness(0, 0, 12, 0);
        // Looks up the converter from the page first and falls back to the application's
        // resources. If neither yields an IValueConverter, the as-cast gives null and the binding
        // applies no converter.
        var multiplyConverter = (root.TryFindResource("MultiplyConverter", out var multiplyResource)
            ? multiplyResource
            : Application.Current?.FindResource("MultiplyConverter")) as IValueConverter;
        // The source is the nearest Grid above this ScrollViewer in the logical tree, which is
        // detailGrid. Its height passes through the converter to set MaxHeight, and the parameter
        // 0.5 arrives as a string that the converter has to parse.
        configScroll.Bind(Layoutable.MaxHeightProperty, new ReflectionBinding("Bounds.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid), Tree = TreeType.Logical },
            Converter = multiplyConverter,
            ConverterParameter = "0.5"
        });
        configScroll.Content = configCard;

        // Placeholder shown while no aircraft is selected
        var noSelectionPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 32, 0, 32)
        };
        noSelectionPanel.Children.Add(new TextBlock
        {
            Text = "请从左侧选择一架飞机",
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF555555u),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        noSelectionPanel.Children.Add(new TextBlock
        {
            Text = "可查看其配置和飞行数据",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF444444u),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });
        var noSelectionCard = new Border
        {
            Padding = new Thickness(0),
            Child = noSelectionPanel
        };
        noSelectionCard.Classes.Add("content-card");
        // Row 0 with a span of 4 covers every row of detailGrid, so this card overlays the whole
        // detail area.
        Grid.SetRow(noSelectionCard, 0);
        Grid.SetRowSpan(noSelectionCard, 4);
        // This card and the config ScrollViewer are bound to two separate properties; nothing here
        // keeps IsSelectedAircraftVisible and IsSelectedAircraftNotVisible opposite to each other.
        noSelectionCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSelectedAircraftNotVisible"));

        // Flight log section
        var blackboxHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 8)
        };
        // Row 2 of detailGrid is Auto. The header and the card in row 3 share
        // IsBlackboxSectionsVisible.
        Grid.SetRow(blackboxHeader, 2);
        blackboxHeader.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBlackboxSectionsVisible"));
        blackboxHeader.Children.Add(new TextBlock
        {
            Text = "📦",
            FontSize = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFFF9500u),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Shows the selected configuration's title inside the flight-log header.
        var configTitleText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFE6EDF3u)
        };
        configTitleText.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedConfigTitle"));
        blackboxHeader.Children.Add(configTitleText);
        var blackboxCountText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFFF9500u)
        };
        // Shows how many flight logs belong to the selected configuration.
        blackboxCountText.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedConfigBlackboxes.Count"));
        blackboxHeader.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF332200u),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 2, 6, 2),
            Child = blackboxCountText
        });

        var emptyBlackboxPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 24)
        };
        emptyBlackboxPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBlackboxListEmpty"));
        emptyBlackboxPanel.Children.Add(new TextBlock
        {
            Text = "暂无黑盒子数据",
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF555555u),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        emptyBlackboxPanel.Children.Add(new TextBlock
        {
            Text = "该配置下没有关联的飞行日志",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF444444u),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });

        var blackboxFilesList = new StackPanel { Name = "BlackboxFilesList" };
        // Registered so that InitializeComponent can look it up by name once the scope is
        // attached.
        nameScope.Register("BlackboxFilesList", blackboxFilesList);
        var blackboxScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 0),
            Content = blackboxFilesList
        };
        // Row 1 is the star row of blackboxGrid. The empty-state panel has no row set and
        // therefore sits in row 0, which is Auto.
        Grid.SetRow(blackboxScroll, 1);

        var blackboxGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        blackboxGrid.Children.Add(emptyBlackboxPanel);
        blackboxGrid.Children.Add(blackboxScroll);

        var blackboxCard = new Border
        {
            Padding = new Thickness(0)
        };
        // Row 3 is the star row of detailGrid, so the flight-log card takes whatever height the
        // rows above leave.
        Grid.SetRow(blackboxCard, 3);
        blackboxCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBlackboxSectionsVisible"));
        blackboxCard.BorderThickness = new Thickness(0);
        blackboxCard.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
        blackboxCard.Child = blackboxGrid;

        // Rows hold, in order, the config header, the config ScrollViewer, the flight-log header
        // and the flight-log card; noSelectionCard spans all four.
        var detailGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        Grid.SetColumn(detailGrid, 1);
        detailGrid.Children.Add(configHeader);
        detailGrid.Children.Add(configScroll);
        // Added after the config controls, so at equal ZIndex it draws on top of them where they
        // overlap.
        detailGrid.Children.Add(noSelectionCard);
        detailGrid.Children.Add(blackboxHeader);
        detailGrid.Children.Add(blackboxCard);

        // The width splits in proportion: at 1000 px the list column gets 350 and the detail
        // column 650.
        var contentGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("0.35*,0.65*") };
        Grid.SetRow(contentGrid, 1);
        contentGrid.Children.Add(aircraftCard);
        contentGrid.Children.Add(detailGrid);

        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        rootGrid.Children.Add(headerPanel);
        rootGrid.Children.Add(contentGrid);

        // The tree is assigned as content before the name scope is attached; the
        // attach-and-complete order below must stay at the end.
        root.Content = rootGrid;

        NameScope.SetNameScope(root, nameScope);
        // Completing the scope marks it finished, after which no further names can be registered
        // in it.
        nameScope.Complete();
    }
}
