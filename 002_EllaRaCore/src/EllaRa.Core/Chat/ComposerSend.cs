namespace EllaRa.Core.Chat;

/// <summary>Decides whether the composer may send or attach. A message needs
/// text, or attachments where they are accepted: in a group only when the
/// group accepts attachments.</summary>
public static class ComposerSend
{
    /// <summary>The longest message the composer sends, counted in UTF-16
    /// code units.</summary>
    public const int MaxChars = 16000;

    public const string TooLongWarning = "消息不能超过 16000 字";

    public static bool IsTooLong(string? text) =>
        (text?.Length ?? 0) > MaxChars;

    /// <summary>
    /// With attachments and no text, a group also needs groupAcceptsAttachments; with a draft,
    /// attachments are not checked at all.
    /// </summary>
    public static bool CanSend(
        bool isLive, bool isConnected, bool isStartingNew, bool hasConversation,
        bool isGroup, bool isRelayBusy, bool hasDraft, bool hasAttachments,
        bool groupAcceptsAttachments = false) =>
        isLive && !isStartingNew && hasConversation
        && (hasDraft || (hasAttachments && (!isGroup || groupAcceptsAttachments)));

    /// <summary>
    /// Outside a group being live is enough; a group must be a server group that supports
    /// attachments.
    /// </summary>
    public static bool CanAttach(
        bool isLive, bool isGroup, bool isServerGroup, bool groupAttachmentsSupported) =>
        isLive && (!isGroup || (isServerGroup && groupAttachmentsSupported));

    /// <summary>Submit and delayed Send can both get here before the UI disables
    /// the button; the same fingerprint within this window counts as one request.</summary>
    public static readonly TimeSpan FingerprintWindow = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Example: text "hi" with ids a and b gives "hi|a,b"; the same ids in another order give a
    /// different fingerprint.
    /// </summary>
    public static string Fingerprint(string text, IEnumerable<string> attachmentIds) =>
        text + "|" + string.Join(",", attachmentIds);

    public static bool SameFingerprint(
        string? lastFingerprint, DateTimeOffset lastAt, string fingerprint, DateTimeOffset now) =>
        lastFingerprint == fingerprint && now - lastAt < FingerprintWindow;
}

/// <summary>Sends in flight, at most one per conversation key: a second send
/// for a key is refused until the first one ends.</summary>
public sealed class ComposerSendFlights
{
    readonly HashSet<string> _keys = new(StringComparer.Ordinal);

    /// <summary>
    /// HashSet.Add returns false when the key is already present, which is the refusal.
    /// </summary>
    public bool Begin(string key) => _keys.Add(key);

    public void End(string key) => _keys.Remove(key);

    public bool IsInFlight(string? key) => key is not null && _keys.Contains(key);

    public int Count => _keys.Count;
}
