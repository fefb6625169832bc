/*
 * Pushes theme colors from the application resources into the DWM frame of a window. Apply needs a
 * window handle. A transparent, self-drawn window only gets square corners and no border color.
 * Other windows get dark mode chosen from the luminance of PageBackground, rounded corners, and
 * caption, text and border colors from resource brushes. The caption brush key comes from the
 * TintKey attached property on each window. ApplyToAll repeats this for every loaded window, so
 * running it after the resources change brings all captions into line.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using EllaRa.Core.Ui;
using Readability = EllaRa.Core.Ui.Readability;

namespace EllaRa.App.Services;

// 把当前配色刻进系统标题栏。DWM 的色值是 COLORREF，
// 只要求那几个值跟着配色走：暗色这栏就是深的，而不是配色已经变了它还停在上一套。
[SupportedOSPlatform("windows")]
public static class WindowCaption
{
    const int UseImmersiveDarkMode = 20;
    const int WindowCornerPreference = 33;
    const int BorderColor = 34;
    const int CaptionColor = 35;
    const int TextColor = 36;
    const int RoundedCorners = 2;
    const int SquareCorners = 1;
    const int ColorNone = -2;

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    // 系统没有 dwmapi 或这个入口时什么都不做。
    static void Set(nint handle, int attribute, int value)
    {
        // The returned HRESULT is ignored; only a missing DLL or entry point is caught.
        try { DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int)); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { }
    }

    // 每扇窗各自的标题栏底色键，默认 PanelBackground。
    public static readonly DependencyProperty TintKeyProperty = DependencyProperty.RegisterAttached(
        "TintKey", typeof(string), typeof(WindowCaption), new PropertyMetadata("PanelBackground"));

    public static void SetTintKey(DependencyObject element, string value) => element.SetValue(TintKeyProperty, value);
    public static string GetTintKey(DependencyObject element) => (string)element.GetValue(TintKeyProperty);

    // 把当前主题的颜色刻进这扇窗的标题栏。
    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the window's native source exists, so a call made too early
        // applies nothing and has to be repeated later.
        if (handle == nint.Zero) return;

        if (!UsesDwmFrame(window.AllowsTransparency))
        {
            // 自绘边框的窗口：方角，不要 DWM 的边框色。
            Set(handle, WindowCornerPreference, SquareCorners);
            Set(handle, BorderColor, ColorNone);
            return;
        }
        // 深浅跟着页面底色走，标题按钮随之切换。
        bool dark = IsDark(Brush("PageBackground"));
        Set(handle, UseImmersiveDarkMode, dark ? 1 : 0);
        Set(handle, WindowCornerPreference, RoundedCorners);
        // SetColor skips any key that has no SolidColorBrush, so that attribute is not set.
        SetColor(handle, CaptionColor, Brush(GetTintKey(window)));
        SetColor(handle, TextColor, Brush("PrimaryText"));
        SetColor(handle, BorderColor, Brush("Divider"));
    }

    // AllowsTransparency 的窗口自绘边框，不交给 DWM。
    public static bool UsesDwmFrame(bool allowsTransparency) => !allowsTransparency;

    public static void ApplyToAll()
    {
        var app = Application.Current;
        if (app is null) return;
        // Windows that are not yet loaded are skipped.
        foreach (Window w in app.Windows)
            if (w.IsLoaded) Apply(w);
    }

    /// <summary>
    /// A missing key or a brush of another type gives null.
    /// </summary>
    static SolidColorBrush? Brush(string key) =>
        Application.Current?.Resources[key] as SolidColorBrush;

    static bool IsDark(SolidColorBrush? background) =>
        background is not null
        && Readability.Luminance(background.Color.R, background.Color.G, background.Color.B) < 0.5;

    static void SetColor(nint handle, int attribute, SolidColorBrush? brush)
    {
        if (brush is null) return;
        var color = brush.Color;
        Set(handle, attribute, ColorRef.From(color.R, color.G, color.B));
    }
}
