namespace EllaRa.Core.Chat;

/// <summary>
/// Share lifecycle carried by a moderated Bot template card.
/// </summary>
public enum BotTemplateShareStatus
{
    /// <summary>Created privately in the sender's transcript.</summary>
    Draft,

    /// <summary>Published to moderated public discovery.</summary>
    Published,

    /// <summary>Removed from public discovery by the author.</summary>
    Deleted,
}
