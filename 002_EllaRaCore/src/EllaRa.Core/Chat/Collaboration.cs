namespace EllaRa.Core.Chat;

/// Timeline divider: one row in the main-chat transcript marking a relay. Pure
/// display state (`chat-log.js` Collaboration).
public sealed record CollaborationDivider(
    string Id,
    long At,
    long Until,
    string Mode,
    int Count,
    string Text,
    IReadOnlyList<string> Faces,
    IReadOnlyList<string> Peers,
    IReadOnlyList<string> PeerNames,
    IReadOnlyList<string> LegIds,
    bool Pending,
    bool AllFailed)
{
    /// Live inner voice below a Pending divider; empty by default.
    public IReadOnlyList<CollaborationTail> Tail { get; init; } = Array.Empty<CollaborationTail>();
    /// Whether the divider shows as still in progress.
    public bool Shimmer { get; init; }
    /// When the live tail should be looked at again; null when nothing is scheduled.
    public long? RecheckAt { get; init; }

    /// "与" when Text already opens with it, so "与" + PeerLabel never doubles the
    /// particle; "发消息给"/"消息来自" for send/from; otherwise the count line.
    public string Prefix =>
        Text.StartsWith("与 ", StringComparison.Ordinal) ? "与"
        : Mode switch { "send" => "发消息给", "from" => "消息来自", _ => $"{Count} 条消息，与" };

    /// The single peer's name; "N 个 Bot" for any other peer count.
    public string PeerLabel =>
        Peers.Count == 1 ? PeerNames[0] : $"{Peers.Count} 个 Bot";
}

public sealed record CollaborationTail(string Text, string Tone);

/// Last known state of a relay for the resend tail in the divider detail sheet.
public sealed record CollaborationReceipt(
    string RelayId, string Text, string Tone, string Detail, bool Resend);

/// One row in the main chat timeline (`chat-log.js` rows[]): either a message body
/// referenced by BodyId or a collaboration divider.
public sealed record CollaborationTimelineRow(
    string? BodyId = null, CollaborationDivider? Divider = null);

/// Latest-collaboration preview for the session list (`chat-log.js`
/// collabPreviewOf): an icon, its text and an optional timestamp.
public sealed record CollaborationPreview(string Icon, string Text, long? At);
