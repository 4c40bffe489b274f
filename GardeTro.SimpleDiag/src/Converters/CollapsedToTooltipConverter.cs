/*
 * Turns the collapsed flag into tooltip content for sidebar items.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>侧边栏折叠时把标签（参数）作为提示显示，展开时不显示提示</summary>
public class CollapsedToTooltipConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true returns the parameter; false, null or any other value returns null, which
    /// leaves the tooltip empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? parameter : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
