using System.Text.Json.Serialization;

namespace EllaRa.Core.Chat;

/// <summary>Question card lifecycle after assistant extraction and moderation.</summary>
public enum QuestionStatus
{
    /// <summary>
    /// Pending is the first member, so it is the default value.
    /// </summary>
    Pending,
    Answered,
    Cancelled,
    Expired,
}
