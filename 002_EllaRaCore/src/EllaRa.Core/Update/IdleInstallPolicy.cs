namespace EllaRa.Core.Update;

using System;

// Apply-on-next-idle: a downloaded update goes in when the app has been
// quiet, never in the middle of a conversation or a running agent run.
// Pure decision logic; the shell supplies the clock and the busy signal.
public static class IdleInstallPolicy
{
    /// <summary>
    /// Ten minutes; ShouldInstall compares with &gt;=, so exactly ten minutes of idle already
    /// qualifies.
    /// </summary>
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(10);

    // Don't even start unless the user has been away long enough to make a
    // sudden restart tolerable.
    public static bool ShouldInstall(PendingUpdate pending, bool enabled, TimeSpan idle, bool busy)
        => enabled
           && !busy
           && pending.Kind == PendingUpdateKind.Ready
           && !string.IsNullOrEmpty(pending.InstallerPath)
           && idle >= IdleThreshold;
}
