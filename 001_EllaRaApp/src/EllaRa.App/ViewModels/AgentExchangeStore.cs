/*
 * Keeps the in-memory list of agent exchanges and routes every mutation through Replace. Replace
 * applies a function from the current list to the next one under a lock, then raises Changed only
 * if a different list instance came back. Record, ObserveRun, Expire, RetainAgentIds and Clear are
 * each written as such a function. Readers take the current list from Entries, and For and
 * WaitingCount filter that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 协作记录（「记录」）的存放处：Agent 之间一来一回的每一条协作。
/// 合并、超时、运行观测的规则都在核心的 <see cref="AgentExchange"/> 里；这里只保存当前列表，
/// 变了就发 <see cref="Changed"/>。只在内存里，重启后由服务端的协作历史补回来。
/// </summary>
public sealed class AgentExchangeStore
{
    private readonly object _gate = new();
    /// <summary>
    /// This field is swapped for a whole new list reference on each change rather than edited in
    /// place here.
    /// </summary>
    private IReadOnlyList<ExchangeEntry> _entries = Array.Empty<ExchangeEntry>();

    /// <summary>列表变了（新记录、状态推进、过期、清空）。</summary>
    public event Action? Changed;

    /// <summary>全部协作，最新的在前。</summary>
    public IReadOnlyList<ExchangeEntry> Entries
    {
        get { lock (_gate) return _entries; }
    }

    /// <summary>收下一条协作（新的插到最前，同 id 的按核心规则合并）。</summary>
    public void Record(ExchangeEntry entry)
    {
        if (entry is null) return;
        Replace(current => AgentExchange.Merge(current, entry));
    }

    /// <summary>对方那一轮的运行观测：开始 / 回复 / 失败，推进对应的协作。</summary>
    public void ObserveRun(RelayRunObservation observed, DateTimeOffset now)
    {
        if (observed is null) return;
        Replace(current => AgentExchange.ObserveRun(current, observed, now));
    }

    /// <summary>等太久的协作按时限改成失败。</summary>
    public void Expire(DateTimeOffset now) => Replace(current => AgentExchange.Expire(current, now));

    /// <summary>只跟某个 Agent 有关的协作（它发起的或发给它的）；空 id 就是全部。</summary>
    public IReadOnlyList<ExchangeEntry> For(string? agentId) => AgentExchange.For(Entries, agentId);

    /// <summary>还在等回复的协作条数；给了 Agent 就只数跟它有关的。</summary>
    public int WaitingCount(string? agentId) =>
        For(agentId).Count(entry => entry.State == ExchangeState.Waiting);

    /// <summary>名单里已经没有的 Agent，跟它有关的协作一并丢掉。</summary>
    public void RetainAgentIds(IEnumerable<string> agentIds)
    {
        var keep = new HashSet<string>(agentIds, StringComparer.Ordinal);
        if (keep.Count == 0) return;   // 名单还没到，不能当成全删
        Replace(current =>
        {
            // An entry survives only if each end is either empty or still in the roster. For
            // example, an entry with an empty FromAgentId and a known ToAgentId is kept.
            var kept = current
                .Where(entry => (entry.FromAgentId.Length == 0 || keep.Contains(entry.FromAgentId))
                    && (entry.ToAgentId.Length == 0 || keep.Contains(entry.ToAgentId)))
                .ToList();
            // Returning the same instance when nothing was dropped keeps Replace from raising
            // Changed.
            return kept.Count == current.Count ? current : kept;
        });
    }

    /// <summary>清空全部记录（退出登录等）。</summary>
    public void Clear() => Replace(current => current.Count == 0 ? current : Array.Empty<ExchangeEntry>());

    private void Replace(Func<IReadOnlyList<ExchangeEntry>, IReadOnlyList<ExchangeEntry>> change)
    {
        bool changed;
        lock (_gate)
        {
            var next = change(_entries);
            changed = !ReferenceEquals(next, _entries);
            _entries = next;
        }
        // Changed is raised after the lock is released, so handlers that read Entries or call back
        // into the store do not run while holding _gate.
        if (changed) Changed?.Invoke();
    }
}
