namespace EllaRa.Core.App;

using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    private sealed record PendingDelete(
        string AgentId, string GroupId, string MessageId, IReadOnlyList<ChatMessage> Removed);

    private sealed record ExchangeQuery(
        string AgentId, string PeerId, IReadOnlyList<string> RelayIds,
        long? AfterMs, long? BeforeMs, int Page);

    // MARK: Group state

    // Per-group history window — a cursor into the host's time-ordered history.
    // `LoadingOlder` guards against overlapping "load earlier" gestures inserting
    // the same older window twice.
    private sealed class GroupState
    {
        /// <summary>
        /// Guarded by _gate. Handlers replace, reorder and trim entries in place.
        /// </summary>
        public List<ChatMessage> Messages { get; } = [];
        /// <summary>
        /// Offset for the next older page, set by the last history reply.
        /// </summary>
        public int NextOffset { get; set; }
        public bool HasMore { get; set; }
        public bool Loaded { get; set; }
        /// <summary>
        /// Agents with a run in progress, compared ordinally.
        /// </summary>
        public HashSet<string> Working { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Cleared by the matching reply, a failed send or the history timeout.
        /// </summary>
        public bool HistoryInFlight { get; set; }
        /// <summary>Monotonic token for the most recent resync. `DeleteMessage` cancels
        /// any in-flight request by bumping this, so a pre-delete resync that finishes
        /// AFTER the unsend request is discarded rather than resurrecting the text.</summary>
        public int HistorySequence { get; set; }
        public bool LoadingOlder { get; set; }
    }

    private sealed record QueuedGroupSend(
        string Key, string GroupId, string Text,
        IReadOnlyList<DraftAttachment> Files,
        IReadOnlyList<string> AttachmentIds);
}
