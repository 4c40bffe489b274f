/*
 * Builds the dialog and, in code, the template for each blackbox record in a list: an icon column
 * beside a stacked panel of text lines bound to the record's CraftName, FirmwareVersion,
 * BoardName, Notes and UploadedAt. The constructor loads the markup, points DataContext at the
 * view model, then builds the layout, in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 飞控黑匣子导入对话框
/// </summary>
public partial class BlackboxImportDialog : Window
{
    /// <summary>
    /// Shared by every dialog instance. The lambda ignores both arguments and calls BuildRecordItem
    /// each time, so each item gets its own control tree, since a control can have only one parent.
    /// </summary>
    private static readonly FuncDataTemplate<object> RecordItemTemplate =
        new((_, _) => BuildRecordItem());

    public BlackboxImportDialog()
    {
        InitializeComponent();
        DataContext = _viewModel;
        BuildLayout();
    }

    /// <summary>
    /// The controls bind by path against whatever DataContext the templated item supplies, so the
    /// record type must expose these property names.
    /// </summary>
    private static Control BuildRecordItem()
    {
        // The Auto column fits the icon; the star column gives the text panel all remaining width.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star)
            },
            Margin = new Thickness(4)
        };

        root.Children.Add(new TextBlock
        {
            Text = "📋",
            FontSize = 16,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        var info = new StackPanel { Spacing = 2 };
        Grid.SetColumn(info, 1);
        root.Children.Add(info);

        var craftName = new TextBlock
        {
            FontSize = 14,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#E6EDF3"))
        };
        craftName.Bind(TextBlock.TextProperty, new Binding("CraftName"));
        info.Children.Add(craftName);

        var versionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        info.Children.Add(versionRow);

        var firmware = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#8B949E"))
        };
        firmware.Bind(TextBlock.TextProperty, new Binding("FirmwareVersion"));
        versionRow.Children.Add(firmware);

        var board = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#484F58"))
        };
        board.Bind(TextBlock.TextProperty, new Binding("BoardName"));
        versionRow.Children.Add(board);

        var notes = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#555555")),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 40
        };
        notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
        // Hides the notes line when Notes is null or empty, so the panel leaves no blank gap;
        // MaxHeight caps long notes at about three lines.
        notes.Bind(Visual.IsVisibleProperty, new Binding("Notes") { Converter = StringConverters.IsNotNullOrEmpty });
        info.Children.Add(notes);

        var uploadedAt = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#484F58"))
        };
        // The format renders UploadedAt as year-month-day and 24-hour hours:minutes.
        uploadedAt.Bind(TextBlock.TextProperty, new Binding("UploadedAt") { StringFormat = "{0:yyyy-MM-dd HH:mm}" });
        info.Children.Add(uploadedAt);

        return root;
    }
}
