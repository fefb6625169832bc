/*
 * Describes one queued outbound message. The positional fields fix its identity, agent, text and
 * creation time, while the init properties hold retry and transmission state that OutboxPolicy
 * reads and replaces through with-copies.
 */
namespace EllaRa.Core.Chat;

public sealed record PendingSend(string Id, string AgentId, string Text, bool Deliver, DateTimeOffset CreatedAt)
{
    public int Attempts { get; init; }
    public string? Initiator { get; init; }
    public string? TemplateId { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? TransmittedAt { get; init; }
    public long? TransmittedConnectionEpoch { get; init; }
    public IReadOnlyList<string> AttachmentIds { get; init; } = [];
    public IReadOnlyList<DraftAttachment> PendingAttachments { get; init; } = [];
}
