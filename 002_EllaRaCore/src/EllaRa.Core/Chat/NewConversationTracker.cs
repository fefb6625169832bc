/*
 * Tracks the wait after a new-conversation request for each agent id, under one lock, reading time
 * from the injected clock. Begin records the server session-start ids already present and issues a
 * wait ticket. The caller's timer polls TimeUntilTimeout with that ticket and calls Expire when
 * time runs out, or Completed when a new boundary arrives and later Release. Suspend and Resume
 * pause and restart the running time, and both reissue tickets. Recover lets a late boundary undo
 * an expiry within the correction window.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 「开始新对话」的等待状态机（每只 Bot 一份）：发出 /new 后等服务端的 session_start 分隔行。
/// 超时（<see cref="NewConversation.Timeout"/>）只算连着的时间：断线时暂停计时，重连后接着算；
/// 等到后至少再显示 <see cref="NewConversation.MinVisible"/> 才收起；超时判失败后
/// <see cref="NewConversation.LateCorrection"/> 内分隔行迟到，还能撤回失败。
/// 计时循环凭 wait 票据认领：暂停、恢复或重新开始都会换票，旧循环随之退出。
/// </summary>
public sealed class NewConversationTracker
{
    /// <summary>
    /// Per-agent wait state. Known holds boundary ids seen at Begin, and Elapsed is the running
    /// time before the last pause. RunningSince marks the current running stretch and is null while
    /// paused or completed; Wait is the current ticket.
    /// </summary>
    sealed class Entry
    {
        public required HashSet<string> Known { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public TimeSpan Elapsed;
        public DateTimeOffset? RunningSince;
        public long Wait;
        public bool Completed;
    }

    readonly Func<DateTimeOffset> _clock;
    readonly Lock _lock = new();
    readonly Dictionary<string, Entry> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Failed waits, keeping their known ids and the moment they expired, for Recover to check
    /// later.
    /// </summary>
    readonly Dictionary<string, (HashSet<string> Known, DateTimeOffset At)> _expired = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter shared by all agents, incremented on every reissue, so a stale ticket never
    /// equals a current one.
    /// </summary>
    long _nextWait;

    public NewConversationTracker(Func<DateTimeOffset> clock) => _clock = clock;

    /// <summary>开始等：记下此刻已有的服务端分隔行（它们不算新的），开表计时，发一张计时票据。</summary>
    public void Begin(string agentId, IReadOnlyList<ChatMessage> messages, out long wait)
    {
        var now = _clock();
        lock (_lock)
        {
            // A new Begin drops any earlier failure record, so that failure can no longer be
            // recovered. It also replaces any earlier pending entry and its ticket.
            _expired.Remove(agentId);
            wait = ++_nextWait;
            _pending[agentId] = new Entry
            {
                Known = messages.Where(m => m.IsServerSessionStart).Select(m => m.Id)
                    .ToHashSet(StringComparer.Ordinal),
                StartedAt = now,
                RunningSince = now,
                Wait = wait,
            };
        }
    }

    /// <summary>等待中（包括已等到、还在最短显示期内）。</summary>
    public bool IsPending(string agentId)
    {
        lock (_lock) return _pending.ContainsKey(agentId);
    }

    /// <summary>
    /// 距超时还剩多久（只算连着的时间）；票据已作废、已等到、已暂停或不在等时为 null。
    /// </summary>
    public TimeSpan? TimeUntilTimeout(string agentId, long wait)
    {
        var now = _clock();
        lock (_lock)
        {
            if (!_pending.TryGetValue(agentId, out var entry) || entry.Completed
                || entry.Wait != wait || entry.RunningSince is not { } since) return null;
            // Example with a 30 s Timeout: 10 s elapsed before a pause plus 15 s since resuming
            // gives 5 s. The result goes negative once overdue.
            return NewConversation.Timeout - (entry.Elapsed + (now - since));
        }
    }

    /// <summary>超时：还在等（没等到）就判失败并记下，返回 true。</summary>
    public bool Expire(string agentId)
    {
        var now = _clock();
        lock (_lock)
        {
            // The ticket is not checked here. An entry that has already completed is never turned
            // into a failure.
            if (!_pending.TryGetValue(agentId, out var entry) || entry.Completed) return false;
            _pending.Remove(agentId);
            _expired[agentId] = (entry.Known, now);
            return true;
        }
    }

    /// <summary>
    /// 这些分隔行里有没有新的：有就算等到，返回 true；<paramref name="remaining"/> 是还需保持显示的时长，
    /// 不大于零时已经收起，否则要等 <see cref="Release"/>。
    /// </summary>
    public bool Completed(string agentId, IEnumerable<string> boundaries, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        var now = _clock();
        lock (_lock)
        {
            if (!_pending.TryGetValue(agentId, out var entry) || entry.Completed) return false;
            // At least one boundary id not seen at Begin is required. Reporting only known
            // boundaries does nothing.
            if (!boundaries.Any(id => !entry.Known.Contains(id))) return false;
            // MinVisible is measured from StartedAt in clock time, including any paused time.
            remaining = NewConversation.MinVisible - (now - entry.StartedAt);
            if (remaining <= TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
                _pending.Remove(agentId);
            }
            else
            {
                // Clearing RunningSince and changing the ticket make the old timeout loop stop.
                // The entry stays pending until Release.
                entry.Completed = true;
                entry.RunningSince = null;
                entry.Wait = ++_nextWait;
            }
            return true;
        }
    }

    /// <summary>最短显示期满：收起已等到的那次，返回 true。</summary>
    public bool Release(string agentId)
    {
        lock (_lock)
        {
            if (!_pending.TryGetValue(agentId, out var entry) || !entry.Completed) return false;
            _pending.Remove(agentId);
            return true;
        }
    }

    /// <summary>超时判失败后分隔行迟到（仍在纠正窗口内）：撤回失败，返回 true。</summary>
    public bool Recover(string agentId, IEnumerable<string> boundaries)
    {
        var now = _clock();
        lock (_lock)
        {
            if (!_expired.TryGetValue(agentId, out var expired)) return false;
            // Once the correction window has passed, the failure record is dropped for good.
            if (now - expired.At > NewConversation.LateCorrection)
            {
                _expired.Remove(agentId);
                return false;
            }
            // When every boundary is already known, the record is kept, so a later call within the
            // window can still recover.
            if (!boundaries.Any(id => !expired.Known.Contains(id))) return false;
            _expired.Remove(agentId);
            return true;
        }
    }

    /// <summary>断线：所有还在等的暂停计时并作废票据。</summary>
    public void Suspend()
    {
        var now = _clock();
        lock (_lock)
        {
            foreach (var entry in _pending.Values)
            {
                // Completed entries and entries already paused are skipped, so Elapsed is never
                // added twice.
                if (entry.Completed || entry.RunningSince is not { } since) continue;
                entry.Elapsed += now - since;
                entry.RunningSince = null;
                entry.Wait = ++_nextWait;
            }
        }
    }

    /// <summary>重连：暂停着的重新开表，返回每只 Bot 的新票据，由调用方重排计时。</summary>
    public IReadOnlyList<(string AgentId, long Wait)> Resume()
    {
        var now = _clock();
        var resumed = new List<(string AgentId, long Wait)>();
        lock (_lock)
        {
            foreach (var (agentId, entry) in _pending)
            {
                // Only paused, uncompleted entries restart. Entries that are already running keep
                // their ticket.
                if (entry.Completed || entry.RunningSince is not null) continue;
                entry.RunningSince = now;
                entry.Wait = ++_nextWait;
                resumed.Add((agentId, entry.Wait));
            }
        }
        return resumed;
    }

    /// <summary>这只 Bot 被删除：丢掉它的等待和失败记录。</summary>
    public void Cancel(string agentId)
    {
        lock (_lock)
        {
            _pending.Remove(agentId);
            _expired.Remove(agentId);
        }
    }

    /// <summary>退出登录：全部清空。</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _pending.Clear();
            _expired.Clear();
        }
    }
}
