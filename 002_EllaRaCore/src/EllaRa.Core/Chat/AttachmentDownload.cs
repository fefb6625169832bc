namespace EllaRa.Core.Chat;

/// <summary>
/// Loads one attachment fully into the in-memory cache. False when the transfer
/// did not finish, leaving the preview on its existing representation. The
/// progress report counts this attempt only, never the bytes already cached.
/// </summary>
public delegate Task<bool> AttachmentDownload(
    Uri url,
    string? part,
    IProgress<int> progress,
    CancellationToken cancellationToken);

/// <summary>Sync state of an attachment preview.</summary>
public enum PreviewSync
{
    /// <summary>
    /// None is the default value, so a new preview starts with no sync state.
    /// </summary>
    None,
    Syncing,
    Failed,
}
