/*
 * Highlights the selected list item's border by comparing IDs as text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>列表项 ID 等于选中 ID（参数）时显示选中边框，否则显示默认边框</summary>
public class EqualityToBorderBrushConverter : IValueConverter
{
    /// <summary>
    /// Both brushes are created once and shared by every conversion.
    /// </summary>
    private static readonly SolidColorBrush SelectedBorderBrush = new(Color.Parse("#00aaff"));
    private static readonly SolidColorBrush DefaultBorderBrush = new(Color.Parse("#33ffffff"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Ids are compared as text, so a null id never matches.
        var id = value?.ToString();
        // An empty id is rejected as well, so an empty parameter never marks an item; 42 against
        // "42" matches because both become text.
        return !string.IsNullOrEmpty(id) && id == parameter?.ToString() ? SelectedBorderBrush : DefaultBorderBrush;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
