namespace EllaRa.Core.Update;

/// <summary>Pending update state used by tray badges and settings summary.</summary>
public enum PendingUpdateKind
{
    /// <summary>
    /// None is the default value: no update is pending.
    /// </summary>
    None,
    Downloading,
    Ready,
    Available,
}
