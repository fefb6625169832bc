using EllaRa.Core.Chat;

namespace EllaRa.Core.Protocol;

/// <summary>A row in the chat view. While a reply is streaming we keep updating the message in place.</summary>
public sealed class ChatMessage : IEquatable<ChatMessage>
{
    /// <summary>
    /// This is a local id carrying a "u-", "l-" or "s-" prefix for rows built by the factories
    /// below, or a server-provided id otherwise.
    /// </summary>
    public required string Id { get; set; }
    /// <summary>Server-assigned stable id (protocol v0.2). Its presence is the reliability evidence that
    /// flips the optimistic local id to server truth — nothing else about a message becomes server truth.</summary>
    public string? ServerId { get; set; }
    public required MessageRole Role { get; set; }
    public required string Text { get; set; }
    public required DateTimeOffset Timestamp { get; set; }
    public bool IsStreaming { get; set; }
    public bool IsError { get; set; }
    /// <summary>Final outcome patched from message.completed.data.terminal_reason.</summary>
    public string? TerminalReason { get; set; }
    public bool HasDeltaGap { get; set; }
    public string? FailureCode { get; set; }
    /// <summary>Correlates a locally inserted streaming reply with later delta/completion events.</summary>
    public string? RunId { get; set; }
    public string? RelayId { get; set; }
    public string? RelayLeg { get; set; }
    public CollaborationDivider? Collaboration { get; set; }
    public bool? ExchangeShowsName { get; set; }
    public bool? ExchangeShowsAvatar { get; set; }
    public string? FaceKey { get; set; }
    public string? SelfFaceLabel { get; set; }
    public ChatMessageStyle Style { get; set; }
    public MessageDelivery Delivery { get; set; }
    public int? UploadPercent { get; set; }
    public string? UploadLabel { get; set; }
    public string? FailureReason { get; set; }
    public bool FailureFinal { get; set; }
    public string? AgentLabel { get; set; }
    public string? RelatedAgentId { get; set; }
    public bool RelayPending { get; set; }
    public int RelayLegCount { get; set; }
    public DateTimeOffset? CoversUntil { get; set; }
    public string? SenderAgentId { get; set; }
    public long? Sequence { get; set; }
    public string? Kind { get; set; }
    public string? DeliveryState { get; set; }
    /// <summary>
    /// This is derived from the DeliveryState string on each read and is never stored, so it has no
    /// entry in Clone or Equals.
    /// </summary>
    public bool IsPendingUpstream => MessageDeliveryStates.IsPending(DeliveryState);

    /// <summary>Parsed <see cref="QuestionCard"/>; never persisted.</summary>
    public QuestionCard? Question
    {
        get
        {
            if (Style != ChatMessageStyle.Question) return null;
            // The cache is keyed on the identity of the Text reference, not its content. Any
            // assignment of a new string, even one with equal content, forces a fresh parse on the
            // next read, so streaming updates that replace Text are never served a stale card.
            if (!ReferenceEquals(_questionFor, Text))
            {
                _question = QuestionCard.Parse(Text);
                _questionFor = Text;
            }
            return _question;
        }
    }
    /// <summary>
    /// These cache fields are skipped by Clone and Equals, so a clone parses again on its first
    /// read and two messages can compare equal whatever their caches hold.
    /// </summary>
    private string? _questionFor;
    private QuestionCard? _question;

    /// <summary>Parsed <see cref="GroupLinkRow"/>; never persisted.</summary>
    public GroupLinkRow? GroupLink
    {
        get
        {
            if (Style != ChatMessageStyle.GroupLink) return null;
            if (!ReferenceEquals(_groupLinkFor, Text))
            {
                _groupLink = GroupLinkRow.Parse(Text);
                _groupLinkFor = Text;
            }
            return _groupLink;
        }
    }
    private string? _groupLinkFor;
    private GroupLinkRow? _groupLink;

    /// <summary>Parsed <see cref="CredentialCard"/>; never persisted.</summary>
    public CredentialCard? Credential
    {
        get
        {
            if (Style != ChatMessageStyle.Credential) return null;
            if (!ReferenceEquals(_credentialFor, Text))
            {
                _credential = CredentialCard.Parse(Text);
                _credentialFor = Text;
            }
            return _credential;
        }
    }
    private string? _credentialFor;
    private CredentialCard? _credential;

    /// <summary>Parsed <see cref="BotTemplateShareCard"/>; never persisted.</summary>
    public BotTemplateShareCard? BotTemplateShare
    {
        get
        {
            if (Style != ChatMessageStyle.BotTemplateShare) return null;
            if (!ReferenceEquals(_botTemplateShareFor, Text))
            {
                _botTemplateShare = BotTemplateShareCard.Parse(Text);
                _botTemplateShareFor = Text;
            }
            return _botTemplateShare;
        }
    }
    private string? _botTemplateShareFor;
    private BotTemplateShareCard? _botTemplateShare;

