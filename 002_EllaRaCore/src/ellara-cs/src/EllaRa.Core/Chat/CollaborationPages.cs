namespace EllaRa.Core.Chat;

public sealed record CollaborationPageItem(string Type, string Text, string? Id = null, string? Sender = null, string? SenderName = null, bool ShowName = true, bool ShowAvatar = true, string? Quote = null, string? RelayId = null, string? Tone = null);
public sealed record CollaborationPage(IReadOnlyList<string> HeaderFaces, IReadOnlyList<CollaborationPageItem> Items, string Footer = "只读")
{
    public IReadOnlyList<CollaborationReceipt> Receipts { get; init; } = [];
}
