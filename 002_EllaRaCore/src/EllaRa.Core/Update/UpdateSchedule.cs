namespace EllaRa.Core.Update;

/// <summary>
/// Pure decision state for every automatic update check. A fresh startup gate
/// waits for startup services to finish, while catch-up and recurring checks
/// use their own separate debounce/interval rules. <see cref="TryBegin"/> and
/// <see cref="Complete"/> are the only transition methods; the shell host owns
/// the actual clock and timer.
/// </summary>
public sealed class UpdateSchedule
{
    /// <summary>
    /// Recurring checks run every Interval plus a jitter of 0..MaxJitter.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    public static readonly TimeSpan MaxJitter = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CatchUpDebounce = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan StartupRetryDelay = TimeSpan.FromSeconds(90);
    private readonly Func<TimeSpan> _jitter;
    private TimeSpan _currentJitter;
    private bool _startupPending;
    private readonly DateTimeOffset? _startupDueAt;
    private bool _startupInFlight;
    private bool _startupRetryUsed;
    private DateTimeOffset? _startupRetryDueAt;

    public UpdateSchedule(DateTimeOffset? lastCheckedAt, Func<TimeSpan>? jitter = null,
        bool checkOnStartup = false, DateTimeOffset? startupDueAt = null)
    {
        _startupPending = checkOnStartup;
        _startupDueAt = startupDueAt;
        LastCheckedAt = lastCheckedAt;
        // Clamp keeps injected jitter within 0..MaxJitter as well.
        _jitter = jitter ?? RandomJitter;
        _currentJitter = Clamp(_jitter());
    }

    public DateTimeOffset? LastCheckedAt { get; private set; }
    public bool IsChecking { get; private set; }

    /// <summary>A post-baseline transient retry target. Exposed for the Update
    /// shell's scheduler wakeup, then retained by the pure state so subsequent
    /// recurring checks cannot reduce it.</summary>
    public DateTimeOffset? StartupRetryDueAt => _startupRetryDueAt;
    public TimeSpan CurrentInterval => Interval + _currentJitter;

    public TimeSpan Remaining(DateTimeOffset now)
    {
        if (_startupPending)
        {
            // A pending startup check with no due time is due at once and overrides the interval.
            if (_startupDueAt is not { } startupDueAt || startupDueAt <= now) return TimeSpan.Zero;
            return startupDueAt - now;
        }
        // A pending retry replaces the interval wait. After a failed startup check the next one
        // comes in 90 s, not about an hour.
        if (_startupRetryDueAt is { } retryDueAt)
        {
            if (retryDueAt <= now) return TimeSpan.Zero;
            return retryDueAt - now;
        }
        // With no prior check, or a LastCheckedAt in the future (the clock went back), a check is
        // due now.
        if (LastCheckedAt is not { } last || last > now) return TimeSpan.Zero;
        // With a 1 h interval, 3 min jitter and a check 40 min ago, 23 min remain.
        var remaining = CurrentInterval - (now - last);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public bool CatchUpDue(DateTimeOffset now) =>
        LastCheckedAt is not { } last || last > now || now - last >= CatchUpDebounce;

    public bool TryBegin(DateTimeOffset now, UpdateCheckTrigger trigger)
    {
        var due = trigger switch
        {
            UpdateCheckTrigger.User => true,
            UpdateCheckTrigger.CatchUp => _startupPending ? Remaining(now) == TimeSpan.Zero : CatchUpDue(now),
            _ => Remaining(now) == TimeSpan.Zero
        };
        // Even a User check is refused while another is running.
        if (IsChecking || !due) return false;
        IsChecking = true;
        // Only a check that began while startup was pending can earn the single retry.
        _startupInFlight = _startupPending;
        return true;
    }

    public void Complete(DateTimeOffset now, bool failed = false)
    {
        if (!IsChecking) return;
        // Avoid a feed error loop: catch-up is debounced, interval uses normal backoff.
        LastCheckedAt = now;
        if (failed)
        {
            // A retry that was due and failed is dropped. _startupRetryUsed stops a second one.
            if (_startupRetryDueAt is { } activeRetry && activeRetry <= now)
                _startupRetryDueAt = null;
            else if (_startupInFlight && !_startupRetryUsed)
            {
                _startupRetryUsed = true;
                _startupRetryDueAt = now + StartupRetryDelay;
            }
        }
        else
        {
            _startupRetryDueAt = null;
        }
        _startupInFlight = false;
        // The startup gate fires once, whether or not that check failed.
        _startupPending = false;
        IsChecking = false;
        // Each cycle gets fresh jitter, so successive intervals differ.
        _currentJitter = Clamp(_jitter());
    }

    private static TimeSpan RandomJitter() =>
        TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * MaxJitter.TotalMilliseconds);

    private static TimeSpan Clamp(TimeSpan jitter) =>
        jitter < TimeSpan.Zero ? TimeSpan.Zero : jitter > MaxJitter ? MaxJitter : jitter;
}