    /// <summary>Gateway session id from the frame envelope — carried by every server event.</summary>
    public string? SessionId { get; set; }
    /// <summary>Request-level idempotency key on user sends (protocol v1.0): its presence means the local
    /// row is still optimistic and awaiting promotion to the server's canonical row/turn.</summary>
    public string? IdempotencyKey { get; set; }
    /// <summary>Turn lifecycle checkpoints. accepted_at is the server's
    /// authoritative acceptance time and is the only thing that may clear a user turn's pending alarm.</summary>
    public DateTimeOffset? AcceptedAt { get; set; }
    public DateTimeOffset? LeftQueueAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    /// <summary>The user withdrew this turn (stop while still queued); it never runs.</summary>
    public bool IsCancelled => CancelledAt is not null;
    /// <summary>Transient transport failures may self-heal on the same turn. This is deliberately
    /// process-local UI state, never sent upstream and never persisted as chat history.</summary>
    public TurnRetryState TurnRetry { get; set; }

    /// True for transport/chrome warnings only. A refused/cancelled durable turn is final and must not
    /// expose a local retry that creates a fresh turn and duplicates the user's request.
    public bool IsTransientError => IsError
        && Role == MessageRole.System
        && TurnRetry == TurnRetryState.None;
    /// <summary>The delta/completion message.id this message answers. Older histories may leave it empty.</summary>
    public string? ReplyToMessageId { get; set; }
    /// <summary>Backend-synthesized background row, not an explicit user send.</summary>
    public bool IsBackgroundInjected { get; set; }

    /// <summary>Plain-text snapshot of the quoted message. A quote is a bound reference, not a
    /// splice: the referenced message keeps its own identity and lifecycle, never duplicated by this.</summary>
    public string? Quote { get; set; }

    /// <summary>
    /// This is a shallow copy. RelayPeers, Attachments and Collaboration are shared by reference
    /// with the source. Every property must also be listed here and in Equals, or Clone() results
    /// will stop comparing equal to their source.
    /// </summary>
    public ChatMessage Clone() => new()
    {
        Id = Id,
        Role = Role,
        Text = Text,
        Timestamp = Timestamp,
        IsStreaming = IsStreaming,
        IsError = IsError,
        TerminalReason = TerminalReason,
        HasDeltaGap = HasDeltaGap,
        FailureCode = FailureCode,
        RunId = RunId,
        RelayId = RelayId,
        RelayLeg = RelayLeg,
        Collaboration = Collaboration,
        ExchangeShowsName = ExchangeShowsName,
        ExchangeShowsAvatar = ExchangeShowsAvatar,
        FaceKey = FaceKey,
        SelfFaceLabel = SelfFaceLabel,
        Style = Style,
        Delivery = Delivery,
        UploadPercent = UploadPercent,
        UploadLabel = UploadLabel,
        FailureReason = FailureReason,
        FailureFinal = FailureFinal,
        AgentLabel = AgentLabel,
        RelatedAgentId = RelatedAgentId,
        RelayPeers = RelayPeers,
        RelayPending = RelayPending,
        RelayLegCount = RelayLegCount,
        CoversUntil = CoversUntil,
        SenderAgentId = SenderAgentId,
        Sequence = Sequence,
        ServerId = ServerId,
        Kind = Kind,
        DeliveryState = DeliveryState,
        SessionId = SessionId,
        IdempotencyKey = IdempotencyKey,
        AcceptedAt = AcceptedAt,
        LeftQueueAt = LeftQueueAt,
        CancelledAt = CancelledAt,
        TurnRetry = TurnRetry,
        ReplyToMessageId = ReplyToMessageId,
        IsBackgroundInjected = IsBackgroundInjected,
        Quote = Quote,
        Attachments = Attachments,
    };

    public static ChatMessage User(
        string text,
        IReadOnlyList<ChatAttachment>? attachments = null,
        string? quote = null)
    {
        // Also recognises text that already carries attachment markers (drafts/queue items).
        var unpacked = FileAttach.Unpack(text);
        return new()
        {
            Quote = string.IsNullOrWhiteSpace(quote) ? null : quote.Trim(),
            Id = "u-" + Guid.NewGuid().ToString("D"), Role = MessageRole.User,
            Text = unpacked.Text, Timestamp = DateTimeOffset.UtcNow, IsStreaming = false,
            IsError = false, RunId = null,
            // Explicit attachments win; otherwise attachments packed inside text (queue/draft).
            Attachments = attachments is { Count: > 0 } ? attachments : unpacked.Attachments,
        };
    }

