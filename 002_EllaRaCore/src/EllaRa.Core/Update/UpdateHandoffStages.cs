using System.Text.Json;

namespace EllaRa.Core.Update;

/// <summary>
/// Stages of the install handoff.
/// </summary>
public enum HandoffStage
{
    /// <summary>Download verified; the installer runs.</summary>
    Installing,

    /// <summary>Swap complete; new bundle launching.</summary>
    Relaunching,

    /// <summary>Success confirmed.</summary>
    Done,

    /// <summary>Irrecoverable error.</summary>
    Failed,
}

/// <summary>
/// What the new bundle should do on next launch. LaunchApp starts the new process.
/// </summary>
public enum HandoffAction
{
    /// <summary>
    /// None is the default value, so a handoff with no action set does nothing on next launch.
    /// </summary>
    None,
    LaunchApp,
    Exit,
}
