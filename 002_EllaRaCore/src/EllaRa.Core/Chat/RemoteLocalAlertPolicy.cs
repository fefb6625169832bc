namespace EllaRa.Core.Chat;

/// <summary>The app shows a toast when remote assistant work begins while the user
/// is away from EllaRa, and at most once per cooldown window so a burst of tool
/// calls never becomes a barrage of pop-ups.</summary>
public static class RemoteLocalAlertPolicy
{
    /// <summary>Fixed, user-visible copy. It carries no file contents, paths,
    /// command lines or how-to detail — the notification only says work started.</summary>
    public const string Body = "读写和命令在后台进行，不会抢你正在用的窗口。";

    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    /// <summary>How long the user must have been idle before the main alert may fire.</summary>
    public static readonly TimeSpan BusyThreshold = TimeSpan.FromSeconds(30);

    /// <summary>The much shorter spam guard for an explicit notification.</summary>
    public static readonly TimeSpan ExplicitNotifyCooldown = TimeSpan.FromSeconds(60);

    /// <summary>Everything the decision reads, so the rule is table-testable.</summary>
    public sealed record Environment(
        bool NotificationsEnabled,
        bool AppForeground,
        TimeSpan Idle,
        DateTimeOffset LastToastAt,
        DateTimeOffset Now);

    /// <summary>The entry point for the main "remote work begins" alert. It is
    /// stricter than <see cref="ShouldPostExplicitNotify"/>: it also requires
    /// the user to be idle, and rate-limits to one toast per cooldown.</summary>
    public static bool ShouldToast(Environment env)
    {
        if (!env.NotificationsEnabled) return false;
        if (env.AppForeground) return false;              // 你正盯着它，它本来就会弹
        if (env.Idle < BusyThreshold) return false;       // 刚还在用电脑
        return env.Now - env.LastToastAt >= Cooldown;
    }

    /// <summary>For an explicit notification — an approval request, or a manual
    /// test — where the idle requirement and 10-minute cooldown of
    /// <see cref="ShouldToast"/> do not apply. This keeps only the
    /// foreground check and the short 60 s spam guard. The permission probe
    /// still gates this one via <see cref="Environment.NotificationsEnabled"/>.</summary>
    public static bool ShouldPostExplicitNotify(Environment env)
    {
        if (!env.NotificationsEnabled) return false;
        if (env.AppForeground) return false;
        if (env.Now - env.LastToastAt < ExplicitNotifyCooldown) return false;
        return true;
    }

    /// <summary>The title, from the agent's name. Falls back to a generic word
    /// when the name is empty or blank.</summary>
    public static string Title(string agentName)
        => $"{(string.IsNullOrWhiteSpace(agentName) ? "助手" : agentName.Trim())} 正在用这台电脑";
}
