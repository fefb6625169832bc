using System.Runtime.InteropServices;

namespace EllaRa.Core.Chat;

/// <summary>Retries a clipboard read that lost a transient race (a
/// COMException, e.g. the clipboard held by another process): up to 8
/// attempts with waits of 100/200/…/700 ms. The delay is injectable so the
/// cadence is testable without wall-clock sleeps.</summary>
public static class ClipboardReadRetry
{
    public const int MaxAttempts = 8;

    public static async Task<T?> ReadAsync<T>(Func<T?> read, Func<bool> isCurrent,
        Func<TimeSpan, Task>? delay = null)
    {
        delay ??= Task.Delay;
        // The filter lets attempts 0 to 6 retry; the eighth COMException propagates. Other
        // exceptions propagate at once. Waits total 2.8 s.
        for (var attempt = 0; ; attempt++)
        {
            // Checked before every read, including after each wait, so a stale request stops
            // retrying.
            if (!isCurrent()) throw new OperationCanceledException();
            try
            {
                var value = read();
                // A value read after the request went stale is discarded rather than returned.
                if (!isCurrent()) throw new OperationCanceledException();
                return value;
            }
            catch (COMException) when (attempt < MaxAttempts - 1)
            {
                await delay(TimeSpan.FromMilliseconds(100 * (attempt + 1)));
            }
        }
    }
}
