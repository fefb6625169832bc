/*
 * Attached properties that draw a single-line placeholder over a TextBox or PasswordBox while it
 * is empty. Setting Text subscribes to Loaded and, for a TextBox, to TextChanged, which keeps
 * IsEmpty in step with the content. Every change to Text or IsEmpty calls Refresh, which adds,
 * removes or redraws a Hint adorner. The adorner layer does not exist until the control is in a
 * visual tree, so Loaded retries Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EllaRa.App.Views;

// 输入框的占位提示：设了 Watermark.Text 的 TextBox / PasswordBox 为空时，在框里淡淡地显示这段字。
// PasswordBox 的内容拿不到绑定，由 PasswordBinding 在每次改动后调 SetIsEmpty。
public static class Watermark
{
    /// <summary>
    /// With the default empty string no placeholder is shown, even for an empty box.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(Watermark), new PropertyMetadata(string.Empty, OnTextChanged));

    /// <summary>
    /// Defaults to true, so a PasswordBox shows its placeholder until SetIsEmpty reports otherwise.
    /// </summary>
    public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.RegisterAttached(
        "IsEmpty", typeof(bool), typeof(Watermark), new PropertyMetadata(true, (d, _) => Refresh(d)));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);
    public static bool GetIsEmpty(DependencyObject d) => (bool)d.GetValue(IsEmptyProperty);
    public static void SetIsEmpty(DependencyObject d, bool value) => d.SetValue(IsEmptyProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control box) return;
        // Unsubscribing before subscribing keeps a handler from being attached twice when Text is
        // set again.
        box.Loaded -= OnLoaded;
        box.Loaded += OnLoaded;
        if (box is TextBox text)
        {
            text.TextChanged -= OnTextBoxChanged;
            text.TextChanged += OnTextBoxChanged;
            // IsEmpty starts from the current content, so a box that already has text shows no
            // placeholder.
            SetIsEmpty(text, text.Text.Length == 0);
        }
        Refresh(box);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Refresh((DependencyObject)sender);

    private static void OnTextBoxChanged(object sender, TextChangedEventArgs e) =>
        SetIsEmpty((TextBox)sender, ((TextBox)sender).Text.Length == 0);

    // 按当前状态挂上或摘掉提示层。
    private static void Refresh(DependencyObject d)
    {
        // When there is no adorner layer yet, nothing happens and the Loaded handler tries again.
        if (d is not Control box || AdornerLayer.GetAdornerLayer(box) is not { } layer) return;
        var existing = layer.GetAdorners(box)?.OfType<Hint>().FirstOrDefault();
        // Shown only when the box is empty and the placeholder text is non-empty.
        var show = GetIsEmpty(box) && GetText(box).Length > 0;
        if (show && existing is null) layer.Add(new Hint(box));
        else if (!show && existing is not null) layer.Remove(existing);
        else existing?.InvalidateVisual();
    }

    private sealed class Hint : Adorner
    {
        /// <summary>
        /// Not hit-testable, so clicks on the placeholder reach the box underneath.
        /// </summary>
        public Hint(Control box) : base(box) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext drawing)
        {
            var box = (Control)AdornedElement;
            var brush = box.TryFindResource("MutedText") as Brush ?? Brushes.Gray;
            // Width is limited to the box minus its padding and 8 more, on one line with an
            // ellipsis. A 200-wide box with 4 + 4 padding allows 184.
            var text = new FormattedText(GetText(box), System.Globalization.CultureInfo.CurrentUICulture,
                box.FlowDirection, new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch),
                box.FontSize, brush, VisualTreeHelper.GetDpi(box).PixelsPerDip)
            { MaxTextWidth = Math.Max(1, box.ActualWidth - box.Padding.Left - box.Padding.Right - 8), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            // Placed after the left padding and border plus 3, and centred vertically, but never
            // above the top edge.
            drawing.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 3,
                Math.Max(0, (box.ActualHeight - text.Height) / 2)));
        }
    }
}
