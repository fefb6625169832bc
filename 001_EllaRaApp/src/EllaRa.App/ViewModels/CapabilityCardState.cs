/*
 * Names the five phases a capability card can show: idle, waiting, timed out, busy or failed.
 */
namespace EllaRa.App.ViewModels;

public enum CapabilityCardPhase
{
    Idle,
    Waiting,
    Timeout,
    Busy,
    Failed,
}
