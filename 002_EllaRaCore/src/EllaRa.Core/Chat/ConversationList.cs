/*
 * Turns the agent roster into sidebar rows: hidden agents are dropped only when the query is
 * blank, each agent becomes one live row filled in from the callbacks, rows are filtered by the
 * trimmed query, then sorted. Only the callbacks supply per-agent state, so this class holds none
 * of its own.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>Builds the sidebar's conversation items. Identity remains the agent
/// id; the title is the visible name, and ordering has a stable fallback below.</summary>
public static class ConversationList
{
    public static List<ConversationItem> Items(
        IReadOnlyList<AgentSummary> agents, string query, Func<string, ChatMessage?> livePreview,
        Func<string, DateTimeOffset?> liveTimestamp, Func<AgentSummary, string> visibleName,
        Func<string, bool>? liveWorking = null, Func<string, bool>? pinned = null,
        Func<string, bool>? hidden = null, Func<string, PreviewSync>? liveSync = null)
    {
        // Hidden agents are left out of the sidebar only while no search is active.
        if (hidden is not null && query.Trim().Length == 0)
            agents = agents.Where(agent => !hidden(agent.Id)).ToList();

        var items = agents.Select(agent =>
        {
            var live = livePreview(agent.Id);
            // The timestamp comes from the preview's own time, then the liveTimestamp callback,
            // then MinValue, so an agent with no activity sorts last. The sync state is reported
            // only when there is no preview.
            return new ConversationItem(ConversationItem.LiveId(agent.Id), agent.Id, true,
                visibleName(agent), live, live?.Timestamp ?? liveTimestamp(agent.Id) ?? DateTimeOffset.MinValue,
                liveWorking?.Invoke(agent.Id) ?? false,
                live is null ? liveSync?.Invoke(agent.Id) ?? PreviewSync.None : PreviewSync.None);
        }).ToList();
        var trimmed = query.Trim();
        if (trimmed.Length > 0)
            items = items.Where(item =>
            {
                // If no agent matches the row, the agent id itself is searched in place of the
                // visible name.
                var agent = agents.FirstOrDefault(candidate => candidate.Id == item.AgentId);
                return Contains(agent is null ? item.AgentId : visibleName(agent), trimmed)
                    || Contains(item.AgentId, trimmed)
                    // Matching the rendered title keeps sidebar search truthful
                    // after a display override.
                    || Contains(item.Title, trimmed)
                    || (item.Preview is not null && Contains(ChatNoise.Sanitized(item.Preview.Text), trimmed));
            }).ToList();
        // Maps each agent id to its roster position for the tiebreak below. Duplicate agent ids
        // make ToDictionary throw.
        var roster = agents.Select((agent, index) => (agent.Id, index))
            .ToDictionary(pair => pair.Id, pair => pair.index, StringComparer.Ordinal);
        // Sort order is pinned rows first, then newest timestamp, then live rows, then roster
        // order, then ordinal id. For example, two unpinned agents both at MinValue keep their
        // roster order.
        return items.OrderByDescending(item => pinned?.Invoke(item.AgentId) ?? false)
            .ThenByDescending(item => item.Timestamp).ThenByDescending(item => item.IsLive)
            .ThenBy(item => roster.TryGetValue(item.AgentId, out var index) ? index : int.MaxValue)
            .ThenBy(item => item.Id, StringComparer.Ordinal).ToList();
    }

    private static bool Contains(string? haystack, string needle) =>
        haystack?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
}
