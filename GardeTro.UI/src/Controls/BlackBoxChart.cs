/*
 * Draws frame recordings as a time-series chart on an Avalonia control and lets the user pan,
 * zoom, hover, select frames and place time markers. SetFrames stores the frame list and turns
 * each frame's millisecond Time into seconds relative to the first frame. Every drawing and
 * hit-test then maps between those seconds and pixels through the shared view window
 * _viewStartTime.._viewEndTime. Render rebuilds the visible curves from the Show* flags on each
 * pass and draws grid, curves, legend, hover line, selection line and markers in that order.
 * Pointer handlers change the view window, hover state and marker list, then request a redraw.
 * Hover updates are throttled to about 16 ms, and a dispatcher timer replays the last deferred
 * position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GardeTro.Comm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeTro.UI.Controls
{
    /// <summary>
    /// 黑匣子图表控件，用于显示各种黑匣子曲线。
    /// </summary>
    public class BlackBoxChart : Control
    {
        /// <summary>
        /// Raised only when the user right-clicks in the plot area. The argument is the new marker
        /// time in relative seconds, or the negated time of a marker that was just removed, so
        /// handlers must read the sign. The control has already changed its own marker list before
        /// raising it.
        /// </summary>
        public event EventHandler<double>? AddMarkerRequested;
        /// <summary>
        /// Raised by the CLR setter when the value changes and by the direct-property setter
        /// lambda, so a change arriving through either path notifies listeners.
        /// </summary>
        public event EventHandler<IBlackBoxFrame?>? HoveredFrameChanged;

        /// <summary>
        /// Direct property backed by _hoveredFrame, registered OneWay so bindings read the hovered
        /// frame out of the control. Its setter lambda runs when the value is set through the
        /// property system and raises HoveredFrameChanged itself, because that path does not go
        /// through the CLR setter below.
        /// </summary>
        public static readonly DirectProperty<BlackBoxChart, IBlackBoxFrame?> HoveredFrameProperty =
            AvaloniaProperty.RegisterDirect<BlackBoxChart, IBlackBoxFrame?>(
                nameof(HoveredFrame),
                o => o._hoveredFrame,
                (o, v) =>
                {
                    o._hoveredFrame = v;
                    o.HoveredFrameChanged?.Invoke(o, v);
                },
                unsetValue: null,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public IBlackBoxFrame? HoveredFrame
        {
            get => _hoveredFrame;
            set
            {
                // SetAndRaise returns false when the value equals the current one, so assigning
                // the same frame again raises no event.
                if (SetAndRaise(HoveredFrameProperty, ref _hoveredFrame, value))
                    HoveredFrameChanged?.Invoke(this, value);
            }
        }

        // Chart area constants
        private const float Padding = 40;
        /// <summary>
        /// The 90 pixel right margin leaves room for the legend, which DrawLegend starts 5 pixels
        /// past the plot's right edge.
        /// </summary>
        private const float RightPadding = Padding * 2 + 10;
        /// <summary>
        /// Render, OnPointerMoved, ProcessHoverMove, OnPointerPressed and the wheel and drag
        /// handlers all repeat the same plot-rectangle arithmetic from these constants, so a layout
        /// change must be made in every one of them.
        /// </summary>
        private const float TopPadding = 20;
        private const float BottomPadding = 30;

        // Data
        private IReadOnlyList<IBlackBoxFrame>? _frames;
        /// <summary>
        /// Index into _frames of the frame under the pointer, or -1 for none; Render uses this
        /// index, not HoveredFrame, to decide whether to draw the hover line.
        /// </summary>
        private int _hoveredFrameIndex = -1;
        /// <summary>
        /// Field behind HoveredFrame; it can hold a frame while _hoveredFrameIndex is -1, for
        /// example after SetSelectedFrame.
        /// </summary>
        private IBlackBoxFrame? _hoveredFrame;

        // Event markers
        private readonly List<double> _eventMarkers = new();
        /// <summary>
        /// Marker pens are created lazily in Render, before DrawEventMarkers first runs.
        /// </summary>
        private Pen? _markerPen;
        private Pen? _markerHoverPen;
        /// <summary>
        /// Index into _eventMarkers of the marker within MarkerHitTolerance of the pointer, or -1;
        /// RemoveMarker, ClearMarkers and right-click deletion reset it because removal shifts the
        /// indexes.
        /// </summary>
        private int _hoveredMarkerIndex = -1;
        /// <summary>
        /// Horizontal distance in pixels within which the pointer counts as being over a marker
        /// line.
        /// </summary>
        private const double MarkerHitTolerance = 8.0;

        // Dragging
        private bool _isDragging = false;
        /// <summary>
        /// Pointer position at the last drag step that actually moved the view; pan distance is
        /// measured from here.
        /// </summary>
        private Point _dragStartPoint;

        // View range
        private double _viewStartTime = 0;
        /// <summary>
        /// Visible window in seconds relative to the first frame; its length is the zoom level, and
        /// the pan and zoom handlers clamp both ends to the total range.
        /// </summary>
        private double _viewEndTime = 0;
        /// <summary>
        /// Span of the loaded data in relative seconds; SetFrames sets the start to 0 and the end
        /// to the last frame's time minus the first's.
        /// </summary>
        private double _totalStartTime = 0;
        private double _totalEndTime = 0;
        /// <summary>
        /// Subtracted from every frame time after converting milliseconds to seconds so the chart
        /// and markers start at 0; FindFrameIndexByTime adds it back before comparing with raw
        /// frame times.
        /// </summary>
        private double _timeOffset = 0; // 第一帧的时间偏移（秒）

        // Time window
        private const double TimeWindowSize = 30.0;

        // Colors
        private Pen? _gridPen;
        /// <summary>
        /// Shared pens are built on the first render that has data; the ! operators in the drawing
        /// helpers rely on Render having set them first.
        /// </summary>
        private Pen? _axisPen;
        private Pen? _hoverPen;
        private Pen? _selectedPen;
        /// <summary>
        /// Static cache keyed by the 0xRRGGBB colour, shared by every chart instance. Curves with
        /// the same colour share one pen, and the width of whichever of DrawCurve (1.5) or
        /// DrawLegend (2) creates it first is kept from then on.
        /// </summary>
        private static readonly Dictionary<int, Pen> _curvePens = new();

        // Hover timer to limit update frequency
        private DispatcherTimer? _hoverTimer;
        /// <summary>
        /// Time the last hover update was processed; moves that arrive within MouseMoveThrottleMs
        /// of it are deferred to the timer.
        /// </summary>
        private System.DateTime _lastMouseMoveTime = System.DateTime.MinValue;
        private System.DateTime _lastRenderTime = System.DateTime.MinValue;
        /// <summary>
        /// Written on every move, so the timer replays the newest position rather than the one that
        /// was deferred.
        /// </summary>
        private Point _lastMousePos;
        /// <summary>
        /// Set when the throttle skips a move; the timer tick clears it and processes
        /// _lastMousePos.
        /// </summary>
        private bool _pendingMouseMove;
        /// <summary>
        /// Shared by OnPointerMoved and the timer tick so the position, pending flag and
        /// last-update time are read and written together.
        /// </summary>
        private readonly object _mouseMoveLock = new();
        /// <summary>
        /// Minimum gap in milliseconds between two processed hover updates.
        /// </summary>
        private const int MouseMoveThrottleMs = 16; // ~60fps

        private bool _pendingRender;

        /// <summary>
        /// 选中的帧索引属性
        /// </summary>
        public static readonly StyledProperty<int> SelectedFrameIndexProperty =
            AvaloniaProperty.Register<BlackBoxChart, int>(nameof(SelectedFrameIndex), -1);

        /// <summary>
        /// 选中的帧索引
        /// </summary>
        public int SelectedFrameIndex
        {
            // -1 means no selection; Render draws the yellow line only for an index inside the
            // frame list, so out-of-range values draw nothing instead of failing.
            get => GetValue(SelectedFrameIndexProperty);
            set => SetValue(SelectedFrameIndexProperty, value);
        }

        /// <summary>
        /// 显示滚转角速度属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRollRateProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRollRate), true);

        /// <summary>
        /// 显示滚转角速度
        /// </summary>
        public bool ShowRollRate
        {
            // Each Show* flag adds its curve to the list Render builds. The first enabled curve in
            // Render's order supplies the Y-axis labels.
            get => GetValue(ShowRollRateProperty);
            set => SetValue(ShowRollRateProperty, value);
        }

        /// <summary>
        /// 显示俯仰角速度属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowPitchRateProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowPitchRate), true);

        /// <summary>
        /// 显示俯仰角速度
        /// </summary>
        public bool ShowPitchRate
        {
            get => GetValue(ShowPitchRateProperty);
            set => SetValue(ShowPitchRateProperty, value);
        }

        /// <summary>
        /// 显示偏航角速度属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowYawRateProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowYawRate), true);

        /// <summary>
        /// 显示偏航角速度
        /// </summary>
        public bool ShowYawRate
        {
            get => GetValue(ShowYawRateProperty);
            set => SetValue(ShowYawRateProperty, value);
        }

        /// <summary>
        /// 显示油门属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowThrottleProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowThrottle), true);

        /// <summary>
        /// 显示油门
        /// </summary>
        public bool ShowThrottle
        {
            get => GetValue(ShowThrottleProperty);
            set => SetValue(ShowThrottleProperty, value);
        }

        /// <summary>
        /// 显示速度属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowSpeedProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowSpeed), false);

        /// <summary>
        /// 显示速度
        /// </summary>
        public bool ShowSpeed
        {
            get => GetValue(ShowSpeedProperty);
            set => SetValue(ShowSpeedProperty, value);
        }

        /// <summary>
        /// 显示陀螺仪属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowGyroProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowGyro), false);

        /// <summary>
        /// 显示陀螺仪
        /// </summary>
        public bool ShowGyro
        {
            // ShowGyro adds three curves at once, fed from the same roll, pitch and yaw rates as
            // the Show*Rate curves but drawn in other colours.
            get => GetValue(ShowGyroProperty);
            set => SetValue(ShowGyroProperty, value);
        }

        /// <summary>
        /// 显示G力属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowGForceProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowGForce), false);

        /// <summary>
        /// 显示G力
        /// </summary>
        public bool ShowGForce
        {
            get => GetValue(ShowGForceProperty);
            set => SetValue(ShowGForceProperty, value);
        }

        /// <summary>
        /// 显示滚转属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRollProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRoll), false);

        /// <summary>
        /// 显示滚转
        /// </summary>
        public bool ShowRoll
        {
            get => GetValue(ShowRollProperty);
            set => SetValue(ShowRollProperty, value);
        }

        /// <summary>
        /// 显示俯仰角属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowPitchAngleProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowPitchAngle), false);

        /// <summary>
        /// 显示俯仰角
        /// </summary>
        public bool ShowPitchAngle
        {
            get => GetValue(ShowPitchAngleProperty);
            set => SetValue(ShowPitchAngleProperty, value);
        }

        /// <summary>
        /// 显示偏航角属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowYawAngleProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowYawAngle), false);

        /// <summary>
        /// 显示偏航角
        /// </summary>
        public bool ShowYawAngle
        {
            get => GetValue(ShowYawAngleProperty);
            set => SetValue(ShowYawAngleProperty, value);
        }

        /// <summary>
        /// 显示遥控器滚转属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRcRollProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRcRoll), true);

        /// <summary>
        /// 显示遥控器滚转
        /// </summary>
        public bool ShowRcRoll
        {
            get => GetValue(ShowRcRollProperty);
            set => SetValue(ShowRcRollProperty, value);
        }

        /// <summary>
        /// 显示遥控器俯仰属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRcPitchProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRcPitch), true);

        /// <summary>
        /// 显示遥控器俯仰
        /// </summary>
        public bool ShowRcPitch
        {
            get => GetValue(ShowRcPitchProperty);
            set => SetValue(ShowRcPitchProperty, value);
        }

        /// <summary>
        /// 显示遥控器偏航属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRcYawProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRcYaw), true);

        /// <summary>
        /// 显示遥控器偏航
        /// </summary>
        public bool ShowRcYaw
        {
            get => GetValue(ShowRcYawProperty);
            set => SetValue(ShowRcYawProperty, value);
        }

        /// <summary>
        /// 显示遥控器油门属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowRcThrottleProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowRcThrottle), true);

        /// <summary>
        /// 显示遥控器油门
        /// </summary>
        public bool ShowRcThrottle
        {
            get => GetValue(ShowRcThrottleProperty);
            set => SetValue(ShowRcThrottleProperty, value);
        }

        /// <summary>
        /// 显示电压属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowVoltageProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowVoltage), false);

        /// <summary>
        /// 显示电压
        /// </summary>
        public bool ShowVoltage
        {
            get => GetValue(ShowVoltageProperty);
            set => SetValue(ShowVoltageProperty, value);
        }

        /// <summary>
        /// 显示电流属性
        /// </summary>
        public static readonly StyledProperty<bool> ShowCurrentProperty =
            AvaloniaProperty.Register<BlackBoxChart, bool>(nameof(ShowCurrent), false);

        /// <summary>
        /// 显示电流
        /// </summary>
        public bool ShowCurrent
        {
            get => GetValue(ShowCurrentProperty);
            set => SetValue(ShowCurrentProperty, value);
        }

        /// <summary>
        /// Lists every Show* flag, the selection and the hovered frame in AffectsRender, so
        /// changing any of them invalidates the control without an explicit InvalidateVisual.
        /// </summary>
        static BlackBoxChart()
        {
            AffectsRender<BlackBoxChart>(
                ShowRollRateProperty, ShowPitchRateProperty, ShowYawRateProperty, ShowThrottleProperty,
                ShowSpeedProperty, ShowGyroProperty, ShowGForceProperty, ShowRollProperty,
                ShowPitchAngleProperty, ShowYawAngleProperty, ShowRcRollProperty, ShowRcPitchProperty,
                ShowRcYawProperty, ShowRcThrottleProperty, ShowVoltageProperty, ShowCurrentProperty,
                SelectedFrameIndexProperty, HoveredFrameProperty);
        }

        /// <summary>
        /// 曲线信息类，包含曲线的名称、颜色、数据获取方法等信息
        /// </summary>
        public class CurveInfo
        {
            public string Name { get; }
            /// <summary>
            /// Colour as 0xRRGGBB; formatted with X6 into a #RRGGBB string for Color.Parse and used
            /// as the key of the pen cache.
            /// </summary>
            public uint ColorValue { get; }
            /// <summary>
            /// Extracts the plotted value from one frame; it is called once for every drawn point
            /// and every hover dot, so it should stay cheap.
            /// </summary>
            public Func<IBlackBoxFrame, float> GetValue { get; }
            /// <summary>
            /// MinValue maps to the plot bottom and MaxValue to the top. Values outside the range
            /// fall beyond the edges and are then clipped or clamped, and equal bounds would divide
            /// by zero in the normalisation.
            /// </summary>
            public float MinValue { get; }
            public float MaxValue { get; }

            public CurveInfo(string name, uint colorValue, Func<IBlackBoxFrame, float> getValue, float minValue, float maxValue)
            {
                Name = name;
                ColorValue = colorValue;
                GetValue = getValue;
                MinValue = minValue;
                MaxValue = maxValue;
            }
        }

        /// <summary>
        /// Pointer exit is handled through an event, and the other pointer input through overrides.
        /// The hover timer starts here and keeps ticking while idle, doing work only when a move is
        /// pending.
        /// </summary>
        public BlackBoxChart()
        {
            PointerExited += OnPointerExited;
            StartHoverTimer();
        }

        /// <summary>
        /// 设置黑匣子帧数据并刷新显示。
        /// </summary>
        public void SetFrames(IReadOnlyList<IBlackBoxFrame>? frames)
        {
            _frames = frames;
            _hoveredFrameIndex = -1;
            if (frames != null && frames.Count > 0)
            {
                // Example: frames from 5000 ms to 65000 ms give an offset of 5 s, a total range of
                // 0..60 s and an initial view of 0..30 s, while a 10 s recording gives a view of
                // 0..10 s. A single frame gives a zero-length view, and DrawCurve then draws no
                // curve.
                _timeOffset = frames[0].Time / 1000.0;
                _totalStartTime = 0;
                _totalEndTime = (frames[frames.Count - 1].Time / 1000.0) - _timeOffset;
                _viewStartTime = _totalStartTime;
                _viewEndTime = Math.Min(_totalStartTime + TimeWindowSize, _totalEndTime);
                // Selecting frame 0 triggers a redraw through AffectsRender. HoveredFrame keeps
                // its old value until the pointer moves.
                SelectedFrameIndex = 0;
            }
            else
            {
                _viewStartTime = 0;
                // With no data the view falls back to a 0..TimeWindowSize window, and both
                // selection and hover are cleared.
                _viewEndTime = TimeWindowSize;
                _timeOffset = 0;
                SelectedFrameIndex = -1;
                HoveredFrame = null;
            }
            // 推迟到事件循环中重绘
            Dispatcher.UIThread.Post(() => InvalidateVisual());
        }

        /// <summary>
        /// 清除帧数据。
        /// </summary>
        public void ClearFrames()
        {
            // Leaves the view window, time offset, markers and SelectedFrameIndex untouched; while
            // _frames is null, Render shows only the placeholder text.
            _frames = null;
            _hoveredFrameIndex = -1;
            HoveredFrame = null;
            InvalidateVisual();
        }

        /// <summary>
        /// 以编程方式设置选中的帧（用于与表格对齐）
        /// </summary>
        public void SetSelectedFrame(int frameIndex)
        {
            // Calls made before data is loaded or with an out-of-range index are ignored. A valid
            // index sets the selection line and HoveredFrame, which raises HoveredFrameChanged,
            // but leaves _hoveredFrameIndex alone, so no hover line appears.
            if (_frames == null || frameIndex < 0 || frameIndex >= _frames.Count)
                return;

            SelectedFrameIndex = frameIndex;
            HoveredFrame = _frames[frameIndex];
            InvalidateVisual();
        }

        /// <summary>
        /// 事件时间标记列表（秒为单位）
        /// </summary>
        public IReadOnlyList<double> EventMarkers => _eventMarkers;

        /// <summary>
        /// 添加事件时间标记
        /// </summary>
        public void AddMarker(double time)
        {
            // Times are relative seconds, like the view window. Duplicates are allowed, and
            // markers outside the view are kept but not drawn. Only pointer-driven changes raise
            // AddMarkerRequested; this method does not.
            _eventMarkers.Add(time);
            InvalidateVisual();
        }

        /// <summary>
        /// 移除事件时间标记
        /// </summary>
        public void RemoveMarker(double time)
        {
            // Removes the first stored marker equal to this exact double, so the value must match
            // the stored one exactly. Hover is reset because indexes may have shifted.
            _eventMarkers.Remove(time);
            _hoveredMarkerIndex = -1;
            InvalidateVisual();
        }

        /// <summary>
        /// 清除所有事件标记
        /// </summary>
        public void ClearMarkers()
        {
            // Like AddMarker and RemoveMarker, this does not raise AddMarkerRequested.
            _eventMarkers.Clear();
            _hoveredMarkerIndex = -1;
            InvalidateVisual();
        }

        /// <summary>
        /// Builds left-to-right Arial text in the current culture for every label; a null
        /// foreground is passed on unchanged.
        /// </summary>
        private static FormattedText MakeText(string text, double fontSize, IBrush? foreground = null)
        {
            return new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                fontSize,
                foreground);
        }

        /// <summary>
        /// 渲染图表。
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var width = Bounds.Width;
            var height = Bounds.Height;

            // A control that is not yet laid out has zero size, and nothing is drawn until it has
            // area.
            if (width <= 0 || height <= 0) return;

            // The black background is painted before the data check, so it appears even when there
            // is no data.
            context.FillRectangle(Brushes.Black, new Rect(0, 0, width, height));

            if (_frames == null || _frames.Count == 0)
            {
                var noDataText = MakeText("加载数据后将显示曲线图", 14, Brushes.Gray);
                // The text is moved by fixed offsets to sit roughly in the centre; its measured
                // size is not used.
                context.DrawText(noDataText, new Point(width / 2 - 70, height / 2 - 7));
                return;
            }

            // Plot rectangle: a 40 px left margin, a 90 px right margin for the legend, 20 px at
            // the top and TimeWindowSize (30) pixels at the bottom for the time labels.
            var chartLeft = Padding;
            var chartRight = width - RightPadding;
            var chartTop = TopPadding;
            var chartBottom = height - TimeWindowSize;
            var chartWidth = chartRight - chartLeft;
            var chartHeight = chartBottom - chartTop;

            // A control at most 130 px wide or at most 50 px high has no plot area and shows only
            // the background.
            if (chartWidth <= 0 || chartHeight <= 0) return;

            var displayMinTime = _viewStartTime;
            var displayMaxTime = _viewEndTime;

            // Curves are rebuilt from the flags on every render. Their order sets the drawing
            // order and the legend order, and decides which curve labels the Y axis.
            var curves = new List<CurveInfo>();

            if (ShowRollRate)
                curves.Add(new CurveInfo("Roll Rate", 0x00FF88, f => f.RollRate, -500, 500));
            if (ShowPitchRate)
                curves.Add(new CurveInfo("Pitch Rate", 0xFF9500, f => f.PitchRate, -500, 500));
            if (ShowYawRate)
                curves.Add(new CurveInfo("Yaw Rate", 0x00D4FF, f => f.YawRate, -500, 500));
            if (ShowThrottle)
                curves.Add(new CurveInfo("Throttle", 0xFF4444, f => f.Throttle, 1000, 2000));
            // Speed uses GPSSpeed divided by 100 when it is nonzero; otherwise it uses the highest
            // of the four motor values minus 1000, divided by 10 and floored at 0. Example: no GPS
            // speed and motors 1200, 1500, 1400, 1300 give (1500 - 1000) / 10 = 50, the top of the
            // range.
            if (ShowSpeed)
                curves.Add(new CurveInfo("Speed", 0xFF6B6B, f => Math.Abs(f.GPSSpeed) > 0 ? (float)(Math.Abs(f.GPSSpeed) / 100.0) : Math.Max(0f, (Math.Max(Math.Max(f.Motor1, f.Motor2), Math.Max(f.Motor3, f.Motor4)) - 1000) / 10f), 0, 50));
            if (ShowGyro)
                curves.Add(new CurveInfo("Gyro X", 0xC678DD, f => f.RollRate, -500, 500));
            if (ShowGyro)
                curves.Add(new CurveInfo("Gyro Y", 0x98C379, f => f.PitchRate, -500, 500));
            if (ShowGyro)
                curves.Add(new CurveInfo("Gyro Z", 0x61AFEF, f => f.YawRate, -500, 500));
            // G Force is the length of the acceleration vector; for example, AccX 0, AccY 0 and
            // AccZ 1 plot as 1 on the 0..10 scale.
            if (ShowGForce)
                curves.Add(new CurveInfo("G Force", 0xE5C07B, f => (float)Math.Sqrt(f.AccX * f.AccX + f.AccY * f.AccY + f.AccZ * f.AccZ), 0, 10));
            if (ShowRoll)
                curves.Add(new CurveInfo("Roll", 0x98C379, f => f.Roll, -180, 180));
            if (ShowPitchAngle)
                curves.Add(new CurveInfo("Pitch", 0xD19A66, f => f.Pitch, -90, 90));
            if (ShowYawAngle)
                curves.Add(new CurveInfo("Yaw", 0x61AFEF, f => f.Yaw, -180, 180));
            if (ShowRcRoll)
                curves.Add(new CurveInfo("Rc Roll", 0xFF9F43, f => f.RcRoll, 1000, 2000));
            if (ShowRcPitch)
                curves.Add(new CurveInfo("Rc Pitch", 0xEE5A24, f => f.RcPitch, 1000, 2000));
            if (ShowRcYaw)
                curves.Add(new CurveInfo("Rc Yaw", 0x9C88FF, f => f.RcYaw, 1000, 2000));
            if (ShowRcThrottle)
                curves.Add(new CurveInfo("Rc Throttle", 0xFF4757, f => f.RcThrottle, 1000, 2000));
            if (ShowVoltage)
                curves.Add(new CurveInfo("电压", 0xFFD700, f => f.Voltage, 10, 26));
            // Negative current readings are drawn as 0.
            if (ShowCurrent)
                curves.Add(new CurveInfo("电流", 0x9932CC, f => Math.Max(0f, f.Current), 0, 50));

            // 初始化缓存的 Pen
            _gridPen ??= new Pen(Brushes.DarkGray, 0.5);
            // Created once and reused. DrawGrid, DrawHoverIndicator, DrawSelectedIndicator and
            // DrawEventMarkers rely on these pens being set before they run.
            _axisPen ??= new Pen(Brushes.DarkGray, 1);
            _hoverPen ??= new Pen(Brushes.White, 1);
            _selectedPen ??= new Pen(Brushes.Yellow, 1);
            _markerPen ??= new Pen(Brushes.Yellow, 1);
            _markerHoverPen ??= new Pen(Brushes.Yellow, 3);

            // The grid is drawn first so the curves, indicators and markers paint over it.
            DrawGrid(context, chartLeft, chartTop, chartRight, chartBottom, displayMinTime, displayMaxTime, curves);

            foreach (var curve in curves)
            {
                DrawCurve(context, chartLeft, chartTop, chartRight, chartWidth, chartHeight, displayMinTime, displayMaxTime, curve);
            }

            DrawLegend(context, width - RightPadding + 5, chartTop, curves);

            if (_hoveredFrameIndex >= 0 && _hoveredFrameIndex < _frames.Count)
            {
                DrawHoverIndicator(context, chartLeft, chartTop, chartRight, chartWidth, chartHeight, displayMinTime, displayMaxTime, curves);
            }

            // The selection line is drawn after the hover line, so it lies on top when both mark
            // the same frame.
            if (SelectedFrameIndex >= 0 && SelectedFrameIndex < _frames.Count)
            {
                DrawSelectedIndicator(context, chartLeft, chartTop, chartWidth, chartHeight, displayMinTime, displayMaxTime);
            }

            // Markers are drawn last, on top of everything else.
            DrawEventMarkers(context, chartLeft, chartTop, chartRight, chartHeight, displayMinTime, displayMaxTime);
        }

        /// <summary>
        /// 绘制事件时间标记线
        /// </summary>
        private void DrawEventMarkers(DrawingContext context, double chartLeft, double chartTop,
            double chartRight, double chartHeight, double minTime, double maxTime)
        {
            if (_eventMarkers.Count == 0) return;

            var timeRange = maxTime - minTime;
            if (timeRange <= 0) return;

            var chartWidth = chartRight - chartLeft;

            for (int i = 0; i < _eventMarkers.Count; i++)
            {
                double time = _eventMarkers[i];
                // Markers outside the view are skipped rather than clipped, so only lines inside
                // the plot are drawn.
                if (time < minTime || time > maxTime) continue;

                // Example: a marker at 12 s in a 0..30 s view with a 600 px plot lands 240 px to
                // the right of chartLeft.
                double x = chartLeft + (time - minTime) / timeRange * chartWidth;
                // The hovered marker is drawn 3 px wide. It is matched by list index, the same
                // index ProcessHoverMove stores.
                var pen = (i == _hoveredMarkerIndex) ? _markerHoverPen : _markerPen;

                context.DrawLine(pen, new Point(x, chartTop), new Point(x, chartTop + chartHeight));
            }
        }

        /// <summary>
        /// 绘制网格。
        /// </summary>
        private void DrawGrid(DrawingContext context, double left, double top, double right, double bottom,
            double minTime, double maxTime, List<CurveInfo> curves)
        {
            // 水平网格线
            for (int i = 0; i <= 4; i++)
            {
                // Five lines, at 0, 1/4, 1/2, 3/4 and the full height of the plot.
                var y = top + (bottom - top) * i / 4;
                context.DrawLine(_gridPen!, new Point(left, y), new Point(right, y));

                if (curves.Count > 0)
                {
                    // Labels come only from the first curve's range, from top to bottom; for Roll
                    // Rate (-500..500) they read 500, 250, 0, -250, -500. Curves with other ranges
                    // share these lines but not these labels.
                    var value = curves[0].MaxValue - (curves[0].MaxValue - curves[0].MinValue) * i / 4;
                    var valueText = MakeText(value.ToString("F0"), 10, Brushes.Gray);
                    context.DrawText(valueText, new Point(left - 25, y - 5));
                }
            }

            // 垂直网格线
            for (int i = 0; i <= 10; i++)
            {
                // Eleven lines split the view into tenths; a 0..30 s view labels them 0.0s, 3.0s
                // and so on up to 30.0s.
                var x = left + (right - left) * i / 10;
                context.DrawLine(_gridPen!, new Point(x, top), new Point(x, bottom));

                var timeValue = minTime + (maxTime - minTime) * i / 10;
                var timeText = MakeText($"{timeValue:F1}s", 10, Brushes.Gray);
                context.DrawText(timeText, new Point(x - 10, bottom + 5));
            }

            // The border rectangle is drawn after the grid so its 1 px frame lies over the grid
            // lines.
            context.DrawRectangle(_axisPen!, new Rect(left, top, right - left, bottom - top));
        }

        /// <summary>
        /// 绘制单条曲线。
        /// </summary>
        private void DrawCurve(DrawingContext context, double chartLeft, double chartTop, double chartRight,
            double chartWidth, double chartHeight, double minTime, double maxTime, CurveInfo curve)
        {
            // Fewer than two frames cannot form a segment, and a zero-length view would divide by
            // zero when mapping time to x.
            if (_frames == null || _frames.Count < 2) return;

            var timeRange = maxTime - minTime;
            if (timeRange <= 0) return;

            // The pen comes from the shared colour cache; if DrawLegend created it first, it keeps
            // that pen's 2 px width.
            if (!_curvePens.TryGetValue((int)curve.ColorValue, out var pen))
            {
                pen = new Pen(new SolidColorBrush(Color.Parse($"#{curve.ColorValue:X6}")), 1.5);
                _curvePens[(int)curve.ColorValue] = pen;
            }

            // 二分查找起始帧索引（帧按时间升序排列）
            var startIdx = FindFrameIndexByTime(minTime - 0.5);
            // The search returns the last frame at or before half a second left of the view, or 0
            // when every frame is later. The first segment can therefore start outside the view
            // and is clipped at the left edge.
            if (startIdx < 0) startIdx = 0;

            // 根据可见数据量动态计算 LOD 步长
            var visibleCount = 0;
            // Counts frames up to half a second past the view's end, the same margin the drawing
            // loop uses, to size the decimation step.
            for (var k = startIdx; k < _frames.Count; k++)
            {
                var t = (_frames[k].Time / 1000.0 - _timeOffset);
                if (t > maxTime + 0.5)
                    break;
                visibleCount++;
            }
            // Keeps fewer than about 1000 points per curve: 12000 visible frames give step 24 and
            // about 500 points, while 999 frames give step 1 and all 999 points.
            var step = Math.Max(1, visibleCount / 500);
            // 确保步长在合理范围
            if (step < 1) step = 1;

            var points = new List<Point>();
            // Stepping skips frames without averaging them, so short spikes between sampled frames
            // may not appear when zoomed out.
            for (var i = startIdx; i < _frames.Count; i += step)
            {
                var frame = _frames[i];
                // Frames before the left margin are skipped one step at a time. The loop stops at
                // the first frame past the right margin, which depends on frames being in
                // ascending time order.
                var time = frame.Time / 1000.0 - _timeOffset;

                // 超出右边界则退出
                if (time > maxTime + 0.5) break;
                // 低于左边界则跳过
                if (time < minTime - 0.5) continue;

                // Linear maps: time to x across the plot width, and value to y with MaxValue at
                // the top. Example: Throttle 1500 on its 1000..2000 range normalises to 0.5 and
                // lands at the vertical middle; 2200 gives 1.2 and lies above the top, where it is
                // clipped.
                var x = chartLeft + ((time - minTime) / timeRange) * chartWidth;
                var value = curve.GetValue(frame);

                var normalizedValue = (value - curve.MinValue) / (curve.MaxValue - curve.MinValue);
                var y = chartTop + chartHeight * (1 - normalizedValue);

                points.Add(new Point(x, y));
            }

            // A single point in range forms no segment, so nothing is drawn.
            if (points.Count < 2) return;

            // Each consecutive pair becomes one line, clipped to the plot so the parts in the
            // margins and out-of-range values stay off the axes and labels.
            for (var i = 1; i < points.Count; i++)
            {
                var p1 = points[i - 1];
                var p2 = points[i];

                // Cohen-Sutherland 线段裁剪，只绘制与视窗相交的部分
                if (ClipLine(ref p1, ref p2, chartTop, chartTop + chartHeight, chartLeft, chartRight))
                {
                    context.DrawLine(pen, p1, p2);
                }
            }
        }

        /// <summary>
        /// Clips segment p1-p2 to the rectangle with the Cohen-Sutherland method. It rewrites both
        /// points to the visible part and returns false when nothing is visible. Outcode bits: 1
        /// left, 2 right, 8 above the top (smaller y), 4 below the bottom.
        /// </summary>
        private static bool ClipLine(ref Point p1, ref Point p2, double top, double bottom, double left, double right)
        {
            static int computeCode(double x, double y, double minX, double maxX, double minY, double maxY)
            {
                int code = 0;
                if (x < minX) code |= 1; else if (x > maxX) code |= 2;
                if (y < minY) code |= 8; else if (y > maxY) code |= 4;
                return code;
            }

            var x0 = p1.X; var y0 = p1.Y;
            var x1 = p2.X; var y1 = p2.Y;
            var code0 = computeCode(x0, y0, left, right, top, bottom);
            var code1 = computeCode(x1, y1, left, right, top, bottom);

            while (true)
            {
                // Both ends are inside, so the possibly shortened segment is accepted.
                if ((code0 | code1) == 0)
                {
                    p1 = new Point(x0, y0);
                    p2 = new Point(x1, y1);
                    return true;
                }
                // Both ends lie beyond the same edge, so no part of the segment can be inside.
                if ((code0 & code1) != 0)
                {
                    return false;
                }

                // Each pass moves one outside end onto the edge line it lies beyond, recomputes
                // its code and tests again.
                var codeOut = code0 != 0 ? code0 : code1;
                double x, y;

                // Example: in a 0..100 square, the segment (50,-50)-(50,50) has codes 8 and 0; the
                // first end moves to (50,0) and the segment is then accepted.
                if ((codeOut & 8) != 0)
                {
                    // The other end lacks this bit, or the AND test would have rejected the
                    // segment. So y1 differs from y0 and the division is defined; the same
                    // reasoning holds for the x divisions below.
                    x = x0 + (x1 - x0) * (top - y0) / (y1 - y0);
                    y = top;
                }
                else if ((codeOut & 4) != 0)
                {
                    x = x0 + (x1 - x0) * (bottom - y0) / (y1 - y0);
                    y = bottom;
                }
                else if ((codeOut & 2) != 0)
                {
                    y = y0 + (y1 - y0) * (right - x0) / (x1 - x0);
                    x = right;
                }
                else
                {
                    y = y0 + (y1 - y0) * (left - x0) / (x1 - x0);
                    x = left;
                }

                if (codeOut == code0)
                {
                    x0 = x; y0 = y;
                    code0 = computeCode(x0, y0, left, right, top, bottom);
                }
                else
                {
                    x1 = x; y1 = y;
                    code1 = computeCode(x1, y1, left, right, top, bottom);
                }
            }
        }

        /// <summary>
        /// 绘制图例。
        /// </summary>
        private void DrawLegend(DrawingContext context, double x, double y, List<CurveInfo> curves)
        {
            // One row per curve, 18 px apart, starting at the plot top: a 15 px colour stroke with
            // the name beside it.
            foreach (var curve in curves)
            {
                // Render runs DrawCurve first, so this usually finds the curve's 1.5 px pen. A 2
                // px pen is created only when DrawCurve returned before caching one.
                if (!_curvePens.TryGetValue((int)curve.ColorValue, out var pen))
                {
                    pen = new Pen(new SolidColorBrush(Color.Parse($"#{curve.ColorValue:X6}")), 2);
                    _curvePens[(int)curve.ColorValue] = pen;
                }

                context.DrawLine(pen, new Point(x, y + 5), new Point(x + 15, y + 5));

                var curveText = MakeText(curve.Name, 10, Brushes.White);
                context.DrawText(curveText, new Point(x + 20, y));

                y += 18;
            }
        }

        /// <summary>
        /// 绘制鼠标悬停指示线。
        /// </summary>
        private void DrawHoverIndicator(DrawingContext context, double chartLeft, double chartTop, double chartRight,
            double chartWidth, double chartHeight, double minTime, double maxTime, List<CurveInfo> curves)
        {
            // The hovered frame's time is mapped with the same formula as the curves and then
            // clamped, so a frame just outside the view shows its line at the plot edge.
            var frame = _frames[_hoveredFrameIndex];
            var x = chartLeft + (((frame.Time / 1000.0 - _timeOffset) - minTime) / (maxTime - minTime)) * chartWidth;
            x = Math.Max(chartLeft, Math.Min(chartRight, x));

            context.DrawLine(_hoverPen!, new Point(x, chartTop), new Point(x, chartTop + chartHeight));

            foreach (var curve in curves)
            {
                var value = curve.GetValue(frame);
                var normalizedValue = (value - curve.MinValue) / (curve.MaxValue - curve.MinValue);
                var y = chartTop + chartHeight * (1 - normalizedValue);
                // Each curve gets a 4 px dot at its value on the hovered frame, clamped vertically
                // to the plot; a new brush is built for each dot on every render.
                y = Math.Max(chartTop, Math.Min(chartTop + chartHeight, y));

                var brush = new SolidColorBrush(Color.Parse($"#{curve.ColorValue:X6}"));
                context.DrawEllipse(brush, null, new Point(x, y), 4, 4);
            }
        }

        /// <summary>
        /// 格式化飞行时间（秒 → mm:ss.cc）
        /// </summary>
        private static string FormatFlightTime(double seconds)
        {
            // Truncates rather than rounds: 75.456 s gives 1 minute, 15 seconds and 45 hundredths,
            // so 01:15.45. Minutes above 99 print with more digits.
            var totalSeconds = (int)seconds;
            var minutes = totalSeconds / 60;
            var seconds2 = totalSeconds % 60;
            var centiseconds = (int)((seconds - totalSeconds) * 100);
            return $"{minutes:D2}:{seconds2:D2}.{centiseconds:D2}";
        }

        /// <summary>
        /// 绘制选中帧的黄色标记线
        /// </summary>
        private void DrawSelectedIndicator(DrawingContext context, double chartLeft, double chartTop,
            double chartWidth, double chartHeight, double minTime, double maxTime)
        {
            // Uses the same time-to-x mapping and clamp as the hover line, so a selected frame
            // outside the view shows at the nearer plot edge.
            var frame = _frames[SelectedFrameIndex];
            var x = chartLeft + (((frame.Time / 1000.0 - _timeOffset) - minTime) / (maxTime - minTime)) * chartWidth;
            x = Math.Max(chartLeft, Math.Min(chartLeft + chartWidth, x));

            context.DrawLine(_selectedPen!, new Point(x, chartTop), new Point(x, chartTop + chartHeight));
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            // With no data there is nothing to hover or drag, so moves are ignored entirely.
            if (_frames == null || _frames.Count == 0) return;

            var pos = e.GetPosition(this);

            // The lock is shared with the hover timer tick, so the position, pending flag and
            // last-update time change together.
            lock (_mouseMoveLock)
            {
                _lastMousePos = pos;

                var now = System.DateTime.Now;

                // Dragging bypasses the throttle so the view follows the pointer on every move.
                if (_isDragging)
                {
                    // 拖拽时直接处理，无节流
                    ProcessDragMove(pos);
                }
                else
                {
                    var chartLeft = Padding;
                    var chartRight = Bounds.Width - RightPadding;
                    var chartTop = TopPadding;
                    var chartBottom = Bounds.Height - TimeWindowSize;

                    // 鼠标不在数据区域内，清除所有悬停指示
                    if (pos.X < chartLeft || pos.X > chartRight || pos.Y < chartTop || pos.Y > chartBottom)
                    {
                        // Leaving the plot area clears both the hovered frame and the hovered
                        // marker. It redraws only when something was hovered, so moves over the
                        // margins cost nothing.
                        if (_hoveredFrameIndex >= 0 || _hoveredMarkerIndex >= 0)
                        {
                            _hoveredFrameIndex = -1;
                            _hoveredMarkerIndex = -1;
                            HoveredFrame = null;
                            InvalidateVisual();
                        }
                        return;
                    }

                    // Example: a move 5 ms after the last processed one only records its position
                    // and sets the pending flag. The timer, ticking every 16 ms, later processes
                    // the newest position.
                    if ((now - _lastMouseMoveTime).TotalMilliseconds < MouseMoveThrottleMs)
                    {
                        // 添加到待处理队列，定时器会处理
                        _pendingMouseMove = true;
                        return;
                    }

                    _lastMouseMoveTime = now;
                    ProcessHoverMove(pos);
                }
            }
        }

        private void ProcessDragMove(Point pos)
        {
            // 拖拽移动
            var chartLeft = Padding;
            var chartRight = Bounds.Width - RightPadding;
            // Turns the pixel movement since the last applied step into time, negated so that
            // dragging right reveals earlier data. Example: a 500 px plot showing 30 s, dragged 50
            // px to the right, gives -3 s.
            var timeDelta = -(pos.X - _dragStartPoint.X) / (chartRight - chartLeft) * (_viewEndTime - _viewStartTime);

            var newViewStart = _viewStartTime + timeDelta;
            var newViewEnd = _viewEndTime + timeDelta;

            // Each clamp moves both ends and keeps the window length, so panning never changes the
            // zoom.
            if (newViewStart < _totalStartTime)
            {
                newViewStart = _totalStartTime;
                newViewEnd = newViewStart + (_viewEndTime - _viewStartTime);
            }

            if (newViewEnd > _totalEndTime)
            {
                newViewEnd = _totalEndTime;
                newViewStart = newViewEnd - (_viewEndTime - _viewStartTime);
            }

            // The start point advances only when the view moved. At a boundary the pointer offset
            // keeps growing from the old point until the drag turns back.
            if (newViewStart != _viewStartTime)
            {
                _viewStartTime = newViewStart;
                _viewEndTime = newViewEnd;
                _dragStartPoint = pos;
                InvalidateVisual();
            }
        }

        private void ProcessHoverMove(Point pos)
        {
            var chartLeft = Padding;
            var chartRight = Bounds.Width - RightPadding;
            var chartTop = TopPadding;
            var chartBottom = Bounds.Height - TimeWindowSize;
            var chartWidth = chartRight - chartLeft;

            // 检测是否悬停在标记线上
            int newMarkerIndex = -1;
            var chartHeight = chartBottom - chartTop;
            var viewTimeRange = _viewEndTime - _viewStartTime;
            // The first marker within 8 px of the pointer wins; markers outside the view are
            // skipped because they are not drawn.
            for (int i = 0; i < _eventMarkers.Count; i++)
            {
                double time = _eventMarkers[i];
                if (time < _viewStartTime || time > _viewEndTime) continue;

                double x = chartLeft + (time - _viewStartTime) / viewTimeRange * chartWidth;
                if (Math.Abs(pos.X - x) <= MarkerHitTolerance)
                {
                    newMarkerIndex = i;
                    break;
                }
            }

            // The pointer x is turned into a view time and looked up, so the hovered frame is the
            // last one at or before that time, not the nearest.
            var relativeX = (pos.X - chartLeft) / chartWidth;
            var time2 = _viewStartTime + relativeX * (_viewEndTime - _viewStartTime);
            var frameIndex = FindFrameIndexByTime(time2);

            // Redraws and raises HoveredFrameChanged only when the frame or marker under the
            // pointer changes.
            if (frameIndex != _hoveredFrameIndex || newMarkerIndex != _hoveredMarkerIndex)
            {
                _hoveredFrameIndex = frameIndex;
                _hoveredMarkerIndex = newMarkerIndex;
                HoveredFrame = _frames[frameIndex];
                InvalidateVisual();
            }
        }

        /// <summary>
        /// 启动悬停定时器（始终运行，独立于渲染）
        /// </summary>
        private void StartHoverTimer()
        {
            // Prevents a second timer from being started.
            if (_hoverTimer != null) return;

            _hoverTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16) // ~60fps
            };

            // DispatcherTimer ticks on the UI thread. Each tick handles at most one deferred move
            // and resets the throttle clock.
            _hoverTimer.Tick += (s, e) =>
            {
                lock (_mouseMoveLock)
                {
                    // Deferred moves are dropped while dragging, because drag moves are handled
                    // directly in OnPointerMoved.
                    if (_pendingMouseMove && !_isDragging)
                    {
                        _pendingMouseMove = false;
                        _lastMouseMoveTime = System.DateTime.Now;
                        ProcessHoverMove(_lastMousePos);
                    }
                }
            };

            _hoverTimer.Start();
        }

        /// <summary>
        /// 二分查找时间对应的帧索引（帧按时间升序排列，时间归一化后仍有序）
        /// </summary>
        private int FindFrameIndexByTime(double time)
        {
            if (_frames == null || _frames.Count == 0) return -1;

            // Adds the offset back so the target is compared with raw frame times in seconds.
            var targetTimeMs = time + _timeOffset; // 反归一化回原始时间（秒）

            int lo = 0, hi = _frames.Count - 1;
            while (lo < hi)
            {
                // Finds the last frame whose time is at or before the target; mid rounds up so
                // that lo = mid always makes progress. Example: frame times 0, 1, 2 s and target
                // 1.5 s: mid 1 passes (lo 1), mid 2 fails (hi 1), result 1. A target before the
                // first frame returns 0, and one past the last frame returns the last index.
                int mid = (lo + hi + 1) / 2;
                if (_frames[mid].Time / 1000.0 <= targetTimeMs)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            return lo;
        }

        private void OnPointerExited(object? sender, PointerEventArgs e)
        {
            // Clears hover the same way as leaving the plot area in OnPointerMoved, for when the
            // pointer leaves the control entirely.
            if (_hoveredFrameIndex >= 0 || _hoveredMarkerIndex >= 0)
            {
                _hoveredFrameIndex = -1;
                _hoveredMarkerIndex = -1;
                HoveredFrame = null;
                InvalidateVisual();
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            var point = e.GetCurrentPoint(this);
            var pos = e.GetPosition(this);

            var chartLeft = Padding;
            var chartRight = Bounds.Width - RightPadding;
            var chartTop = TopPadding;
            var chartBottom = Bounds.Height - TimeWindowSize;
            // Same plot rectangle as Render; points on the edges count as inside.
            var inChartArea = pos.X >= chartLeft && pos.X <= chartRight && pos.Y >= chartTop && pos.Y <= chartBottom;

            // 右键：添加/删除事件标记
            if (point.Properties.IsRightButtonPressed && inChartArea && _frames != null && _frames.Count > 0)
            {
                // Right-click toggles a marker. Over a hovered marker it deletes that marker and
                // reports its time negated; elsewhere it adds a marker at the clicked time and
                // reports it as positive.
                if (_hoveredMarkerIndex >= 0)
                {
                    var deletedTime = _eventMarkers[_hoveredMarkerIndex];
                    _eventMarkers.RemoveAt(_hoveredMarkerIndex);
                    _hoveredMarkerIndex = -1;
                    AddMarkerRequested?.Invoke(this, -deletedTime);
                }
                else
                {
                    // Example: a click one third of the way across a 0..30 s view adds a marker at
                    // 10 s.
                    var timeClicked = PixelToTime(pos.X, chartLeft, chartRight);
                    _eventMarkers.Add(timeClicked);
                    AddMarkerRequested?.Invoke(this, timeClicked);
                }
                InvalidateVisual();
                return;
            }

            // 左键：图表区域内拖拽移动视图，否则选中悬停帧
            if (point.Properties.IsLeftButtonPressed)
            {
                // A left press inside the plot starts a pan and captures the pointer, so moves and
                // the release still arrive if the pointer leaves the control.
                if (inChartArea)
                {
                    _isDragging = true;
                    _dragStartPoint = pos;
                    e.Pointer.Capture(this);
                    return;
                }

                // 空白区域：选中鼠标悬停时的帧
                if (_hoveredFrameIndex >= 0)
                {
                    // Outside the plot, a left press selects the last hovered frame, if one is
                    // set.
                    SelectedFrameIndex = _hoveredFrameIndex;
                }
            }
            // 中键：拖拽移动视图
            else if (point.Properties.IsMiddleButtonPressed)
            {
                // A middle press pans from anywhere on the control, with no plot-area check.
                _isDragging = true;
                _dragStartPoint = pos;
                e.Pointer.Capture(this);
            }
        }

        /// <summary>
        /// 将像素 X 坐标转换为时间值
        /// </summary>
        private double PixelToTime(double x, double chartLeft, double chartRight)
        {
            // Inverse of the time-to-x mapping used when drawing; an x outside the plot gives a
            // time outside the view.
            var chartWidth = chartRight - chartLeft;
            var relativeX = (x - chartLeft) / chartWidth;
            var viewTimeRange = _viewEndTime - _viewStartTime;
            return _viewStartTime + relativeX * viewTimeRange;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);

            if (_frames == null || _frames.Count == 0) return;

            // 根据滚动方向计算缩放比例（0.9 = 放大, 1.1 = 缩小）
            var scale = e.Delta.Y > 0 ? 0.9 : 1.1;

            // Wheel up shrinks the window by 10 percent and wheel down grows it by 10 percent; the
            // result is held between 5 s and the full data span.
            var viewRange = _viewEndTime - _viewStartTime;
            var newRange = viewRange * scale;
            newRange = Math.Max(5, Math.Min(newRange, _totalEndTime - _totalStartTime));

            var pos = e.GetPosition(this);
            var chartLeft = Padding;
            var chartRight = Bounds.Width - RightPadding;
            var chartWidth = chartRight - chartLeft;

            // Zoom applies only with the pointer over the plot's horizontal extent, and the time
            // under the pointer keeps its pixel position. Example: view 0..30 s with the pointer a
            // third across (10 s); wheel up gives range 27 s, start 10 - 10 * 0.9 = 1 and end 10 +
            // 20 * 0.9 = 28.
            if (pos.X >= chartLeft && pos.X <= chartRight)
            {
                var relativeX = (pos.X - chartLeft) / chartWidth;
                var targetTime = _viewStartTime + relativeX * viewRange;

                var newStart = targetTime - (targetTime - _viewStartTime) * newRange / viewRange;
                var newEnd = targetTime + (_viewEndTime - targetTime) * newRange / viewRange;

                // Clamping to the data span moves the window and keeps its new length.
                if (newStart < _totalStartTime)
                {
                    newStart = _totalStartTime;
                    newEnd = newStart + newRange;
                }
                if (newEnd > _totalEndTime)
                {
                    newEnd = _totalEndTime;
                    newStart = newEnd - newRange;
                }

                _viewStartTime = newStart;
                _viewEndTime = newEnd;

                InvalidateVisual();
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            // Ends a pan started by a left or middle press and releases the pointer capture taken
            // then.
            if (_isDragging)
            {
                _isDragging = false;
                e.Pointer.Capture(null);
            }
        }
   
    }
}
