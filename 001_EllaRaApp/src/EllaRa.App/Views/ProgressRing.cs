/*
 * Draws a circular progress indicator: a full track circle under a clockwise arc that starts at
 * the top, with a length that follows Value clamped to 0–1. Every property re-renders. Turning
 * IsIndeterminate on starts an endless rotation of the whole element and draws a fixed 28% arc.
 * Turning it off stops the rotation and resets the angle.
 */
using System.Windows;
using System.Windows.Media;

namespace EllaRa.App.Views
{
    public sealed class ProgressRing : FrameworkElement
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(ProgressRing),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIndeterminateChanged));

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ProgressRing),
                new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackProperty =
            DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(ProgressRing),
                new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(ProgressRing),
                new FrameworkPropertyMetadata(Brushes.RoyalBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// One transform is reused for all rotations, centred by the render-transform origin.
        /// </summary>
        private readonly RotateTransform _spin = new RotateTransform();

        public ProgressRing()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _spin;
            // Resource references let the brushes follow theme resources. A local value set later
            // replaces the reference.
            SetResourceReference(TrackProperty, "Divider");
            SetResourceReference(FillProperty, "Accent");
        }

        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }
        public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

        private static void OnIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ring = (ProgressRing)d;
            if ((bool)e.NewValue)
            {
                // One turn every 1100 ms, repeated until IsIndeterminate turns off.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1100))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                ring._spin.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
            else
            {
                // Passing null removes the animation, and resetting Angle returns the ring
                // upright.
                ring._spin.BeginAnimation(RotateTransform.AngleProperty, null);
                ring._spin.Angle = 0;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            // The stroke stays between 1 and half the size, and the radius is pulled in by half
            // the stroke so the stroke stays inside the bounds. A 24×24 ring with Thickness 4 gets
            // stroke 4 and radius 10.
            double stroke = Math.Max(1, Math.Min(Thickness, size / 2));
            double radius = size / 2 - stroke / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);

            dc.DrawEllipse(null, new Pen(Track, stroke), center, radius, radius);

            double fraction = IsIndeterminate ? 0.28 : Math.Clamp(Value, 0, 1);
            if (fraction <= 0) return;
            var pen = new Pen(Fill, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // A full circle is drawn as an ellipse, since an arc whose start and end coincide
            // would draw nothing.
            if (fraction >= 0.999)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
                return;
            }

            // The angle is measured clockwise from the top. A fraction of 0.25 gives π/2, putting
            // the end at (center.X + radius, center.Y), the 3 o'clock point.
            double angle = fraction * Math.PI * 2;
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(
                center.X + radius * Math.Sin(angle),
                center.Y - radius * Math.Cos(angle));
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(start, false, false);
                // The large-arc flag is set past half a turn so ArcTo takes the longer way round.
                ctx.ArcTo(end, new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise, true, false);
            }
            // The geometry is frozen before drawing.
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }
}
