using System.Windows;
using System.Windows.Controls;
using EllaRa.Core.Workspace;

namespace EllaRa.App.Views;

/// Decorator that sizes its single child to the box of the given aspect ratio that ScreenShell.Fit computes for the
/// available space.
public sealed class AspectBox : Decorator
{
    public static readonly DependencyProperty RatioProperty =
        DependencyProperty.Register(nameof(Ratio), typeof(double), typeof(AspectBox),
            new FrameworkPropertyMetadata(1.6, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// Width:height ratio to lock to. Change it and the children re-fit to the new proportions.
    public double Ratio
    {
        get => (double)GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Returns the fitted box rather than the child's desired size, so the parent reserves
        // exactly the ratio-locked area.
        var (width, height) = ScreenShell.Fit(constraint.Width, constraint.Height, Ratio);
        var size = new Size(width, height);
        Child?.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The child fills whatever size the parent arranged, which can differ from the measured
        // box.
        Child?.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }
}
