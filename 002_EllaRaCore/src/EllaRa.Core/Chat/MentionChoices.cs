/*
 * Serves the @ mention panel and message sending. Build gathers agents, group members, routines
 * and installed capabilities as choices and ranks them by the typed filter and recent use. Spans
 * scans text for @ handles matching known names. Resolve keeps only the capability keys and
 * routine ids from those spans for the send frame.
 */
using EllaRa.Core.App;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// @ 面板的候选清单与 @ 解析：助手（群里另有「所有人」）、群里的同事、当前 Bot 的例行任务、
/// 已装的插件。发送时从文字里认出点名的插件 / 例行任务，随 send 帧声明本轮可用的工具。
/// </summary>
public static class MentionChoices
{
    /// <summary>
    /// 候选清单：按 <paramref name="filter"/> 前缀匹配在前、包含匹配在后；同档内最近用过的靠前。
    /// 插件只在单聊里出现（工具按 turn 声明给一只 Bot）。
    /// </summary>
    public static IReadOnlyList<MentionChoice> Build(
        IReadOnlyList<AgentSummary> roster,
        IReadOnlyList<AgentRoutine> routines,
        IReadOnlyList<CapabilityItem> catalog,
        string filter,
        IReadOnlyList<GroupHumanRow>? humans = null,
        IReadOnlyList<string>? recents = null,
        bool isGroup = false)
    {
        var all = new List<MentionChoice>();
        // Display names shared by two or more agents, ignoring case, get an "ID" hint with the
        // last five id characters so the entries can be told apart.
        var duplicateNames = roster.GroupBy(agent => agent.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var agent in roster)
            all.Add(MentionChoice.FromAgent(agent,
                duplicateNames.Contains(agent.DisplayName) ? "ID " + Suffix(agent.Id) : null));
        // Group members marked as the current user, and members with blank names, are left out.
        if (humans is not null)
            foreach (var human in humans.Where(h => !h.IsMe && h.Name.Trim().Length > 0))
                all.Add(MentionChoice.FromHuman(human));
        if (!isGroup)
        {
            foreach (var routine in routines.Where(r => r.Name.Trim().Length > 0))
                all.Add(new MentionChoice(MentionKind.Routine, routine.Id, routine.Name.Trim(),
                    routine.Enabled ? NullIfEmpty(routine.ScheduleText) : "已停用"));
            foreach (var item in Installed(catalog))
                all.Add(new MentionChoice(MentionKind.Capability, item.Key, item.Name, StatusOf(item),
                    NullIfEmpty(item.Icon)));
        }

        var needle = filter.Trim();
        // Maps each recent key to its first index, so a repeated key keeps its best position. Keys
        // not in recents sort after every recent one.
        var recentRank = (recents ?? []).Select((key, index) => (key, index))
            .GroupBy(pair => pair.key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);
        // Sorting is by match rank, then recency, then build order (agents, humans, routines,
        // capabilities). For example, filter "ca" puts "Calendar" (prefix match) before "Local
        // cache" (contains match).
        return all
            .Select((choice, index) => (choice, index, rank: MatchRank(choice, needle)))
            .Where(entry => entry.rank >= 0)
            .OrderBy(entry => entry.rank)
            .ThenBy(entry => recentRank.TryGetValue(entry.choice.RecentKey, out var recent) ? recent : int.MaxValue)
            .ThenBy(entry => entry.index)
            .Select(entry => entry.choice)
            .ToList();
    }

    /// <summary>发送时：文字里点名的插件 key 和例行任务 id（去重，按出现顺序）。</summary>
    public static MentionedTools Resolve(string text, IReadOnlyList<AgentRoutine> routines,
        IReadOnlyList<CapabilityItem> catalog)
    {
        // No roster or humans are passed, so agent and human mentions never produce spans here.
        // Only capabilities and routines are found.
        var spans = Spans(text, routines, catalog, [], null);
        var capabilities = spans.Where(span => span.Kind == MentionKind.Capability)
            .Select(span => span.Key).Distinct(StringComparer.Ordinal).ToList();
        var routineIds = spans.Where(span => span.Kind == MentionKind.Routine)
            .Select(span => span.Key).Distinct(StringComparer.Ordinal).ToList();
        return capabilities.Count == 0 && routineIds.Count == 0
            ? MentionedTools.None
            : new MentionedTools(capabilities, routineIds);
    }

