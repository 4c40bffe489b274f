/*
 * Value converters for the hangar list. One turns stored UTC times into local text; the others
 * derive the rating button's enabled state and label from an AircraftRecord.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using GardeTro.Comm.Client.Data;

namespace GardeTro.SimpleDiag.Converters;

/// <summary>UTC 时间 → 本地时间字符串，格式取自 ConverterParameter</summary>
public class UtcToLocalConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one instance can serve every binding.
    /// </summary>
    public static readonly UtcToLocalConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a DateTime, including null, passes through unchanged.
        if (value is not DateTime utc) return value;
        // SpecifyKind makes even a Local-kind value count as UTC; ToLocalTime would otherwise
        // return a Local value unshifted.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        // Without a parameter the format is "yyyy-MM-dd HH:mm:ss", rendered in the binding's
        // culture.
        return local.ToString(parameter as string ?? "yyyy-MM-dd HH:mm:ss", culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>飞机 → 评分按钮是否可用（缺少机型/机架时由点击处理给出提示）</summary>
public class CanRateDroneTypeConverter : IValueConverter
{
    public static readonly CanRateDroneTypeConverter Instance = new();

    /// <summary>
    /// True for any AircraftRecord and false for null or anything else.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is AircraftRecord;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>飞机 → 评分按钮文字：自组飞机显示机架评分，其他显示机型评分</summary>
public class DroneTypeRatingConverter : IValueConverter
{
    public static readonly DroneTypeRatingConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not AircraftRecord ac) return "";
        // 与 MyHangarPage.OnRateClicked 相同的判断：DroneTypeId 为空或 Guid.Empty → 自组飞机
        bool customOrBuilt = string.IsNullOrEmpty(ac.DroneTypeId) || ac.DroneTypeId == Guid.Empty.ToString();
        var kindLabel = customOrBuilt ? "机架" : "机型";
        var score = customOrBuilt ? ac.FrameNameScore : ac.DroneTypeScore;
        // For example, an empty DroneTypeId and FrameNameScore 4.5 give "机架评分 4.5"; a null score
        // drops the number.
        return score is double s ? $"{kindLabel}评分 {s:F1}" : $"{kindLabel}评分";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
