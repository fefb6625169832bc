/*
 * Keeps the selection on the same agent after the agent list is re-sent. An exact id match is
 * preferred, and a case-insensitive match is the fallback.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>
/// 助手列表重推后，选中哪一只：选中跟着用户走，名单重述同一只助手时绝不换选中。
/// </summary>
public static class AgentSelectionPolicy
{
    /// <summary>
    /// 新名单里仍然是 <paramref name="selectedId"/> 的那只助手的 id（大小写不敏感地认）；
    /// 原来没选中，或那只助手已经不在名单里时为 null。
    /// </summary>
    public static string? ReconciledId(string? selectedId, IEnumerable<AgentSummary> agents)
    {
        if (string.IsNullOrEmpty(selectedId)) return null;
        string? loose = null;
        foreach (var agent in agents)
        {
            if (string.Equals(agent.Id, selectedId, StringComparison.Ordinal)) return agent.Id;
            // Only the first case-only match is remembered. An exact match later in the list still
            // wins, so with "abc" and "Abc" listed, selecting "Abc" stays "Abc".
            if (loose is null && string.Equals(agent.Id, selectedId, StringComparison.OrdinalIgnoreCase)) loose = agent.Id;
        }
        return loose;
    }
}
