namespace EllaRa.Core.Chat;

/// <summary>
/// Reduces a decoded draft image attachment so it fits the size ceiling.
/// </summary>
public interface IImageReducer
{
    /// <summary>
    /// Given an image whose decoded size is about to exceed the ceiling, returns
    /// an equivalent one that fits, or null when nothing suitable can be made.
    /// </summary>
    DraftAttachment? Reduce(DraftAttachment item);
}
