using EllaRa.Core.App;

namespace EllaRa.Core.Chat;

/// <summary>
/// Decides whether an agent reply that has just landed warrants a desktop alert.
///
/// Kept free of I/O so the suppression rules are checkable without a window,
/// a tray or a clock.
/// </summary>
public static class MessageAlertPolicy
{
    /// <summary>
    /// A reply this old is history, not news, and gets no alert.
    /// </summary>
    public static readonly TimeSpan StaleWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Minimum time between alerts, measured from the last alert passed in.
    /// </summary>
    public static readonly TimeSpan AgentCooldown = TimeSpan.FromMinutes(2);

    /// <summary>Body text longer than this is clipped with an ellipsis.</summary>
    public const int BodyCharLimit = 70;

    /// <summary>
    /// An incoming reply, reduced to what the policy needs.
    /// </summary>
    /// <param name="AttachmentCount">
    /// How many files the reply carries. A reply that is only a file has no text
    /// to show, so the alert says there is something to view instead.
    /// </param>
    public sealed record Candidate(
        string AgentId,
        string Key,
        string Title,
        string Text,
        DateTimeOffset SentAt,
        int AttachmentCount = 0);

    /// <param name="Enabled">The user's setting — the master switch.</param>
    /// <param name="IsForeground">Whether EllaRa's window is on screen.</param>
    /// <param name="ViewingAgentId">
    /// The main-window conversation currently shown, or null for none.
    /// </param>
    /// <param name="Now">Decision time — a parameter, because the policy owns no clock.</param>
    /// <param name="AlreadyAlerted">
    /// Whether <b>this message</b> has been alerted on already.
    /// </param>
    public sealed record Environment(
        bool Enabled,
        bool IsForeground,
        string? ViewingAgentId,
        DateTimeOffset Now,
        bool AlreadyAlerted = false,
        DateTimeOffset LastAlertAt = default);

    /// <summary>Whether to raise a desktop alert for this reply.</summary>
    public static bool ShouldAlert(Candidate candidate, Environment env)
    {
        if (!env.Enabled || env.AlreadyAlerted)
            return false;
        if (env.Now - candidate.SentAt > StaleWindow)
            return false;
        if (env.Now - env.LastAlertAt < AgentCooldown)
            return false;

        // Suppressed only when this is the very conversation on screen: the window
        // must be in the foreground AND pointed at this agent. A different tab, or
        // another app in front, qualifies.
        return !env.IsForeground
            || !string.Equals(env.ViewingAgentId, candidate.AgentId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The title for a message that came from inside a <b>group</b>: the group
    /// and member names joined, or whichever of the two is present.
    /// </summary>
    public static string? GroupTitle(string? groupName, string? memberName)
    {
        var group = (groupName ?? "").Trim();
        var member = (memberName ?? "").Trim();
        if (group.Length == 0)
            return member;
        return member.Length == 0 ? group : group + " · " + member;
    }

    /// <summary>The alert body: the reply's text, flattened and clipped, or a generic line.</summary>
    public static string Body(Candidate candidate, bool showPreview)
    {
        if (!showPreview)
            return "发来一条新消息";

        var flat = Collapsed(StripMarkup(ChatNoise.Sanitized(candidate.Text)));
        if (flat.Length == 0)
            return AttachmentOnlyBody(candidate.AttachmentCount);

        var clipped = Clip(flat, BodyCharLimit);
        // `[附件]` rather than a bare paperclip so the line reads in words.
        return candidate.AttachmentCount > 0 ? "[附件] " + clipped : clipped;
    }

    /// <summary>A reply that is only a file has no text; one without a listed filename can still be counted.</summary>
    private static string AttachmentOnlyBody(int count) => count switch
    {
        0 => "发来一条新消息",
        1 => "[附件]",
        _ => $"[附件] {count} 个",
    };

    /// <summary>
    /// The unread badge, or null when it has nothing to say and should show
    /// nothing. Capped at 99.
    /// </summary>
    public static string? BadgeLabel(int unreadCount)
    {
        if (unreadCount <= 0)
            return null;
        return unreadCount > 99 ? "99+" : unreadCount.ToString();
    }

    /// <summary>The accessible name the badge reads out.</summary>
    public static string BadgeSpeech(int unreadCount) =>
        unreadCount > 0 ? $"{unreadCount} 条未读" : string.Empty;

    /// <summary>
    /// Removes Markdown emphasis, inline code markers and heading markers,
    /// leaving their text.
    /// </summary>
    internal static string StripMarkup(string text)
    {
        if (text.IndexOfAny(['*', '_', '`', '#']) < 0)
            return text;

        var plain = text.Replace("**", "", StringComparison.Ordinal)
            .Replace("__", "", StringComparison.Ordinal)
            .Replace("`", "", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');

        for (var i = 0; i < plain.Length; i++)
        {
            var line = plain[i].TrimStart();
            if (line.Length == 0 || line[0] != '#')
                continue;
            var hashes = 0;
            while (hashes < line.Length && line[hashes] == '#') hashes++;
            if (hashes is >= 1 and <= 6 && hashes < line.Length && char.IsWhiteSpace(line[hashes]))
                plain[i] = line[(hashes + 1)..].TrimStart();
        }

        return string.Join('\n', plain);
    }

    private static string Collapsed(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string Clip(string text, int limit) =>
        text.Length <= limit ? text : text[..limit] + "…";
}
