/*
 * Normalizes conversation keys and gates read marking on dwell time. Each GateAsync call replaces
 * the pending token source under the lock, so only the latest wait can mark as read. Reset cancels
 * that wait without starting a new one. The delay function is injectable; the default is
 * Task.Delay.
 */
namespace EllaRa.Core.Protocol;

/// <summary>
/// 阅读态的可见性闸门。静态部分统一会话键（跨设备同步的阅读游标按它对齐）；
/// 实例部分给界面用：内容真正停留在眼前一小段时间后才算「看过」，
/// 期间切走（<see cref="Reset"/>）或已不可见就不算。
/// </summary>
public sealed class ReadVisibility
{
    /// <summary>内容至少停留这么久才算看过。</summary>
    public static readonly TimeSpan Dwell = TimeSpan.FromMilliseconds(600);

    const string LivePrefix = "live:";

    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly Lock _lock = new();
    CancellationTokenSource _pending = new();

    public ReadVisibility() : this(Task.Delay) { }

    public ReadVisibility(Func<TimeSpan, CancellationToken, Task> delay) => _delay = delay;

    /// <summary>
    /// 会话键归一：去掉首尾空白，单聊行 id 的「live:」前缀去掉后就是 agent id，
    /// 群聊键（group:…）原样保留；空键归为空串。
    /// </summary>
    public static string NormalizeKey(string? key)
    {
        var trimmed = key?.Trim() ?? string.Empty;
        // Example: " live: a1 " becomes "a1", while "group:g" is returned as is.
        return trimmed.StartsWith(LivePrefix, StringComparison.Ordinal)
            ? trimmed[LivePrefix.Length..].Trim()
            : trimmed;
    }

    /// <summary>
    /// 等停留时长过去后，若期间没有 <see cref="Reset"/> 且 <paramref name="stillVisible"/> 仍为真，
    /// 执行 <paramref name="markRead"/> 并返回 true。新的一次调用会顶掉还在等的上一次。
    /// </summary>
    public async Task<bool> GateAsync(Action markRead, Func<bool> stillVisible)
    {
        CancellationToken token;
        lock (_lock)
        {
            _pending.Cancel();
            _pending.Dispose();
            _pending = new CancellationTokenSource();
            token = _pending.Token;
        }
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so stillVisible and markRead
            // run where the caller awaited.
            await _delay(Dwell, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        // The token is checked again because a delay that ignores cancellation can finish after
        // Reset or after a newer call.
        if (token.IsCancellationRequested || !stillVisible()) return false;
        markRead();
        return true;
    }

    /// <summary>视图换了（切会话 / 进出协作记录）：作废还在等的那次。</summary>
    public void Reset()
    {
        lock (_lock) _pending.Cancel();
    }
}