    /// <summary>
    /// 文字里每一处完整的 @ 提及：`@` 前不能紧贴字母数字（邮箱不算），名字整段吻合（不分大小写），
    /// 同一处有多个候选时取最长的。
    /// </summary>
    public static IReadOnlyList<MentionSpan> Spans(
        string text,
        IReadOnlyList<AgentRoutine> routines,
        IReadOnlyList<CapabilityItem> catalog,
        IReadOnlyList<AgentSummary> roster,
        IReadOnlyList<GroupHumanRow>? humans = null)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('@') < 0) return [];
        var names = new List<(string Name, MentionKind Kind, string Key, string Label, string? Icon)>();
        foreach (var agent in roster)
        {
            // Each agent is findable by display name and by id, and each capability by name and by
            // key. The span label always shows the display name.
            names.Add((agent.DisplayName, MentionKind.Agent, agent.Id, agent.DisplayName, null));
            names.Add((agent.Id, MentionKind.Agent, agent.Id, agent.DisplayName, null));
        }
        if (humans is not null)
            foreach (var human in humans)
                names.Add((human.Name.Trim(), MentionKind.Human, human.UserId, human.Name.Trim(), null));
        foreach (var routine in routines)
            names.Add((routine.Name.Trim(), MentionKind.Routine, routine.Id, routine.Name.Trim(), null));
        foreach (var item in catalog)
        {
            var icon = NullIfEmpty(item.Icon);
            names.Add((item.Key, MentionKind.Capability, item.Key, item.Name, icon));
            names.Add((item.Name, MentionKind.Capability, item.Key, item.Name, icon));
        }
        // Blank names are dropped because an empty name would fit right after every @.
        names.RemoveAll(entry => string.IsNullOrWhiteSpace(entry.Name));

        var spans = new List<MentionSpan>();
        for (var at = text.IndexOf('@'); at >= 0; at = text.IndexOf('@', at + 1))
        {
            // An @ directly after a handle character, as in an email address, starts no mention.
            if (at > 0 && IsHandleChar(text[at - 1])) continue;
            (string Name, MentionKind Kind, string Key, string Label, string? Icon)? best = null;
            foreach (var entry in names)
            {
                // Once a match exists, only strictly longer names are tried, so among equal-length
                // matches the first one registered wins. For example, "@Mail Pro" picks "Mail Pro"
                // over "Mail".
                if (best is { } current && entry.Name.Length <= current.Name.Length) continue;
                if (Fits(text, at + 1, entry.Name)) best = entry;
            }
            if (best is not { } hit) continue;
            spans.Add(new MentionSpan(at, hit.Name.Length + 1, hit.Kind, hit.Key, hit.Label, hit.Icon));
            // Jumps to the name's last character. The loop's next search then starts right after
            // the name, so an @ inside the name is not rescanned.
            at += hit.Name.Length;
        }
        return spans;
    }

    // 面板上插件的状态行：缺必填项 / 需要登录时提示先办。
    static string? StatusOf(CapabilityItem item) => CapabilityNeed.Of(item) switch
    {
        { IsInputs: true } => "需要填写",
        { IsAuth: true } => "需要授权",
        _ => null,
    };

    /// <summary>
    /// Keeps only installed, enabled items with a non-blank name, and only the first item for each
    /// key.
    /// </summary>
    static IEnumerable<CapabilityItem> Installed(IReadOnlyList<CapabilityItem> catalog) =>
        catalog.Where(item => item.Installed && item.Enabled && item.Name.Trim().Length > 0)
            .DistinctBy(item => item.Key, StringComparer.Ordinal);

    // 0 = 前缀匹配，1 = 包含匹配，-1 = 不匹配；空过滤匹配全部。
    static int MatchRank(MentionChoice choice, string needle)
    {
        // An empty filter ranks everything 0, so the order falls back to recency and build order.
        if (needle.Length == 0) return 0;
        if (choice.Name.StartsWith(needle, StringComparison.OrdinalIgnoreCase)
            || choice.Key.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) return 0;
        if (choice.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || choice.Key.Contains(needle, StringComparison.OrdinalIgnoreCase)) return 1;
        return -1;
    }

    static bool Fits(string text, int start, string name)
    {
        if (start + name.Length > text.Length
            || !text.AsSpan(start, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase))
            return false;
        var after = start + name.Length;
        // Rejects a match that ends in the middle of a handle: "@bob" does not match inside
        // "@bobby". A name ending in a non-handle character, such as a space or a CJK letter, may
        // be followed by anything.
        return after >= text.Length || !IsHandleChar(text[after]) || !IsHandleChar(name[^1]);
    }

    /// <summary>
    /// Only ASCII letters, digits and - _ . + count. CJK characters are never handle characters.
    /// </summary>
    static bool IsHandleChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+';

    /// <summary>
    /// Ids of five characters or fewer are shown whole.
    /// </summary>
    static string Suffix(string id) => id.Length <= 5 ? id : id[^5..];

    static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
