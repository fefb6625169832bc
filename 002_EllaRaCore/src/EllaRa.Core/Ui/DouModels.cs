namespace EllaRa.Core.Ui;

/// <summary>Update states shown by the cloud mascot.</summary>
public enum DouCloudState
{
    /// <summary>
    /// ReadyWink is the first member, so it is the default value.
    /// </summary>
    ReadyWink,
    Checking,
    Downloading,
    Installing,
    Complete,
    Error,
}

/// <summary>States of the mascot.</summary>
public enum DouState
{
    Idle,
    Wink,
    Wide,
    Notify,
    Thinking,
    Orbit,
    Exclaim,
    Sleep,
}
