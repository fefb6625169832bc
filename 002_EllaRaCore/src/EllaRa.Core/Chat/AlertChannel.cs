using EllaRa.Core.App;

namespace EllaRa.Core.Chat;

/// <summary>
/// Which surface an alert goes out on, and what to say about it.
///
/// Kept apart from <see cref="MessageAlertPolicy"/> because that is about
/// <i>whether</i> to alert and this is about <i>where</i>.
/// </summary>
public static class AlertRouting
{
    /// <summary>Which surface to use for this permission state and operator preference.</summary>
    public static AlertChannel Channel(SystemAlertPermission permission, bool fallbackEnabled) =>
        !fallbackEnabled ? AlertChannel.System
        : permission is SystemAlertPermission.Allowed or SystemAlertPermission.Unknown
            ? AlertChannel.System
            : AlertChannel.InApp;

    /// <summary>One line of reason, for the settings page and the footer.</summary>
    public static string StatusText(SystemAlertPermission permission) => permission switch
    {
        SystemAlertPermission.Allowed => "系统通知已开启",
        SystemAlertPermission.SystemOff => "Windows 的通知总开关是关的，横幅弹不出来",
        SystemAlertPermission.AppOff => $"Windows 设置里单独关掉了 {Brand.WindowName} 的通知",
        SystemAlertPermission.QuietHours => "专注助手开着，横幅会被收进通知中心不弹出来",
        _ => "读不到 Windows 那边的通知设置，先按「能弹」处理",
    };

    /// <summary>
    /// Whether what would appear is our own banner rather than Windows'.
    /// </summary>
    public static bool UsingInAppFallback(
        SystemAlertPermission permission, bool alertsEnabled, bool fallbackEnabled) =>
        alertsEnabled && fallbackEnabled && Channel(permission, fallbackEnabled) == AlertChannel.InApp;

    /// <summary>
    /// Whether alerts will reach the user <i>somewhere</i>: the system surface
    /// is allowed or unresolved, or the in-app fallback is in use.
    /// </summary>
    public static bool IsHealthy(
        SystemAlertPermission permission, bool alertsEnabled, bool fallbackEnabled) =>
        permission is SystemAlertPermission.Allowed or SystemAlertPermission.Unknown
        || UsingInAppFallback(permission, alertsEnabled, fallbackEnabled);

    /// <summary>
    /// The state line, extended with a note when the in-app banner stands in
    /// for the system one.
    /// </summary>
    public static string StatusLine(
        SystemAlertPermission permission, bool alertsEnabled, bool fallbackEnabled)
    {
        var reason = StatusText(permission);
        return UsingInAppFallback(permission, alertsEnabled, fallbackEnabled)
            ? $"{reason}，正在用 {Brand.WindowName} 自己的横幅代替"
            : reason;
    }
}
