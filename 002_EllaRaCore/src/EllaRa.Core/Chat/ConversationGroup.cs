using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// One multi-agent group chat (api.md §9 #9): a second kind of conversation alongside
/// per-agent 1:1 threads. The transcript is shared by every member.
/// </summary>
public sealed record ConversationGroup(
    string Id,
    string Name,
    IReadOnlyList<string> MemberAgentIds,
    IReadOnlyList<ChatMessage> Messages,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>What the chat list shows under the group's name.</summary>
    public ChatMessage Preview => ChatTranscript.LastPreview(Messages);
}

/// <summary>
/// Rules of the local group chat (api.md §9 #9), platform-neutral and pure: naming,
/// membership, the relay prompt, mention parsing. The pages and the stores ask here so
/// every surface resolves a group the same way.
/// </summary>
public static class GroupChat
{
    /// <summary>A group is at least two agents — fewer is just a 1:1.</summary>
    public const int MinMembers = 2;

    /// <summary>Transcript cap: past it the oldest bubbles drop off (they're a
    /// transcript, not a store). Disk is capped tighter — see <see cref="DiskMessageLimit"/>.</summary>
    public const int MessageLimit = 2000;

    /// <summary>What a group's history.json keeps. The in-room transcript is capped at
    /// <see cref="MessageLimit"/>; disk keeps only the tail.</summary>
    public const int DiskMessageLimit = 400;

    // Row id that cannot collide with an agent id.
    public static string RowId(string groupId) => "group:" + groupId;

    // The composer-draft key for a group page. One string for write and read, shared on
    // both sides or the draft silently fails to restore.
    public static string DraftKey(string groupId) => "group:" + groupId;
    public static bool IsRowId(string id) => id != null && id.StartsWith("group:", StringComparison.Ordinal);
    public static string? GroupIdOf(string rowId) => IsRowId(rowId) ? rowId["group:".Length..] : null;

    /// <summary>Name a group when it has none: member display names in picked order.</summary>
    public static string DefaultName(IEnumerable<string> memberNames)
    {
        var names = memberNames.Where(name => !string.IsNullOrWhiteSpace(name)).Take(3).ToList();
        return names.Count == 0 ? "新群聊" : string.Join("、", names);
    }

    // A group never collapses into "one agent": a member can be removed only while
    // more than the minimum remain.
    public static bool CanRemoveMember(int memberCount) => memberCount > MinMembers;

    /// <summary>Picked ids, normalized to roster order, so the room doesn't reshuffle
    /// when someone is removed and added back.</summary>
    public static List<string> OrderByRoster(IEnumerable<string> memberIds, IEnumerable<AgentSummary> roster)
    {
        HashSet<string> picked = memberIds.ToHashSet(StringComparer.Ordinal);
        return roster
            .Where(agent => picked.Contains(agent.Id))
            .Select(agent => agent.Id)
            .ToList();
    }

    /// <summary>
    /// Drop members no longer in the live roster. A group that falls below
    /// <see cref="MinMembers"/> is left out of the result and its id returned in
    /// <paramref name="removedIds"/>.
    /// </summary>
    public static List<ConversationGroup> Reconcile(IReadOnlyList<ConversationGroup> groups,
                                                    IReadOnlyList<AgentSummary> agents,
                                                    out List<string> removedIds)
    {
        var live = agents.Select(agent => agent.Id).ToHashSet(StringComparer.Ordinal);
        var kept = new List<ConversationGroup>();
        removedIds = [];
        foreach (ConversationGroup group in groups)
        {
            var members = group.MemberAgentIds.Where(live.Contains).ToList();
            if (members.Count < MinMembers) { removedIds.Add(group.Id); continue; }
            // 'with' copies every init property — UpdatedAt included — so ordering can't drift.
            kept.Add(members.Count == group.MemberAgentIds.Count ? group : group with { MemberAgentIds = members });
        }
        return kept;
    }

