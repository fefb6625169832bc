namespace EllaRa.Core.Chat;

/// <summary>Constants for starting a new conversation: timings, the placeholder row id and its status texts.</summary>
public static class NewConversation
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan HandshakeWindow = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan HandshakeGrace = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan LateCorrection = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan MinVisible = TimeSpan.FromMilliseconds(600);

    internal static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(20);

    /// <summary>Reserved id of the new-conversation placeholder row.</summary>
    public const string RowId = "pending:new-conversation";

    public const string PendingText = "正在开始新对话…";
    public const string FailedText = "新对话没能开始，请重试";
}
