namespace EllaRa.Core.Update;

/// <summary>
/// When an update found by an automatic check may interrupt the user.
/// </summary>
public static class UpdatePromptPolicy
{
    /// <summary>
    /// Whether an automatic check may prompt. Every condition is a reason to stay silent.
    /// </summary>
    /// <param name="autoPrompt">The user has background checks enabled.</param>
    /// <param name="snoozed">This exact release has been dismissed within the snooze window.</param>
    /// <param name="prompting">The prompt window is already on screen.</param>
    public static bool ShouldPrompt(bool autoPrompt, bool snoozed, bool prompting) =>
        autoPrompt && !snoozed && !prompting;
}
