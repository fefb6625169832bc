using System.Globalization;

namespace EllaRa.Core.Chat;

/// <summary>
/// A *test-only* wall-clock override so the screenshot/automation harness can render a
/// deterministic time. Activated solely by the <c>ELLARA_TEST_NOW</c>
/// environment variable: unset for real users, set by harness launches only.
/// </summary>
/// <remarks>
/// This clock is the transcript's rendered presentation time, not a process-wide override:
/// anchored once so the offset keeps advancing smoothly across the whole run.
/// </remarks>
public static class TestClock
{
    /// <summary>The environment variable whose value pins the rendered transcript time.</summary>
    public const string Variable = "ELLARA_TEST_NOW";

    /// <summary>Parse a fixed local start time, or <see langword="null"/> when unset/invalid (the real clock wins).</summary>
    /// <remarks>
    /// The value is trimmed first, so a padded value and a bare one behave the same.
    /// </remarks>
    public static DateTimeOffset? Parse(string? raw)
    {
        raw = raw?.Trim();
        return string.IsNullOrEmpty(raw)
               || !DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                   | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                   out var value) ? null : value;
    }

    /// <summary>
    /// A clock starting at <paramref name="start"/> that then ticks with real elapsed time. Anchored once so the
    /// offset never jumps mid-run, and distinct messages keep distinct timestamps.
    /// </summary>
    public static Func<DateTimeOffset> Starting(DateTimeOffset start, Func<DateTimeOffset> real)
    {
        var offset = start - real();
        return () => real() + offset;
    }
}
