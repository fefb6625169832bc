/*
 * Immutable records describe a progress card entry, which holds a list of steps plus markdown. The
 * computed properties recount the step states on every read to give running, finished and done
 * counts. WithHistory returns a flagged copy and leaves the original unchanged.
 */
namespace EllaRa.Core.Chat;

public sealed record ProgressStep(string Text, ProgressStepState State);

// One worklog entry, owned by a run (session).
public sealed record ProgressCardEntry
{
    public required string SessionKey { get; init; }

    public string AgentId { get; init; } = string.Empty;

    public string Scope { get; init; } = "agent";

    public string ParentSessionKey { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public long Revision { get; init; }

    public long UpdatedAt { get; init; }

    public string Markdown { get; init; } = string.Empty;

    public IReadOnlyList<ProgressStep> Steps { get; init; } = Array.Empty<ProgressStep>();

    /// <summary>
    /// The comparison is ordinal, so a scope of "Subagent" with different casing is not treated as
    /// a subagent.
    /// </summary>
    public bool IsSubagent => string.Equals(Scope, "subagent", StringComparison.Ordinal);

    public bool IsEmpty => Steps.Count == 0 && Markdown.Length == 0;

    public int DoneCount => Steps.Count(s => s.State == ProgressStepState.Done);

    public bool IsRunning => Steps.Any(s => s.State == ProgressStepState.Running);

    /// <summary>
    /// An entry with no steps is never finished, even though zero done steps equals zero steps.
    /// </summary>
    public bool IsFinished => Steps.Count > 0 && DoneCount == Steps.Count;

    // 由历史回放得来（而非实时推送）的卡片。
    public bool IsHistory { get; init; }

    public ProgressCardEntry WithHistory(bool isHistory) => this with { IsHistory = isHistory };
}
