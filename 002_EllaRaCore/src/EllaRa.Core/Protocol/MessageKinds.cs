using System;

namespace EllaRa.Core.Protocol;

/// <summary>
/// Row <c>kind</c> / card <c>type</c> wire tokens (lowercased).
/// </summary>
public static class MessageKinds
{
    public const string SessionStart = "session_start";
    public const string Notice = "notice";
    public const string Question = "question";
    public const string GroupLink = "group_link";
    public const string Credential = "credential";
    public const string BotTemplateShare = "bot_template_share";
    public const string ConfirmLink = "confirm_link";
    public const string ComputerTakeover = "computer_takeover";

    /// <summary>
    /// Deterministic <c>id</c> prefix for the synthetic SessionStart row.
    /// </summary>
    public const string SessionStartIdPrefix = "session-start-";

    /// <summary>
    /// Null, empty and whitespace-only input all come back as null, so callers test a single "no
    /// kind" value. " Notice " becomes "notice".
    /// </summary>
    public static string? Normalize(string? raw)
    {
        var normalized = raw?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    public static bool IsKnown(string? kind)
    {
        var normalized = Normalize(kind);
        return normalized is SessionStart or Notice or Question or GroupLink or Credential
            or BotTemplateShare or ConfirmLink or ComputerTakeover;
    }

    /// <summary>
    /// Explicit <paramref name="kind"/> wins; otherwise infer from the row id prefix.
    /// </summary>
    public static string? Infer(string? kind, string? id)
    {
        var explicitKind = Normalize(kind);
        if (explicitKind is not null)
        {
            return explicitKind;
        }

        // This is consulted only when kind is absent. The prefix match is ordinal, so an id
        // starting "Session-Start-" infers nothing.
        if (id is not null && id.StartsWith(SessionStartIdPrefix, StringComparison.Ordinal))
        {
            return SessionStart;
        }

        return null;
    }
}
