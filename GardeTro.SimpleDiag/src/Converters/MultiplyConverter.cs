using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>数值 × 参数（如 "0.5"），用于按比例限制高度</summary>
public class MultiplyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The factor is parsed invariantly, so "0.5" means one half whatever the UI culture.
        if (value is not double d) return value;
        var factor = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 1.0;
        return d * factor;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
