/*
 * Turns the user's light, dark or follow-system choice and font scale into the core palette's
 * brushes and a scaled line height, written straight into a WPF resource dictionary. The
 * constructor applies once and then listens to preference changes and Windows preference changes.
 * Both paths go through Post, which runs Apply on the dispatcher captured at construction. Apply
 * remembers the last dark flag and scale and returns early when neither moved, so repeated events
 * cost nothing. Dispose unsubscribes both handlers, and its flag makes any Apply still queued on
 * the dispatcher a no-op.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.App;
using EllaRa.Core.Ui;
using Microsoft.Win32;

namespace EllaRa.App.Services;

// 主题管家：按偏好（浅色 / 深色 / 跟随系统）和界面缩放，把核心 ThemePalette 的整套色键
// 刷进应用资源。界面一律用 DynamicResource 取色，所以换掉同名键全窗即刻跟着变；
// 换完发 Changed，标题栏（WindowCaption）之类不走资源绑定的地方再自己刷一遍。
public sealed class Appearance : IDisposable
{
    // 调色板以外、跟着调色板走的键：共享空间网页面板的品牌色就是强调色。
    private static readonly (string Key, string Source)[] Aliases =
    {
        ("SpBrand", "Accent"),
        ("SpOnBrand", "OnAccentText"),
    };

    /// <summary>
    /// Read once at construction as the 1.0× base, then overwritten on every Apply with the scaled
    /// value, so later reads of this key return the scaled height.
    /// </summary>
    private const string LineHeightKey = "ReadingLineHeight";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly ResourceDictionary _resources;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Falls back to 26 when the resource is missing, is not a double, or is not positive.
    /// </summary>
    private readonly double _lineHeight;
    /// <summary>
    /// Null until the first Apply, so the first comparison always differs and forces a full write
    /// of every key.
    /// </summary>
    private bool? _dark;
    /// <summary>
    /// NaN compares unequal to every value, including itself, so no scale can ever match the
    /// initial state.
    /// </summary>
    private double _scale = double.NaN;
    private bool _disposed;

    public Appearance(ResourceDictionary resources, UiPreferences preferences)
    {
        _resources = resources;
        Preferences = preferences;
        // Post checks access against this dispatcher, so construction is expected on the UI thread
        // that owns the resource dictionary.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // App.xaml 里写的行高是 1.0 倍时的基准
        _lineHeight = resources[LineHeightKey] is double height && height > 0 ? height : 26;
        // Runs before the handlers are attached, so Changed subscribers added after construction
        // do not see this first application.
        Apply();
        preferences.Changed += OnPreferencesChanged;
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
    }

    // 界面偏好（主窗口读侧栏宽度、折叠态这些）。
    public UiPreferences Preferences { get; }

    // 主题模式；设值写进偏好并落盘，偏好的 Changed 回来再刷资源。
    public AppTheme Mode
    {
        get => Preferences.Theme;
        set => Preferences.Theme = value;
    }

    // 深浅色或缩放真的变了、资源已刷完之后触发（在界面线程上）。
    public event Action? Changed;

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unsubscribing so that an Apply already queued through BeginInvoke sees it and
        // returns.
        _disposed = true;
        Preferences.Changed -= OnPreferencesChanged;
        SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
    }

    // 偏好里别的开关（通知、保存位置）也会发 Changed，Apply 里比对后不变就不动。
    private void OnPreferencesChanged() => Post();

    // 系统换了应用深浅色（设置 › 个性化 › 颜色）时只有跟随系统模式要跟着变。
    private void OnSystemPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if ((e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)
            && Preferences.Theme == AppTheme.System)
        {
            Post();
        }
    }

    // SystemEvents 可能在别的线程上回调，资源只能在界面线程上改。
    private void Post()
    {
        if (_dispatcher.CheckAccess()) Apply();
        else _dispatcher.BeginInvoke(Apply);
    }

    private void Apply()
    {
        if (_disposed) return;
        var dark = Preferences.Theme switch
        {
            AppTheme.Dark => true,
            AppTheme.Light => false,
            _ => SystemPrefersDark(),
        };
        var scale = FontScaleMath.Clamp(Preferences.FontScale);
        // A scale change alone, for example 1.0 to 1.2 with the same theme, still rewrites every
        // palette brush, because colours and line height are only written together.
        if (_dark == dark && _scale == scale) return;
        _dark = dark;
        _scale = scale;

        foreach (var key in ThemePalette.Keys)
        {
            _resources[key] = BrushOf(ThemePalette.Color(key, dark));
        }
        foreach (var (key, source) in Aliases)
        {
            // Copies the brush object just stored under the source key, so this loop must come
            // after the palette loop; otherwise the alias would keep the previous theme's brush.
            _resources[key] = _resources[source];
        }
        // Example: a base of 26 at scale 1.15 gives 29.9.
        _resources[LineHeightKey] = Math.Round(_lineHeight * scale, 1);
        Changed?.Invoke();
    }

    private static SolidColorBrush BrushOf(string hex)
    {
        var (a, r, g, b) = ThemePalette.Argb(hex);
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // A frozen brush is immutable, so the same instance can be shared by every element that
        // resolves the key.
        brush.Freeze();
        return brush;
    }

    // Windows 的「应用模式」：AppsUseLightTheme = 0 为深色；读不到按浅色。
    private static bool SystemPrefersDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A missing key, a missing value or a non-int value all count as light; only an int
            // exactly equal to 0 means dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
