namespace EllaRa.Core.Chat;

/// <summary>
/// Keeps an image payload from impersonating text the person wrote. The
/// server's ``/image`` path exists because typing an embed into the composer
/// stores the literal text and renders nothing, so it derives the caption
/// itself: a caption of exactly the attachment filenames exists for nothing
/// but its own row, and the file path is the one place ``image.png`` could be
/// forged from. These are the client's mirror images of those rules, preserved
/// into the finalized message so a history reload changes nothing:
/// Copy/Quote of such a message gives clients an embed they can upload and an
/// answer can cite.
/// </summary>
public static class AttachmentCaption
{
    /// The WeCom-flavored label the server stores for an image the person never
    /// captioned (ChatMedia.IMAGE_LABEL). It still reads as disclosed image
    /// content until the store loads the images and rewrites the label itself.
    public const string ImageLabel = "[图片]";

    /// Whether <paramref name="text"/> is the auto caption the composer filled
    /// in for these attachments: the empty message the server replaces, or the
    /// filenames joined with the server's 、-join. Whitespace-trimmed, then an
    /// exact ordinal match, filename for filename and separator for separator.
    public static bool IsAuto(string? text, IReadOnlyList<ChatAttachment>? attachments)
    {
        // With no attachments, no text is an auto caption.
        if (attachments is not { Count: > 0 })
            return false;

        var caption = (text ?? string.Empty).Trim();
        // Blank text on an attachment message is the empty caption the server replaces.
        if (caption.Length == 0)
            return true;

        // For example, "a.png" and "b.png" give "a.png、b.png". Order and count must match exactly.
        var auto = string.Join("、", attachments.Select(item => item.Name.Trim()));
        // Ordinal, so a difference in case means the person wrote it.
        return string.Equals(caption, auto, StringComparison.Ordinal);
    }

    /// Whether every attachment is inline image content, the shape whose
    /// auto caption is presentation rather than a message.
    public static bool IsImagesOnly(IReadOnlyList<ChatAttachment>? attachments)
        => attachments is { Count: > 0 } && attachments.All(item => item.IsImage);

    /// The caption to SHOW for a finalized message: empty when it is the
    /// synthesized filename text of an images-only message, the text unchanged
    /// otherwise. Bubbles already keep images caption-free once the bytes land;
    /// doing it from the model shape keeps a reload identical to the live
    /// session instead of painting the filename for a second.
    public static string? Visible(string? text, IReadOnlyList<ChatAttachment>? attachments)
        => IsImagesOnly(attachments) && IsAuto(text, attachments) ? string.Empty : text;

    /// The text a Quote carries for a message: the Copy source
    /// (``ChatMessageCopyText``) with the synthesized-caption rule applied,
    /// because that rule is what guarantees the server's ``/image`` path fires
    /// — the one way a client can give an answer an image to cite.
    public static string? QuoteSource(string? text, IReadOnlyList<ChatAttachment>? attachments)
        => IsImagesOnly(attachments) && IsAuto(text, attachments) ? ImageLabel : text;

    /// <inheritdoc cref="QuoteSource(string?, IReadOnlyList{ChatAttachment}?)"/>
    public static string? QuoteSource(EllaRa.Core.Protocol.ChatMessage message)
        => QuoteSource(message.Text, message.Attachments);
}
