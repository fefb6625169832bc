namespace EllaRa.Core.Chat;

/// <summary>
/// One file queued for sending. A path reference only, with its display name, size
/// and optional content type.
///
/// <para><see cref="Id"/> is a stable record property, deliberately NOT derived from
/// the display <see cref="Name"/>/<see cref="Path"/>.</para>
/// </summary>
public sealed record DraftAttachment(string Id, string Path, string Name, long ByteCount, string? ContentType);
