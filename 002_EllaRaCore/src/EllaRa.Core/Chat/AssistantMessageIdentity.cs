using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static class AssistantMessageIdentity
{
    /// <summary>
    /// Stable provider entry identity for a message: the server id, falling back to a non-local Id.
    /// </summary>
    public static string? ServerKey(ChatMessage message)
    {
        if (!string.IsNullOrEmpty(message.ServerId))
        {
            return message.ServerId;
        }

        // A local id was never a server entry, so it cannot identify one.
        return MessageDeletion.IsLocalId(message.Id) ? null : message.Id;
    }

    /// <summary>
    /// True when two assistant rows are taken to be DIFFERENT turns, so the locally-cached row must
    /// NOT be overwritten by the server's: two different non-local server entry ids, two different
    /// non-empty run ids, or — when neither row is streaming — timestamps more than five minutes
    /// apart. An empty or missing run id alone is NOT conflict.
    /// </summary>
    public static bool Conflicts(ChatMessage local, ChatMessage incoming)
    {
        if (local.Role != MessageRole.Assistant || incoming.Role != MessageRole.Assistant)
        {
            return false;
        }

        var localServer = ServerKey(local);
        // When both rows carry server keys, those keys alone decide the result; run ids and
        // timestamps are not checked.
        if (localServer != null && ServerKey(incoming) is { } incomingServer)
        {
            return !string.Equals(localServer, incomingServer, StringComparison.Ordinal);
        }

        if (!string.IsNullOrEmpty(local.RunId)
            && !string.IsNullOrEmpty(incoming.RunId)
            && local.RunId != incoming.RunId)
        {
            return true;
        }

        // A five-minute timestamp gap counts only when neither row is streaming; otherwise the
        // rows are taken as the same turn.
        if (!local.IsStreaming && !incoming.IsStreaming)
        {
            return (incoming.Timestamp - local.Timestamp).Duration() > TimeSpan.FromMinutes(5);
        }
        return false;
    }
}