    /// <summary>
    /// Resolve an @mention target and what's left to say. A member can be mentioned by its
    /// display name or by the name currently shown for it; the hit maps back to the member.
    /// </summary>
    public static (AgentSummary Target, string Body)? MentionTarget(string text,
                                                                    IReadOnlyList<AgentSummary> members,
                                                                    Func<AgentSummary, string> visibleName)
    {
        var aliases = new List<AgentSummary>(members.Count * 2);
        foreach (AgentSummary member in members)
        {
            aliases.Add(member);
            string shown = visibleName(member);
            if (shown.Length > 0 && !string.Equals(shown, member.DisplayName, StringComparison.Ordinal))
                aliases.Add(member with { Name = shown });
        }
        MentionTarget? hit = Mentions.Resolve(text, aliases, false);
        if (hit is null) return null;
        AgentSummary? target = members.FirstOrDefault(member => member.Id == hit.Target.Id);
        return target is null ? null : (target, hit.Body);
    }

    // The "everyone" pseudo-agent shown in a group's mention sheet: everyone in this room.
    public static readonly AgentSummary Everyone = new("everyone", "everyone（全员）", null, null, null, null, false,
        "", "", "", false, "cloud", "", "image", null, null, null, null);

    /// <summary>
    /// What the group composer lets you mention (api.md §9 #9): the members, plus the
    /// <see cref="Everyone"/> pseudo-agent alongside them. Outside a group the supplied
    /// relay targets are the whole menu — unchanged.
    /// </summary>
    public static IReadOnlyList<AgentSummary> MentionRoster(bool inGroup,
                                                            IReadOnlyList<AgentSummary> members,
                                                            IReadOnlyList<AgentSummary> relayTargets)
    {
        if (!inGroup) return relayTargets;
        if (members.Count == 0) return members;
        var roster = new List<AgentSummary>(members.Count + 1);
        roster.AddRange(members);
        roster.Add(Everyone);
        return roster;
    }

    public static bool IsEveryone(AgentSummary agent) =>
        string.Equals(agent.Id, Everyone.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each agent is asked to answer as itself — the group context rides along as a
    /// preamble ahead of the user's message.
    /// </summary>
    public static string RelayPrompt(string groupName, IReadOnlyList<string> participantNames, string userText) =>
        $"你正在 DOU 群聊「{groupName}」中，参与者有：{string.Join("、", participantNames)}。\n{RelayPromptInstruction}\n\n{RelayPromptBody}{userText}";

    // Openings the dispatched envelope has carried, so already-stored prompts stay recognizable.
    private static readonly string[] RelayPromptOpenings = ["你正在 DOU 群聊「", "你正在 EllaRa 群聊「"];
    private const string RelayPromptInstruction = "请以你自己的身份直接回答用户，不要描述消息转发过程。";
    private const string RelayPromptBody = "用户消息：";

    /// <summary>
    /// True for a bubble that is a dispatched relay envelope rather than chat the user wrote:
    /// either it opens with the hidden <c>&lt;!-- … ixtetor-agent-relay: … --&gt;</c> marker, or,
    /// once internal envelopes are stripped, it has the shape <see cref="RelayPrompt"/> produces.
    /// </summary>
    public static bool IsRecordedRelay(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.TrimStart();
        if (trimmed.StartsWith("<!--", StringComparison.Ordinal) &&
            trimmed.Contains("ixtetor-agent-relay:", StringComparison.OrdinalIgnoreCase))
            return true;
        return LooksLikeRelayPrompt(ChatNoise.StripInternalEnvelope(text));
    }

    // Opening + the instruction clause + the body marker, all three: a person typing one
    // of these alone doesn't produce a faithful dispatched envelope, so the conjunction
    // (not the opening by itself) is what's safe to match on.
    private static bool LooksLikeRelayPrompt(string text) =>
        RelayPromptOpenings.Any(opening => text.StartsWith(opening, StringComparison.Ordinal))
        && text.Contains(RelayPromptInstruction, StringComparison.Ordinal)
        && text.Contains(RelayPromptBody, StringComparison.Ordinal);

    // The inverse of RelayPrompt: recover the user's words from a dispatched envelope;
    // anything else comes back unchanged.
    public static string UnwrapRelayPrompt(string text)
    {
        if (!LooksLikeRelayPrompt(text)) return text;
        int instruction = text.IndexOf(RelayPromptInstruction, StringComparison.Ordinal);
        int header = text.IndexOf(RelayPromptBody, instruction, StringComparison.Ordinal);
        return header < 0 ? text : text[(header + RelayPromptBody.Length)..].Trim();
    }
}
