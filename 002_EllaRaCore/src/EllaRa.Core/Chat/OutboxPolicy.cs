/*
 * Decides how queued chat sends are retried, timed and retired. Error codes are sorted into
 * retryable or maybe-delivered, retry delays double up to a cap, and items expire after a fixed
 * age. One environment switch, read once when the type initializes, moves the timeout code from
 * retryable to maybe-delivered, so for a given switch value the two classifiers never both accept
 * a code. Self-settling counts from the transmission time, and one overload also requires the
 * item's connection epoch to match.
 */
namespace EllaRa.Core.Chat;

public static class OutboxPolicy
{
    public const string LegacyTimeoutSwitch = "IXTETOR_DISABLE_SAME_KEY_RESEND";
    public const int MaxInFlightPerAgent = 8;
    public static readonly IReadOnlySet<string> RetryableErrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "backend_unavailable",
        "backend_timeout",
        "rate_limited"
    };
    /// <summary>
    /// Read once at type initialization, so changing the variable later does not affect the
    /// overloads that take no flag.
    /// </summary>
    public static readonly bool LegacyTimeoutSettle = IsSwitchOn(Environment.GetEnvironmentVariable(LegacyTimeoutSwitch));
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    public static readonly TimeSpan SelfSettleAfter = TimeSpan.FromSeconds(60);

    public static bool IsSwitchOn(string? raw)
    {
        var value = raw?.Trim().ToLowerInvariant();
        // Only these four spellings count as on, after trimming and lower-casing; null or any
        // other text is off.
        return value is "1" or "true" or "yes" or "on";
    }

    public static bool IsRetryable(string? code)
    {
        return IsRetryable(code, LegacyTimeoutSettle);
    }

    public static bool IsRetryable(string? code, bool legacyTimeoutSettle)
    {
        // The set lookup trims and ignores case, so " Rate_Limited " is retryable; null or empty
        // never is.
        return code is { Length: > 0 } &&
               RetryableErrors.Contains(code.Trim()) &&
               (!legacyTimeoutSettle || !IsTimeoutCode(code));
    }

    public static bool IsMaybeDelivered(string? code)
    {
        return IsMaybeDelivered(code, LegacyTimeoutSettle);
    }

    public static bool IsMaybeDelivered(string? code, bool legacyTimeoutSettle)
    {
        return legacyTimeoutSettle && IsTimeoutCode(code);
    }

    private static bool IsTimeoutCode(string? code)
    {
        return string.Equals(code?.Trim(), "backend_timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike IsRetryable, this ignores the switch, and rate_limited is not soft.
    /// </summary>
    public static bool IsSoftError(string? code)
    {
        var text = code?.Trim().ToLowerInvariant();
        return text is "backend_timeout" or "backend_unavailable";
    }

    public static TimeSpan RetryDelay(int attempts)
    {
        // Example: attempts 0 or 1 give 2s, 3 gives 8s, 4 gives 16s, and 5 or more give 32s, which
        // is capped to 30s.
        var exponent = Math.Clamp(attempts, 1, 5);
        var seconds = Math.Pow(2, exponent);
        return seconds >= MaxRetryDelay.TotalSeconds ? MaxRetryDelay : TimeSpan.FromSeconds(seconds);
    }

    // When does an item whose send was already given the operator's text
    // self-settle? Exactly TransmittedAt + window — never "window since the
    // last failed attempt" (time spent failing would shorten the window).
    public static DateTimeOffset? SelfSettleAt(PendingSend item)
    {
        return item.TransmittedAt is { } transmitted
            ? transmitted + SelfSettleAfter
            : null;
    }

    public static bool SelfSettled(PendingSend item, DateTimeOffset now)
    {
        return SelfSettleAt(item) is { } at && now >= at;
    }

    /// <summary>
    /// An item sent on a different connection epoch, or never sent, does not self-settle here even
    /// after the window.
    /// </summary>
    public static bool SelfSettled(PendingSend item, DateTimeOffset now, long connectionEpoch)
    {
        return item.TransmittedConnectionEpoch is { } sent &&
               sent == connectionEpoch &&
               SelfSettled(item, now);
    }

    // A send the gateway explicitly re-queued produced no output; spend no
    // retry budget on it.
    public static PendingSend RollbackAttempt(PendingSend item)
    {
        // Clearing LastAttemptAt makes ReadyAt return MinValue, so the item is eligible at once,
        // and clearing the transmission fields stops it from self-settling.
        return item with
        {
            Attempts = 0,
            LastAttemptAt = null,
            TransmittedAt = null,
            TransmittedConnectionEpoch = null
        };
    }

    public static bool Expired(PendingSend item, DateTimeOffset now)
    {
        // Counted from CreatedAt, so retries never extend an item's life.
        return now - item.CreatedAt >= MaxAge;
    }

    public static DateTimeOffset ReadyAt(PendingSend item)
    {
        // An item never attempted is ready at once; otherwise, with Attempts 2 and a last attempt
        // at t, it is ready at t plus 4s.
        return item.LastAttemptAt is { } attempted
            ? attempted + RetryDelay(item.Attempts)
            : DateTimeOffset.MinValue;
    }
}
