namespace EllaRa.Core.Chat;

/// <summary>Foreground channel for a system alert in one session.</summary>
public enum AlertChannel
{
    System,
    InApp,
}

/// <summary>Whether system alerts may be shown.</summary>
public enum SystemAlertPermission
{
    /// <summary>
    /// Unknown is the default value and is kept apart from Allowed.
    /// </summary>
    Unknown,
    Allowed,
    SystemOff,
    AppOff,
    QuietHours,
}
