/*
 * Renders a top-down diagram of a four-motor aircraft: Yaw rotates the arms, Roll and Pitch shift
 * and recolor its parts, and each motor's value sets how its propeller is drawn. Render fills the
 * background, chooses the motor values, clips to the control and hands off to DrawAircraftTopView.
 * That method draws the arms, body, nose triangle, pitch bar, roll ticks and numeric outputs, and
 * calls DrawMotorTopView once per arm. Motor values are read so that 1000 means zero throttle and
 * 2000 means full. Blade angles come from the clock, so they only change when a redraw happens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Globalization;

namespace GardeTro.SimpleDiag.Controls
{
    public class Aircraft3DIndicator : Control
    {
        public static readonly StyledProperty<double> RollProperty =
            AvaloniaProperty.Register<Aircraft3DIndicator, double>(nameof(Roll), 0);

        public static readonly StyledProperty<double> PitchProperty =
            AvaloniaProperty.Register<Aircraft3DIndicator, double>(nameof(Pitch), 0);

        public static readonly StyledProperty<double> YawProperty =
            AvaloniaProperty.Register<Aircraft3DIndicator, double>(nameof(Yaw), 0);

        /// <summary>
        /// Entries 0 to 3 are read by motor index; a null array or one with fewer than four entries
        /// is replaced by DefaultMotors at render time.
        /// </summary>
        public static readonly StyledProperty<int[]> MotorOutputProperty =
            AvaloniaProperty.Register<Aircraft3DIndicator, int[]>(nameof(MotorOutput), Array.Empty<int>());

        public static readonly StyledProperty<bool> ShowMotorOutputProperty =
            AvaloniaProperty.Register<Aircraft3DIndicator, bool>(nameof(ShowMotorOutput), true);

        /// <summary>
        /// Entries must be "#RRGGBB", because DrawMotorTopView strips the '#' and puts an alpha
        /// byte in front of the rest.
        /// </summary>
        private static readonly string[] MotorColors = { "#ff6b6b", "#4ecdc4", "#ffe66d", "#95e1d3" };
        /// <summary>
        /// Fallback motor values; 1000 normalizes to zero throttle, so every motor draws as idle.
        /// </summary>
        private static readonly int[] DefaultMotors = { 1000, 1000, 1000, 1000 };

        public double Roll
        {
            get => GetValue(RollProperty);
            set => SetValue(RollProperty, value);
        }

        public double Pitch
        {
            get => GetValue(PitchProperty);
            set => SetValue(PitchProperty, value);
        }

        public double Yaw
        {
            get => GetValue(YawProperty);
            set => SetValue(YawProperty, value);
        }

        public int[] MotorOutput
        {
            get => GetValue(MotorOutputProperty);
            set => SetValue(MotorOutputProperty, value);
        }

        public bool ShowMotorOutput
        {
            get => GetValue(ShowMotorOutputProperty);
            set => SetValue(ShowMotorOutputProperty, value);
        }

        /// <summary>
        /// Registering these properties with AffectsRender means any value change invalidates the
        /// visual and Render runs again.
        /// </summary>
        static Aircraft3DIndicator()
        {
            AffectsRender<Aircraft3DIndicator>(
                RollProperty, PitchProperty, YawProperty, MotorOutputProperty, ShowMotorOutputProperty
            );
        }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(0, 0, this.Bounds.Width, this.Bounds.Height);
            // Below 60 pixels in either dimension nothing is drawn, not even the background.
            if (bounds.Width < 60 || bounds.Height < 60) return;

            double cx = bounds.Width / 2;
            double cy = bounds.Height / 2;
            // size is the base unit for all geometry; for example, a 200x150 control gives
            // 150*0.42 = 63.
            double size = Math.Min(bounds.Width, bounds.Height) * 0.42;

            var bgBrush = new ImmutableSolidColorBrush(Color.Parse("#1a2535"));
            context.FillRectangle(bgBrush, bounds);

            // When MotorOutput is null the null-conditional gives null, and null >= 4 is false, so
            // null also falls back to DefaultMotors.
            var motors = (MotorOutput?.Length >= 4) ? MotorOutput : DefaultMotors;

            // Pitch is not converted here; DrawAircraftTopView uses it in degrees.
            double rollRad = (Roll) * Math.PI / 180.0;
            double yawRad = (Yaw) * Math.PI / 180.0;

            // The clip matters because an arm tip sits about 0.92*size from the center and its
            // propeller ring adds 0.48*size, while half the shorter side is only about 1.19*size.
            using (context.PushClip(bounds))
            {
                DrawAircraftTopView(context, cx, cy, size, rollRad, yawRad, motors);
            }

            // The font size is width/16 clamped to 8..10; for example, a width of 120 gives 7.5,
            // which is raised to 8.
            double fontSize = Math.Max(8, Math.Min(10, bounds.Width / 16));
            var textBrush = new ImmutableSolidColorBrush(Color.Parse("#888899"));
            var attTxt = new FormattedText(
                $"R: {Roll,5:F1}°  P: {Pitch,5:F1}°  Y: {Yaw,5:F1}°",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Consolas"), fontSize, textBrush
            );
            // Text is placed by its top-left corner, so height - fontSize - 2 puts one line just
            // above the bottom edge.
            context.DrawText(attTxt, new Point(4, bounds.Height - fontSize - 2));
        }

        /// <summary>
        /// 俯视图无人机渲染：四轴从上往下看
        /// </summary>
private void DrawAircraftTopView(DrawingContext context, double cx, double cy, double size,
            double rollRad, double yawRad, int[] motors)
        {
            double armLength = size;
            // This is yaw minus a quarter turn, so at zero yaw the nose points straight up, since
            // screen y grows downward.
            double effectiveRoll = yawRad - Math.PI / 2;
            
            // Each tuple holds the unit-scaled x and y offsets, the index into motors and
            // MotorColors, and the drawn label.
            var motorPositions = new[] {
                (-0.65, -0.65, 0, "M1"),
                (0.65, 0.65, 1, "M2"),
                (0.65, -0.65, 2, "M3"),
                (-0.65, 0.65, 3, "M4")
            };

            var armPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#505060")), 4);

            // Motors with positive ev move down the screen by sin(roll)*0.15 arm lengths and the
            // others move up; for example, a roll of 30° gives 0.075.
            double rollShift=Math.Sin(rollRad) * 0.15;
            foreach (var (ev, ex, id, label) in motorPositions)
            {
                double cos = Math.Cos(yawRad);
                double sin = Math.Sin(yawRad);
                // Plain 2D rotation by yaw; for example, at 90° M1 (-0.65,-0.65) becomes
                // (0.65,-0.65).
                double rotatedX = ev * cos - ex * sin;
                double rotatedY = ev * sin + ex * cos;
                double newX = rotatedX;
                double newY = rotatedY + rollShift*(ev>0?1:-1);
                
                double dx = cx + newX * armLength;
                double dy = cy + newY * armLength;

                context.DrawLine(armPen, new Point(cx, cy), new Point(dx, dy));

                int throttle = motors[id];
                // Values from 1000 to 2000 map linearly to 0..1 and are clamped: 1500 gives 0.5,
                // 900 gives 0 and 2300 gives 1.
                double throttleNorm = Math.Max(0, Math.Min(1, (throttle - 1000) / 1000.0));
                DrawMotorTopView(context, dx, dy, armLength * 0.08, id, throttleNorm, label);
            }
            // The body ellipse does not follow yaw; it is drawn after the arms so it covers their
            // inner ends.
            double centerRadius = size * 0.4;
            double centerWidth = size * 0.1;
            
            var centerBrush = new ImmutableSolidColorBrush(Color.Parse("#404050"));
            var centerPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#606070")), 2);
            context.DrawEllipse(centerBrush, centerPen, 
                new Rect(cx - centerWidth/2, cy - centerRadius/2, centerWidth, centerRadius));

            double noseRadius = size * 0.3;
            // This works out to 1 + pitch/180, clamped to 0.3..1.5; a pitch of 45 gives 1.25, so
            // noseWidth is 0.075*size.
            double pitchScale = 1.0 + Pitch / 90.0 * 0.5;
            pitchScale = Math.Clamp(pitchScale, 0.3, 1.5);
            double noseWidth = size * 0.06 * pitchScale;
            double noseTipX = cx + (float)Math.Cos(effectiveRoll) * noseRadius;
            double noseTipY = cy + (float)Math.Sin(effectiveRoll) * noseRadius;
            // As pitch rises, red falls and green rises, each clamped to 0..255; a pitch of 20
            // gives R 225 and G 210, with a fixed blue byte.
            int noseR = (int)Math.Max(0, Math.Min(255, 255 - Pitch * 1.5));
            int noseG = (int)Math.Max(0, Math.Min(255, 200 + Pitch * 0.5));
            var noseBrush = new ImmutableSolidColorBrush(Color.Parse($"#{noseR:X2}{noseG:X2}50"));
            var nosePen = new ImmutablePen(noseBrush, 2);
            // The two base corners lie perpendicular to the nose direction at 2*noseWidth from the
            // center, so the triangle's base passes through the center.
            double p1x = effectiveRoll + Math.PI / 2;
            double p2x = effectiveRoll - Math.PI / 2;
            double noseWing1 = cx + (float)Math.Cos(p1x) * noseWidth * 2;
            double noseWing1Y = cy + (float)Math.Sin(p1x) * noseWidth * 2;
            double noseWing2 = cx + (float)Math.Cos(p2x) * noseWidth * 2;
            double noseWing2Y = cy + (float)Math.Sin(p2x) * noseWidth * 2;
            context.DrawLine(nosePen, new Point(noseTipX, noseTipY), new Point(noseWing1, noseWing1Y));
            context.DrawLine(nosePen, new Point(noseTipX, noseTipY), new Point(noseWing2, noseWing2Y));
            context.DrawLine(nosePen, new Point(noseWing1, noseWing1Y), new Point(noseWing2, noseWing2Y));
            double frontSize = Math.Max(7, size * 0.08);
            var frontLabel = new FormattedText("F",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Arial"), frontSize, noseBrush);
            context.DrawText(frontLabel, new Point(noseTipX - frontSize * 0.7, noseTipY - frontSize - 4));
            
            // horizonBarWidth holds the bar's y position, above the center for positive pitch and
            // below it for negative; the half-length grows with |pitch|, so 45° gives 0.075*size.
            if (Math.Abs(Pitch) > 5)
            {
                double horizonBarLength = (Math.Abs(Pitch) / 90.0) * size * 0.15;
                double horizonBarWidth = cy + (Pitch > 0 ? -1 : 1) * size * 0.25;
                var barPen = new ImmutablePen(noseBrush, 1.5);
                context.DrawLine(barPen, 
                    new Point(cx - horizonBarLength, horizonBarWidth),
                    new Point(cx + horizonBarLength, horizonBarWidth));
            }

            // Draws four ticks at rollRad ±22.5° and ±45° clockwise from straight up, on a radius
            // of 0.75*size, each 0.1*size long; hi == 0 is skipped, so no tick marks the roll
            // angle itself.
            if (Math.Abs(Roll) > 5)
            {
                var horizonPen = new ImmutablePen(
                    new ImmutableSolidColorBrush(Color.Parse("#66ff6666")), 1);
                double hDist = size * 0.75;
                for (int hi = -2; hi <= 2; hi++)
                {
                    if (hi == 0) continue;
                    double angle = rollRad + hi * Math.PI / 8;
                    double len = size * 0.05;
                    double hx1 = cx + (float)Math.Sin(angle) * (hDist - len);
                    double hy1 = cy - (float)Math.Cos(angle) * (hDist - len);
                    double hx2 = cx + (float)Math.Sin(angle) * (hDist + len);
                    double hy2 = cy - (float)Math.Cos(angle) * (hDist + len);
                    context.DrawLine(horizonPen, new Point(hx1, hy1), new Point(hx2, hy2));
                }
            }
            
            // The values sit at 45°, 135°, 225° and 315° clockwise from up at 0.85*size, in motors
            // order 0..3; these positions ignore yaw and roll.
            if (ShowMotorOutput)
            {
                double outSize = Math.Max(6, size * 0.045);
                var textBrush = new ImmutableSolidColorBrush(Color.Parse("#aaaaaa"));
                for (int j = 0; j < 4; j++)
                {
                    double angle = Math.PI / 4 + j * Math.PI / 2;
                    double tx = cx + (float)Math.Sin(angle) * size * 0.85;
                    double ty = cy - (float)Math.Cos(angle) * size * 0.85;
                    string val = motors[j].ToString();
                    var ft = new FormattedText(val, CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Consolas"),
                        outSize, textBrush);
                    context.DrawText(ft, new Point(tx - outSize * 1.5, ty - outSize / 2));
                }
            }
        }

        /// <summary>
        /// 俯视图电机：图标在电机中心，桨叶在上方顶部
        /// </summary>
        private void DrawMotorTopView(DrawingContext context, double x, double y, double size,
            int motorIndex, double throttle, string label)
        {
            string color = MotorColors[motorIndex % MotorColors.Length];
            var brush = new ImmutableSolidColorBrush(Color.Parse(color));
            double motorDia = size;
            // The ring's radius is propDia, and blades reach 0.98 of it; with size 10 the disc
            // radius is 10, the ring 60 and the blade 58.8.
            double propDia = motorDia * 6;
            double propRadius = propDia * 2 * 0.98 / 2;

            var motorBrush = new ImmutableSolidColorBrush(Color.Parse("#606070"));
            context.DrawEllipse(motorBrush, null,
                new Rect(x - motorDia, y - motorDia, motorDia * 2, motorDia * 2));

            // Alpha runs from 20 to 70 with throttle; 0.5 gives 45, formatted "2D" and placed
            // before the RGB digits to make "#AARRGGBB".
            int alpha = (int)(20 + throttle * 50);
            var ringPen = new ImmutablePen(
                new ImmutableSolidColorBrush(Color.Parse($"#{alpha:X2}{color.Substring(1)}")), 1.5);
            context.DrawEllipse(null, ringPen,
                new Rect(x - propDia, y - propDia, propDia * 2, propDia * 2));

            if (throttle > 0.02)
            {
                // Ticks/10000 gives milliseconds, which are wrapped to one turn in radians and
                // scaled by 0.3..1.8 with throttle; motors 0 and 2 turn one way and 1 and 3 the
                // other.
                double animAngle = (DateTime.Now.Ticks / 10000.0) % 6.283185307179586 * (0.3 + throttle * 1.5);
                if (!(motorIndex == 0 || motorIndex == 2))
                    animAngle = -animAngle;

                for (int blade = 0; blade < 2; blade++)
                {
                    double bladeAngle = animAngle + blade * Math.PI;
                    double bdx = Math.Cos(bladeAngle);
                    double bdy = Math.Sin(bladeAngle);
                    
                    var motionPen = new ImmutablePen(brush, motorDia * 0.25);
                    double bx1 = x + bdx * propRadius;
                    double by1 = y + bdy * propRadius;
                    // Each blade runs from 0.3*motorDia behind the hub out to propRadius, and the
                    // two blades are half a turn apart.
                    double bx2 = x - bdx * motorDia * 0.3;
                    double by2 = y - bdy * motorDia * 0.3;
                    context.DrawLine(motionPen, new Point(bx2, by2), new Point(bx1, by1));
                }
            }
            else
            {
                // Below 2% throttle, two short fixed horizontal stubs are drawn instead, each
                // reaching 0.8*motorDia, one on each side of the hub.
                for (int i = 0; i < 2; i++)
                {
                    double angle = i * Math.PI;
                    double dx = Math.Cos(angle);
                    double dy = Math.Sin(angle);
                    
                    var motionPen = new ImmutablePen(brush, motorDia * 0.2);
                    double bx1 = x + dx * motorDia * 0.8;
                    double by1 = y + dy * motorDia * 0.8;
                    double bx2 = x - dx * motorDia * 0.2;
                    double by2 = y - dy * motorDia * 0.2;
                    context.DrawLine(motionPen, new Point(bx2, by2), new Point(bx1, by1));
                }
            }

            // The label is at least 6 in size and sits just below the motor disc.
            double labelSize = Math.Max(6, size * 0.6);
            var labelText = new FormattedText(label,
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Arial"), labelSize, brush);
            context.DrawText(labelText, new Point(x - labelSize * 0.7, y + motorDia + 1));
        }
    }
}