    public static ChatMessage Local(string text) => new()
    {
        Id = "l-" + Guid.NewGuid().ToString("D"), Role = MessageRole.Local, Text = text,
        Timestamp = DateTimeOffset.UtcNow,
    };

    /// <summary>The explicit session execution-boundary row. Rows created here get a local "s-" id;
    /// rows with any other id came from the server.</summary>
    public static ChatMessage SessionStarted(string agentName, string agentId, DateTimeOffset? at = null)
    {
        // This throws if agentName is null. A name that is empty after trimming falls back to
        // agentId for the label.
        var name = agentName.Trim();
        return new()
        {
            Id = "s-" + Guid.NewGuid().ToString("D"),
            Role = MessageRole.Assistant,
            Text = "✅ 开始新对话",
            Timestamp = at ?? DateTimeOffset.UtcNow,
            Style = ChatMessageStyle.SessionStart,
            Kind = "session_start",
            AgentLabel = name.Length == 0 ? agentId : name,
        };
    }

    /// <summary>
    /// This relies on the "s-" prefix that SessionStarted gives local rows. Any other id on a
    /// SessionStart row is treated as server-issued.
    /// </summary>
    public bool IsServerSessionStart => Style == ChatMessageStyle.SessionStart
        && !Id.StartsWith("s-", StringComparison.Ordinal);

    /// <summary>Content equality, so a value returned by Clone() compares equal to its source.</summary>
    public bool Equals(ChatMessage? other)
    {
        if (other is null) return false;
        // The lists are compared element by element, while the other fields use ==. Both lists
        // start as empty arrays, so SequenceEqual only meets null if a caller assigns it.
        return Id == other.Id
            && Role == other.Role
            && Text == other.Text
            && Timestamp == other.Timestamp
            && IsStreaming == other.IsStreaming
            && IsError == other.IsError
            && TerminalReason == other.TerminalReason
            && HasDeltaGap == other.HasDeltaGap
            && FailureCode == other.FailureCode
            && RunId == other.RunId
            && RelayId == other.RelayId
            && RelayLeg == other.RelayLeg
            && Collaboration == other.Collaboration
            && ExchangeShowsName == other.ExchangeShowsName
            && ExchangeShowsAvatar == other.ExchangeShowsAvatar
            && FaceKey == other.FaceKey
            && SelfFaceLabel == other.SelfFaceLabel
            && Style == other.Style
            && Delivery == other.Delivery
            && UploadPercent == other.UploadPercent
            && UploadLabel == other.UploadLabel
            && FailureReason == other.FailureReason
            && FailureFinal == other.FailureFinal
            && Sequence == other.Sequence
            && AgentLabel == other.AgentLabel
            && RelatedAgentId == other.RelatedAgentId
            && RelayPeers.SequenceEqual(other.RelayPeers)
            && RelayPending == other.RelayPending
            && RelayLegCount == other.RelayLegCount
            && CoversUntil == other.CoversUntil
            && SenderAgentId == other.SenderAgentId
            && Kind == other.Kind
            && DeliveryState == other.DeliveryState
            && SessionId == other.SessionId
            && IdempotencyKey == other.IdempotencyKey
            && ServerId == other.ServerId
            && AcceptedAt == other.AcceptedAt
            && LeftQueueAt == other.LeftQueueAt
            && CancelledAt == other.CancelledAt
            && TurnRetry == other.TurnRetry
            && ReplyToMessageId == other.ReplyToMessageId
            && IsBackgroundInjected == other.IsBackgroundInjected
            && Quote == other.Quote
            && Attachments.SequenceEqual(other.Attachments);
    }

    public override bool Equals(object? obj) => Equals(obj as ChatMessage);

    /// <summary>
    /// Hashes only a subset of the fields Equals compares, so equal messages still hash alike.
    /// Changing any of these seven properties changes the hash, so a message must not be mutated
    /// while it is a key in a hashed collection.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Role, Text, Timestamp, IsStreaming, RunId, Style);

    /// <summary>
    /// This includes the full Text, so streaming or long messages produce long strings.
    /// </summary>
    public override string ToString() => $"{Role.Wire()}#{Id}: {Text}";

    /// <summary>
    /// These default to an empty array rather than null, so readers and Equals can enumerate
    /// without a null check.
    /// </summary>
    public IReadOnlyList<RelayPeer> RelayPeers { get; set; } = Array.Empty<RelayPeer>();

    public IReadOnlyList<ChatAttachment> Attachments { get; set; } = Array.Empty<ChatAttachment>();
}
