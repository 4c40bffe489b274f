/*
 * Draws two RC transmitter stick boxes side by side. Each box shows a red dot at the stick
 * position, the raw channel values beside the dot, and the axis names. Render sizes both boxes
 * from the control bounds, asks GetLeftStickInput and GetRightStickInput which channel belongs on
 * which axis for the current StickMode, and passes each pair to DrawStickArea. Roll and pitch
 * reach DrawStickArea already scaled to -1..1 by ApplyExpo, but yaw arrives as an offset from 1500
 * and throttle as a raw value. DrawStickArea tells them apart only by the label strings, so labels
 * and scaling must change together. With ShowTrails on, each render appends the dot position to a
 * per-stick list, and later renders draw that list as fading points.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeTro.UI.Controls;

public class RcStickIndicator : Control
{
    public static readonly StyledProperty<double> StickSizeProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(StickSize), 120);

    /// <summary>
    /// The defaults put roll, pitch and yaw at 1500 and throttle at 1000. Under the default Mode2,
    /// the left dot therefore starts horizontally centred and at the bottom edge of its travel.
    /// </summary>
    public static readonly StyledProperty<double> RcRollProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(RcRoll), 1500);
    
    public static readonly StyledProperty<double> RcPitchProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(RcPitch), 1500);
    
    public static readonly StyledProperty<double> RcYawProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(RcYaw), 1500);
    
    public static readonly StyledProperty<double> RcThrottleProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(RcThrottle), 1000);
    
    public static readonly StyledProperty<int> Motor1Property =
        AvaloniaProperty.Register<RcStickIndicator, int>(nameof(Motor1), 1000);
    
    public static readonly StyledProperty<int> Motor2Property =
        AvaloniaProperty.Register<RcStickIndicator, int>(nameof(Motor2), 1000);
    
    public static readonly StyledProperty<int> Motor3Property =
        AvaloniaProperty.Register<RcStickIndicator, int>(nameof(Motor3), 1000);
    
    public static readonly StyledProperty<int> Motor4Property =
        AvaloniaProperty.Register<RcStickIndicator, int>(nameof(Motor4), 1000);
    
    public static readonly StyledProperty<StickMode> StickModeProperty =
        AvaloniaProperty.Register<RcStickIndicator, StickMode>(nameof(StickMode), StickMode.Mode2);
    
    public static readonly StyledProperty<double> RcRateProperty =
        AvaloniaProperty.Register<RcStickIndicator, double>(nameof(RcRate), 100);
    
    public static readonly StyledProperty<bool> ShowTrailsProperty =
        AvaloniaProperty.Register<RcStickIndicator, bool>(nameof(ShowTrails), false);
    
    /// <summary>
    /// When false, the yaw offset is negated, so RcYaw 1700 becomes -200 and moves the dot left.
    /// When true, the same input moves the dot right.
    /// </summary>
    public static readonly StyledProperty<bool> InvertYawProperty =
        AvaloniaProperty.Register<RcStickIndicator, bool>(nameof(InvertYaw), false);

    public double StickSize
    {
        get => GetValue(StickSizeProperty);
        // These setters also invalidate. Bindings and styles write through SetValue without
        // passing through the setter, so their redraws come from AffectsRender in the static
        // constructor.
        set { SetValue(StickSizeProperty, value); InvalidateVisual(); }
    }

    public double RcRoll
    {
        get => GetValue(RcRollProperty);
        set { SetValue(RcRollProperty, value); InvalidateVisual(); }
    }
    
    public double RcPitch
    {
        get => GetValue(RcPitchProperty);
        set { SetValue(RcPitchProperty, value); InvalidateVisual(); }
    }
    
    public double RcYaw
    {
        get => GetValue(RcYawProperty);
        set { SetValue(RcYawProperty, value); InvalidateVisual(); }
    }
    
    public double RcThrottle
    {
        get => GetValue(RcThrottleProperty);
        set { SetValue(RcThrottleProperty, value); InvalidateVisual(); }
    }
    
    public int Motor1
    {
        get => GetValue(Motor1Property);
        set => SetValue(Motor1Property, value);
    }
    
    public int Motor2
    {
        get => GetValue(Motor2Property);
        set => SetValue(Motor2Property, value);
    }
    
    public int Motor3
    {
        get => GetValue(Motor3Property);
        set => SetValue(Motor3Property, value);
    }
    
    public int Motor4
    {
        get => GetValue(Motor4Property);
        set => SetValue(Motor4Property, value);
    }
    
    public StickMode StickMode
    {
        get => GetValue(StickModeProperty);
        set => SetValue(StickModeProperty, value);
    }
    
    public double RcRate
    {
        get => GetValue(RcRateProperty);
        set => SetValue(RcRateProperty, value);
    }
    
    public bool ShowTrails
    {
        get => GetValue(ShowTrailsProperty);
        set => SetValue(ShowTrailsProperty, value);
    }
    
    public bool InvertYaw
    {
        get => GetValue(InvertYawProperty);
        set => SetValue(InvertYawProperty, value);
    }

    /// <summary>
    /// Pixel positions of earlier dots for each stick, oldest first. DrawStickArea appends one per
    /// render and trims the list to MaxTrailPoints.
    /// </summary>
    private readonly List<(double X, double Y)> _leftTrail = new();
    private readonly List<(double X, double Y)> _rightTrail = new();
    
    /// <summary>
    /// InitializeExpoCurves recreates this on every render, and ApplyExpo uses it for both roll and
    /// pitch. While it is null, ApplyExpo passes the normalized value through unchanged.
    /// </summary>
    private ExpoCurve? _rollExpoCurve;

    /// <summary>
    /// This is half the pulse span around the 1500 centre, so dividing an offset by it maps
    /// 1000..2000 onto -1..1.
    /// </summary>
    private const double StickMax = 500.0;
    private const double DefaultExpoPower = 0.7;
    private const int MaxTrailPoints = 50;

    static RcStickIndicator()
    {
        AffectsRender<RcStickIndicator>(RcRollProperty, RcPitchProperty, RcYawProperty, 
            RcThrottleProperty, Motor1Property, Motor2Property,
            Motor3Property, Motor4Property, StickModeProperty,
            RcRateProperty, InvertYawProperty);
    }

    /// <summary>
    /// An infinite or NaN width, as inside a horizontal StackPanel, falls back to 150. A finite
    /// width below 150 is raised, so a 100-wide slot still asks for 150. Height works the same way
    /// with 120.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        const double minWidth = 150;
        const double minHeight = 120;
        
        var width = double.IsNaN(availableSize.Width) || double.IsInfinity(availableSize.Width) 
            ? minWidth : Math.Max(minWidth, availableSize.Width);
        var height = double.IsNaN(availableSize.Height) || double.IsInfinity(availableSize.Height) 
            ? minHeight : Math.Max(minHeight, availableSize.Height);
        
        return new Size(width, height);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        
        const double minWidth = 110;
        const double minHeight = 50;
        
        // Below 110 by 50, nothing is drawn at all, not even the background.
        if (bounds.Width < minWidth || bounds.Height < minHeight)
        {
            return;
        }
        
        // The subtraction leaves a 10 px outer margin on each side. For example, 300x140 gives
        // stickSize min(270/2, 120) = 120, a left centre of 70 and a right centre of 230.
        var availableWidth = bounds.Width - 30;
        var availableHeight = bounds.Height - 20;
        var stickSize = Math.Min(availableWidth / 2, availableHeight);
        
        // The curve must exist before the stick inputs are read, because ApplyExpo uses it.
        InitializeExpoCurves();
        
        var leftX = 10 + stickSize / 2;
        var rightX = bounds.Width - 10 - stickSize / 2;
        var centerY = bounds.Height / 2;
        
        context.FillRectangle(
            new ImmutableSolidColorBrush(Color.Parse("#252535")),
            bounds);

        var (leftXValue, leftYValue, leftXLabel, leftYLabel) = GetLeftStickInput();
        var (rightXValue, rightYValue, rightXLabel, rightYLabel) = GetRightStickInput();

        DrawStickArea(context, leftX, centerY, stickSize, 
            leftXValue, leftYValue, leftXLabel, leftYLabel, 
            "#00d4ff", _leftTrail);

        DrawStickArea(context, rightX, centerY, stickSize, 
            rightXValue, rightYValue, rightXLabel, rightYLabel, 
            "#ff9500", _rightTrail);
    }
    
    private void InitializeExpoCurves()
    {
        _rollExpoCurve = new ExpoCurve(0, DefaultExpoPower, 1.0, 1.0);
    }
    
    private (double XValue, double YValue, string XLabel, string YLabel) GetLeftStickInput()
    {
        var yawValue = (RcYaw - 1500) * (InvertYaw ? 1 : -1);
        
        // Mode1 puts yaw and pitch on the left with roll and throttle on the right, and Mode2 puts
        // yaw and throttle on the left with roll and pitch on the right. Mode3 mirrors Mode2 and
        // Mode4 mirrors Mode1. Unknown values fall back to the Mode2 layout, and
        // GetRightStickInput must map each mode to the complementary channels.
        return StickMode switch
        {
            StickMode.Mode1 => (yawValue, ApplyExpo(RcPitch), "YAW", "PIT"),
            StickMode.Mode2 => (yawValue, RcThrottle, "YAW", "THR"),
            StickMode.Mode3 => (ApplyExpo(RcRoll), ApplyExpo(RcPitch), "ROL", "PIT"),
            StickMode.Mode4 => (ApplyExpo(RcRoll), RcThrottle, "ROL", "THR"),
            _ => (yawValue, RcThrottle, "YAW", "THR")
        };
    }
    
    private (double XValue, double YValue, string XLabel, string YLabel) GetRightStickInput()
    {
        var yawValue = (RcYaw - 1500) * (InvertYaw ? 1 : -1);
        
        return StickMode switch
        {
            StickMode.Mode1 => (ApplyExpo(RcRoll), RcThrottle, "ROL", "THR"),
            StickMode.Mode2 => (ApplyExpo(RcRoll), ApplyExpo(RcPitch), "ROL", "PIT"),
            StickMode.Mode3 => (yawValue, RcThrottle, "YAW", "THR"),
            StickMode.Mode4 => (yawValue, ApplyExpo(RcPitch), "YAW", "PIT"),
            _ => (ApplyExpo(RcRoll), ApplyExpo(RcPitch), "ROL", "PIT")
        };
    }
    
    /// <summary>
    /// RcRoll 1750 normalizes to 250 / 500 = 0.5 before the curve. The final clamp keeps the result
    /// within -1..1 whatever the curve returns, so 2100 (which normalizes to 1.2) stays in range.
    /// </summary>
    private double ApplyExpo(double rcValue)
    {
        var normalized = (rcValue - 1500) / StickMax;
        var expoValue = _rollExpoCurve?.Lookup(normalized) ?? normalized;
        return Math.Clamp(expoValue, -1.0, 1.0);
    }

    private void DrawStickArea(DrawingContext context,
        double cx, double cy,
        double size,
        double xValue, double yValue,
        string xLabel, string yLabel,
        string color,
        List<(double X, double Y)> trail)
    {
        var stickColor = new ImmutableSolidColorBrush(Color.Parse(color));
        // This prepends an alpha byte to the six-digit colour, so color must be given in #RRGGBB
        // form.
        var bgColor = new ImmutableSolidColorBrush(Color.Parse("#88" + color.Substring(1)));
        
        // For example, size 120 gives 12, which is capped to 11, with labels at 10. Size 60 gives
        // 6, which is raised to 8.
        var fontSize = Math.Max(8, Math.Min(11, size * 0.1));
        var labelFontSize = fontSize - 1;
        
        var khungColor = new ImmutableSolidColorBrush(Color.Parse("#353545"));
        var khungPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#555566")), 1);
        
        // The frame fills 90% of the box and has corners rounded by 6.
        var khungSize = size * 0.9;
        var khungX = cx - khungSize / 2;
        var khungY = cy - khungSize / 2;
        context.DrawRectangle(khungColor, khungPen, new Rect(khungX, khungY, khungSize, khungSize), 6, 6);
        
        var axisPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#80808080")), 1);
        var halfSize = size / 2;
        context.DrawLine(axisPen, 
            new Point(cx - halfSize * 0.9, cy), new Point(cx + halfSize * 0.9, cy));
        context.DrawLine(axisPen, 
            new Point(cx, cy - halfSize * 0.9), new Point(cx, cy + halfSize * 0.9));
        
        double normalizedX;
        double normalizedY;
        
        // Only yaw arrives as an unscaled offset, so only yaw is divided by StickMax here. ROL and
        // PIT values were already scaled by ApplyExpo and are just clamped.
        if (xLabel == "YAW")
        {
            normalizedX = Math.Clamp(xValue / StickMax, -1.0, 1.0);
        }
        else
        {
            normalizedX = Math.Clamp(xValue, -1.0, 1.0);
        }
        
        // Throttle arrives as a raw pulse, so it is centred and scaled here. For example, 1000
        // gives (1000-1500) / 500 = -1, the bottom of the travel.
        if (yLabel == "THR")
        {
            normalizedY = Math.Clamp((yValue - 1500) / StickMax, -1.0, 1.0);
        }
        else
        {
            normalizedY = Math.Clamp(yValue, -1.0, 1.0);
        }
        
        // The dot travels 85% of the half-size. Y is subtracted because screen Y grows downward,
        // so positive values move the dot up. Throttle at 1000 gives indicatorY = cy + 0.85 *
        // halfSize.
        var indicatorX = cx + normalizedX * halfSize * 0.85;
        var indicatorY = cy - normalizedY * halfSize * 0.85;
        
        // The trail is drawn before the current position is appended, so the current dot joins the
        // trail only on the next render.
        if (ShowTrails && trail.Count > 0)
        {
            var trailPen = new ImmutablePen(
                new ImmutableSolidColorBrush(Color.Parse("#40" + color.Substring(1))), 2);
            
            for (var i = 1; i < trail.Count; i++)
            {
                var (tx, ty) = trail[i];
                _ = trail[i - 1];
                
                // Newer points are more opaque, with alpha rising with the index. With 50 points,
                // i=49 gives 49/50 * 0.3 = 0.294, which becomes alpha 75, written as hex 4B in
                // front of the colour digits.
                var opacity = (double)i / trail.Count * 0.3;
                var trailColor = new ImmutableSolidColorBrush(
                    Color.Parse($"#{Convert.ToInt32(opacity * 255):X2}{color.Substring(1)}"));
                
                context.DrawEllipse(trailColor, null, new Rect(tx - 2, ty - 2, 4, 4));
            }
        }
        
        // Appending and trimming happen only while trails are shown. Turning the option off leaves
        // the old points in place for when it is turned back on.
        if (ShowTrails)
        {
            trail.Add((indicatorX, indicatorY));
            if (trail.Count > MaxTrailPoints)
            {
                trail.RemoveAt(0);
            }
        }
        
        var indicatorSize = size / 12;
        var indicatorColor = new ImmutableSolidColorBrush(Color.Parse("#ff4444"));
        
        context.DrawEllipse(indicatorColor, null, 
            new Rect(indicatorX - indicatorSize, indicatorY - indicatorSize, 
                     indicatorSize * 2, indicatorSize * 2));
        
        // The text shows the raw channel value, not the plotted one. For example, RcRoll 1750
        // prints 1750 while the dot sits at the expo-curved position. The int cast truncates
        // fractions.
        var xValueText = $"{(int)GetRawValueForLabel(xLabel, xValue)}";
        var xValueText2 = new FormattedText(xValueText,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Consolas"),
            labelFontSize,
            stickColor);
        
        // The width is estimated at 0.6 of the font size per character of the monospaced face.
        // That centres the number over the dot, which follows the dot horizontally but stays at a
        // fixed height above the box.
        var xValueWidth = xValueText.Length * labelFontSize * 0.6;
        context.DrawText(xValueText2, 
            new Point(indicatorX - xValueWidth / 2, cy - halfSize * 0.85 - fontSize - 2));
        
        var yValueText = new FormattedText($"{(int)GetRawValueForLabel(yLabel, yValue)}",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Consolas"),
            labelFontSize,
            stickColor);
        
        // The Y value sits left of the box at the dot's height, so it moves up and down with the
        // stick.
        context.DrawText(yValueText, 
            new Point(cx - halfSize * 0.85 - labelFontSize * 2.5, indicatorY - labelFontSize / 2));
        
        var xLabelText = new FormattedText(xLabel,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Consolas"),
            labelFontSize,
            bgColor);
        
        // The X axis name is centred under the box, using the same width estimate.
        var xLabelWidth = xLabel.Length * labelFontSize * 0.6;
        context.DrawText(xLabelText, 
            new Point(cx - xLabelWidth / 2, cy + halfSize * 0.85 + 2));
        
        var yLabelText = new FormattedText(yLabel,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Consolas"),
            labelFontSize,
            bgColor);
        
        context.DrawText(yLabelText, 
            new Point(cx - halfSize * 0.85 - labelFontSize * 1.5, cy - labelFontSize / 2));
    }
    
    /// <summary>
    /// Maps a label back to its channel property, so the printed number is independent of the
    /// scaling applied for plotting. The labels produced by the stick input methods are always one
    /// of these four cases.
    /// </summary>
    private double GetRawValueForLabel(string label, double displayValue)
    {
        return label switch
        {
            "YAW" => RcYaw,
            "THR" => RcThrottle,
            "ROL" => RcRoll,
            "PIT" => RcPitch,
            _ => displayValue
        };
    }
}
