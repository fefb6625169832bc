namespace EllaRa.Core.Update;

/// <summary>
/// The states the host walks through once the installer has been started.
/// </summary>
public enum HandoffStage
{
    /// <summary>The installer is running and the relaunched instance has not shown yet.</summary>
    Installing,
    /// <summary>The installer has exited; waiting for the relaunched instance to show.</summary>
    Relaunching,
    /// <summary>The install finished; the overlay is fading.</summary>
    Done,
    /// <summary>The installer ended or timed out without the new version appearing.</summary>
    Failed,
    /// <summary>The downloaded installer is being checked before it is started.</summary>
    Validating
}

/// <summary>What applying a stage asks the shell to do with the overlay.</summary>
public enum HandoffAction
{
    /// <summary>Leave it alone.</summary>
    None,
    /// <summary>The new instance never came, so step in to start the installed app.</summary>
    LaunchApp,
    /// <summary>The result has been on screen long enough; fade the overlay out.</summary>
    Dismiss
}

/// <summary>
/// The install-and-relaunch lifecycle, separated from the timer that walks it.
/// </summary>
public static class UpdateHandoffPolicy
{
    /// <summary>How long the installer may run before the handoff gives up on it.</summary>
    public static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>How long to sit in "Relaunching" waiting for the new instance before giving up.</summary>
    public static readonly TimeSpan RelaunchGrace = TimeSpan.FromSeconds(12);

    /// <summary>How long to leave the success checkmark before the overlay fades.</summary>
    public static readonly TimeSpan DoneLinger = TimeSpan.FromMilliseconds(450);

    /// <summary>How long to leave a failure result on screen.</summary>
    public static readonly TimeSpan FailedLinger = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Returns the stage to move to and what the shell should do entering it.
    /// </summary>
    /// <param name="stage">The current stage.</param>
    public static (HandoffStage Stage, HandoffAction Action) Next(
        HandoffStage stage, bool installerAlive, bool newInstanceSeen, TimeSpan elapsedInStage) =>
        stage switch
        {
            HandoffStage.Installing => newInstanceSeen
                ? (HandoffStage.Done, HandoffAction.None)
                : installerAlive
                    ? elapsedInStage < InstallTimeout
                        ? (HandoffStage.Installing, HandoffAction.None)
                        : (HandoffStage.Failed, HandoffAction.LaunchApp)   // safety net
                    : (HandoffStage.Relaunching, HandoffAction.None),      // start the grace period

            HandoffStage.Relaunching => newInstanceSeen
                ? (HandoffStage.Done, HandoffAction.None)
                : elapsedInStage < RelaunchGrace
                    ? (HandoffStage.Relaunching, HandoffAction.None)
                    : (HandoffStage.Failed, HandoffAction.LaunchApp),          // relaunch lost

            HandoffStage.Done =>
                (HandoffStage.Done, elapsedInStage >= DoneLinger ? HandoffAction.Dismiss : HandoffAction.None),

            // Failed and anything unexpected are not-yet-dismissed terminal states: linger, then get out of the way.
            _ => (HandoffStage.Failed, elapsedInStage >= FailedLinger ? HandoffAction.Dismiss : HandoffAction.None),
        };
}
