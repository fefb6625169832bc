using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>Slash-command local mutation of a credential inquiry's card body.</summary>
public static class CredentialCards
{
    /// <summary>Settle a PENDING inquiry card to a terminal status by rewriting the
    /// matching credential message's body. Returns false when there is no such
    /// pending card.</summary>
    public static bool Settle(List<ChatMessage> messages, string requestId, CredentialStatus status)
    {
        // Pending is not a terminal status, so it cannot be a settle target.
        if (string.IsNullOrEmpty(requestId) || status == CredentialStatus.Pending) return false;
        // Only the first credential message with this id is considered.
        var index = messages.FindIndex(message =>
            message.Id == requestId && message.Style == ChatMessageStyle.Credential);
        var card = index >= 0 ? messages[index].Credential : null;
        // This checks the stored status, not EffectiveStatus, so a card past its deadline can
        // still be settled.
        if (card is null || card.Status != CredentialStatus.Pending) return false;
        messages[index].Text = card.WithStatus(status).ToJson();
        return true;
    }

    public static bool Settle(List<ChatMessage> messages, string requestId, string status)
        => Settle(messages, requestId, CredentialCard.ParseStatus(status));
}
