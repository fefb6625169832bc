namespace EllaRa.Core.Chat;

/// <summary>Whether a message the agent never received should come back to the
/// composer so it can be edited or sent again.</summary>
/// <remarks>
/// A send the transport refused is not always a message the agent never
/// received. When the frame was written to an already-open socket that then
/// dies, the server may already hold the turn and persist a result — by the
/// time it does, a draft that was silently cleared at click time makes that
/// result a reply to nothing.
///
/// The questions are answered from the message's own fate, never from how much
/// time passed.
/// </remarks>
public static class SendRefill
{
    public const string FailedWarning = "没连上服务器，这条没发出去";

    public static string Fingerprint(string draft, string? quote, IEnumerable<string> attachmentPaths)
        => draft + "|" + (quote ?? string.Empty) + "|" + string.Join(",", attachmentPaths);

    /// <summary>The draft a retry should restore: the caller's own body, or
    /// empty when the text is only the card caption derived from the
    /// attachment names, so the caption never travels as a real line beside
    /// them.</summary>
    public static string RetryBody(string text, IReadOnlyList<string> attachmentNames)
    {
        if (attachmentNames.Count == 0)
        {
            return text;
        }
        var caption = string.Join("、", attachmentNames);
        return string.Equals(text.Trim(), caption, StringComparison.Ordinal) ? string.Empty : text;
    }

    /// <summary>Restoring must never destroy text the user typed afterwards:
    /// only an empty composer with no quote and no attachments is refilled.</summary>
    public static bool CanRefill(string draft, string? quote, int attachmentCount)
        => draft.Trim().Length == 0 && quote is null && attachmentCount == 0;

    /// <summary>A retry is only for the worker the message was written for; a
    /// switch to another worker must not resend into the new one. The fingerprint
    /// check is load-bearing too: retrying without it would overwrite a newer
    /// fresh draft with this older fingerprint.</summary>
    public static bool ShouldRetry(Refilled? refilled, string? agentId, string fingerprint)
        => refilled is not null
           && agentId is not null
           && string.Equals(refilled.AgentId, agentId, StringComparison.Ordinal)
           && string.Equals(refilled.Fingerprint, fingerprint, StringComparison.Ordinal);

    /// <summary>Clear the composer only while the accepted pump is still the
    /// same private-chat request AND its fingerprint still matches. The pump
    /// mutates fields asynchronously; a newer send may replace that state before
    /// this runs, so every field must describe the same request.</summary>
    public static bool ShouldClearComposer(
        Refilled? refilled,
        string? messageId,
        string? selectedAgentId,
        bool isGroup,
        string fingerprint)
        => refilled is not null
           && !isGroup
           && string.Equals(refilled.MessageId, messageId, StringComparison.Ordinal)
           && string.Equals(refilled.AgentId, selectedAgentId, StringComparison.Ordinal)
           && string.Equals(refilled.Fingerprint, fingerprint, StringComparison.Ordinal);

    /// <summary>What was refilled (and from which attempt) so an attempt can
    /// tell its own failure from a stale one.</summary>
    public sealed record Refilled(string AgentId, string MessageId, string Fingerprint);
}
