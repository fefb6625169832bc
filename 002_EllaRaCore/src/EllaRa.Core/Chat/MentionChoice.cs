using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// One selectable row in the composer mention panel — a person, an assistant
/// or the "everyone" target, with an optional status line.
/// </summary>
public sealed record MentionChoice(
    MentionKind Kind,
    string Key,
    string Name,
    string? Status = null,
    string? Icon = null)
{
    public AgentSummary? Agent { get; init; }

    public bool IsEveryone =>
        Kind == MentionKind.Agent && string.Equals(Key, GroupChat.Everyone.Id, StringComparison.OrdinalIgnoreCase);

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public string? Tag => Kind switch
    {
        MentionKind.Routine => "例行任务",
        MentionKind.Capability => "插件",
        MentionKind.Human => "同事",
        MentionKind.Agent => IsEveryone ? "全部" : "助手",
        _ => null
    };

    /// <summary>Key under which the user ranks this choice when it is used.</summary>
    public string RecentKey => $"{Kind}:{Key}";

    public bool NeedsSetup => Kind is MentionKind.Capability
        && Status is "需要授权" or "需要填写";

    public string InsertText => Kind == MentionKind.Capability ? Key : Name;

    public static MentionChoice FromAgent(AgentSummary agent, string? disambiguator = null)
    {
        var everyone = GroupChat.IsEveryone(agent);
        return new MentionChoice(MentionKind.Agent, agent.Id,
            everyone ? "所有人" : agent.DisplayName,
            everyone ? null : disambiguator) { Agent = agent };
    }

    public static MentionChoice FromHuman(GroupHumanRow human, string? disambiguator = null)
    {
        return new MentionChoice(MentionKind.Human, human.UserId, human.Name.Trim(), disambiguator);
    }
}

/// <summary>
/// Tools a turn is allowed to use, declared by @-mention.
/// </summary>
public sealed record MentionedTools(
    IReadOnlyList<string> CapabilityKeys,
    IReadOnlyList<string> RoutineIds)
{
    public static readonly MentionedTools None = new(Array.Empty<string>(), Array.Empty<string>());

    public bool IsEmpty => CapabilityKeys.Count == 0 && RoutineIds.Count == 0;
}
