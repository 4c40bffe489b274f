/*
 * Builds, in code, the visual card for one configuration entry in this page's list. The card is a
 * bordered two-row grid: the upper row holds a header with an icon, title and id, then detail,
 * info and time rows; the lower row holds restore and delete buttons. Most text is bound by
 * property path to whatever DataContext the card inherits. Selection highlight and the restore
 * button's enabled state instead reach up to the enclosing ItemsControl's DataContext. Small
 * static helpers create the shared brushes, labels, bound text blocks and buttons so every card is
 * styled the same way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.Converters;

namespace GardeTro.SimpleDiag.Views
{
    public partial class MyHangarPage : UserControl
    {
        /// <summary>
        /// The item argument is used only as the highlight's converter parameter; if it is not a
        /// BfConfigRecord, the parameter is null. All the path bindings below resolve against the
        /// card's inherited DataContext, not against item directly.
        /// </summary>
        private Border BuildConfigCard(object? item)
        {
            var card = new Border
            {
                Background = Brush(0xFF0D0D14),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(10, 6, 10, 0),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The highlight compares SelectedConfigId with this card's ConfigId through the
            // EqualityToBorderBrushConverter resource. FindResource runs
            // while the card is being built, so that resource must be reachable from this page at
            // that point. Otherwise the cast yields a null converter.
            card.Bind(
                Border.BorderBrushProperty,
                new ReflectionBinding("DataContext.SelectedConfigId")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), Tree = TreeType.Logical },
                    Converter = this.FindResource("EqualityToBorderBrushConverter") as IValueConverter,
                    ConverterParameter = (item as BfConfigRecord)?.ConfigId,
                }
            );
            // The hover, press and initialization handlers are page methods that receive the card
            // as sender. One handler set is attached for each card built.
            card.PointerEntered += ListItem_PointerEntered;
            card.PointerExited += ListItem_PointerExited;
            // Pressing anywhere on the card that does not handle the press itself raises the
            // page's selection handler.
            card.PointerPressed += SelectConfig_Click;
            card.Initialized += ConfigCard_Initialized;

            // The star row gives the body all space left over, while the Auto row sizes the action
            // buttons to their content and keeps them at the bottom.
            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            card.Child = grid;

            var body = new StackPanel { Spacing = 6 };
            Grid.SetRow(body, 0);
            grid.Children.Add(body);

            // The header lays out a fixed 36 by 36 icon tile next to a vertical stack of a title
            // row and a detail row.
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            body.Children.Add(header);

            header.Children.Add(
                new Border
                {
                    Background = Brush(0xFF1A3A5C),
                    CornerRadius = new CornerRadius(6),
                    Width = 36,
                    Height = 36,
                    Child = new TextBlock
                    {
                        Text = "⚙",
                        FontSize = 18,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brush(0xFF00D4FF),
                    },
                }
            );

            var headerText = new StackPanel();
            header.Children.Add(headerText);

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            headerText.Children.Add(titleRow);
            var title = Label("配置", 13, 0xFFE6EDF3);
            title.FontWeight = FontWeight.SemiBold;
            titleRow.Children.Add(title);
            // ConfigId is shown next to the fixed title text. The same value, taken from item
            // rather than from the binding, drives the border highlight.
            var configId = BoundText(new ReflectionBinding("ConfigId"), 13, 0xFFE6EDF3);
            configId.FontWeight = FontWeight.SemiBold;
            titleRow.Children.Add(configId);

            var detailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            headerText.Children.Add(detailRow);
            var firmwareVersion = BoundText(new ReflectionBinding("FirmwareVersion"), 12, 0xFF00D4FF);
            firmwareVersion.FontWeight = FontWeight.SemiBold;
            detailRow.Children.Add(firmwareVersion);
            detailRow.Children.Add(BoundText(new ReflectionBinding("FirmwareType"), 12, 0xFFE6EDF3));
            detailRow.Children.Add(BoundText(new ReflectionBinding("BoardName"), 12, 0xFFE6EDF3));
            detailRow.Children.Add(BoundText(new ReflectionBinding("ImportSourceDisplay"), 11, 0xFF888888));
            // The score is formatted to one decimal, so 7.86 renders as 评分 7.9. The fallback shows
            // 评分 0.0 when the Score path cannot be resolved.
            detailRow.Children.Add(
                BoundText(
                    new ReflectionBinding("Score")
                    {
                        StringFormat = "评分 {0:F1}",
                        FallbackValue = "评分 0.0",
                    },
                    11,
                    0xFFFFAA55
                )
            );

            // The info row alternates grey field labels and brighter bound values, separated by
            // dim bar characters.
            var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            body.Children.Add(infoRow);
            infoRow.Children.Add(Label("名称:", 11, 0xFF666666));
            infoRow.Children.Add(BoundText(new ReflectionBinding("CraftName"), 11, 0xFFAAAAAA));
            infoRow.Children.Add(Label("|", 11, 0xFF444444));
            infoRow.Children.Add(Label("大小:", 11, 0xFF666666));
            infoRow.Children.Add(BoundText(new ReflectionBinding("FileSizeDisplay"), 11, 0xFFAAAAAA));
            infoRow.Children.Add(Label("|", 11, 0xFF444444));
            infoRow.Children.Add(BoundText(new ReflectionBinding("Notes"), 11, 0xFFAAAAAA));

            var timeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            body.Children.Add(timeRow);
            timeRow.Children.Add(Label("导入时间:", 11, 0xFF666666));
            // The UploadedAt value goes through UtcToLocalConverter, with the date-time pattern
            // passed as the converter parameter.
            timeRow.Children.Add(
                BoundText(
                    new ReflectionBinding("UploadedAt")
                    {
                        Converter = UtcToLocalConverter.Instance,
                        ConverterParameter = "yyyy-MM-dd HH:mm:ss",
                    },
                    11,
                    0xFF666666
                )
            );

            // ZIndex 10 draws the action row above the body if the two ever overlap in the grid.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 8, 0, 0),
                ZIndex = 10,
            };
            Grid.SetRow(actions, 1);
            grid.Children.Add(actions);

            var restoreButton = ActionButton("🔄 恢复配置", 0xFF1A3A5C, 0xFF00D4FF);
            // Restore follows the list's IsConnected, not the card's item, so it stays disabled
            // while no controller is connected. The ancestor lookup resolves only once the card
            // sits inside an ItemsControl.
            restoreButton.Bind(
                InputElement.IsEnabledProperty,
                new ReflectionBinding("DataContext.IsConnected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), Tree = TreeType.Logical },
                }
            );
            restoreButton.Click += OnRestoreClicked;
            actions.Children.Add(restoreButton);

            var deleteButton = ActionButton("🗑\uFE0F 删除", 0xFF3A1A1A, 0xFFFF6B6B);
            deleteButton.Click += DeleteConfigButton_Click;
            actions.Children.Add(deleteButton);

            return card;
        }

        /// <summary>
        /// The uint is read as ARGB, so a leading FF byte gives a fully opaque brush. A new brush
        /// is created on every call.
        /// </summary>
        private static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);

        private static TextBlock Label(string text, double fontSize, uint color) =>
            new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = Brush(color),
            };

        /// <summary>
        /// Each call binds Text to the binding object it is given, so callers pass a freshly
        /// constructed binding per text block.
        /// </summary>
        private static TextBlock BoundText(BindingBase binding, double fontSize, uint color)
        {
            var textBlock = new TextBlock { FontSize = fontSize, Foreground = Brush(color) };
            textBlock.Bind(TextBlock.TextProperty, binding);
            return textBlock;
        }

        /// <summary>
        /// Both action buttons share font size, padding, corner radius and zero border thickness,
        /// and differ only in content and colors.
        /// </summary>
        private static Button ActionButton(string content, uint background, uint foreground) =>
            new Button
            {
                Content = content,
                FontSize = 11,
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(4),
                Background = Brush(background),
                Foreground = Brush(foreground),
                BorderThickness = new Thickness(0),
            };
    }
}
