/*
 * Maps a bound boolean to a green or red brush for status display.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>bool → 状态颜色（true 绿色，false 红色，与连接状态点一致）</summary>
public class BoolToBrushConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives green; false, null and non-bool values all give red, and each call
    /// creates a new brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new SolidColorBrush(Color.Parse(value is true ? "#00ff88" : "#ff4757"));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
