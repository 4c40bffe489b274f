using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>Toast 类型（success/error/warning/info）→ 边框颜色</summary>
public class ToastTypeToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any type other than success, error or warning is drawn as info, as ShowToast does for
        // its icon.
        return (value as string) switch
        {
            "success" => new SolidColorBrush(Color.Parse("#00ff88")),
            "error" => new SolidColorBrush(Color.Parse("#ff4757")),
            "warning" => new SolidColorBrush(Color.Parse("#ffa502")),
            _ => new SolidColorBrush(Color.Parse("#00d4ff"))
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
