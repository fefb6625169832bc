namespace EllaRa.Core.LocalHost;

/// <summary>
/// Where the decision to give the cowork full access to this computer is stored. The consent gate
/// answers "may it act at all"; this answers how far it may reach once it does.
/// </summary>
public interface ILocalFullAccessPreference
{
    /// <summary>True if the person declined full access for themselves.</summary>
    bool OptedOut { get; set; }
}

/// <summary>For the tests.</summary>
public sealed class InMemoryFullAccessPreference : ILocalFullAccessPreference
{
    /// <summary>
    /// Defaults to false. With the consent gate open, PermissionFor therefore gives
    /// DangerFullAccess until this is set.
    /// </summary>
    public bool OptedOut { get; set; }
}

/// <summary>
/// Which permission tier the connection presents, derived in one place so the answer cannot drift
/// between the hands and the two boundaries that enforce it.
/// </summary>
public static class LocalFullAccess
{
    /// <remarks>
    /// Two conditions, both required:
    /// <list type="bullet">
    /// <item>the consent gate permits control of the computer at all — full access rides on that
    /// permission, it is not independent of it;</item>
    /// <item>the person has not opted out.</item>
    /// </list>
    /// </remarks>
    public static LocalPermission PermissionFor(bool toolsEnabled, bool optedOut)
        => toolsEnabled && !optedOut ? LocalPermission.DangerFullAccess : LocalPermission.WorkspaceWrite;

    /// <summary>
    /// Re-derives the live permission. Call it when the gate changes and when the opt-out does.
    /// </summary>
    public static void Apply(LocalHandsState state, bool toolsEnabled, ILocalFullAccessPreference preference)
        => state.Permission = PermissionFor(toolsEnabled, preference.OptedOut);
}
