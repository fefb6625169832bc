/*
 * Immutable page data: header faces, items, footer text and optional receipts.
 */
namespace EllaRa.Core.Chat;

public sealed record CollaborationPage(IReadOnlyList<string> HeaderFaces, IReadOnlyList<CollaborationPageItem> Items, string Footer = "只读")
{
    /// <summary>
    /// Defaults to empty, so unset receipts never read as null.
    /// </summary>
    public IReadOnlyList<CollaborationReceipt> Receipts { get; init; } = [];
}
