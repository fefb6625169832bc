namespace EllaRa.Core.Protocol;

/// Cached server pref. <paramref name="GroupId"/> only for polled gc_ rows.
public sealed record ConversationPref(
    string ConversationKey,
    bool Pinned,
    int SortOrder = 0,
    bool Notify = true,
    long PinnedAt = 0,
    string? GroupId = null,
    // null = not server-archived. Notify=0 is global mute, not this.
    bool? Hidden = null,
    // Transfer marker only.
    bool Primary = false);
