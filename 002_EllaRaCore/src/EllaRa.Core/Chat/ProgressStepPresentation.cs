using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>Shared progress-step state used by cards, mobile notices, and local fold previews.</summary>
public enum ProgressStepState
{
    /// <summary>
    /// Pending is the default value, so a step that was never set reads as not started.
    /// </summary>
    Pending,
    Running,
    Done,
}

/// <summary>
/// Exit status for a task reported in a progress card.
/// </summary>
public enum CallTaskState
{
    /// <summary>The task is still running.</summary>
    Working,

    /// <summary>The task finished.</summary>
    Done,

    /// <summary>The task finished with an error.</summary>
    Error,
}
