namespace EllaRa.Core.Capabilities;

/// <summary>Credential setup disclosed before a skill or Bot template adds its capability.</summary>
public enum CapabilityNeedKind
{
    /// <summary>
    /// Auth is an authorization step and Inputs is a set of entered values.
    /// </summary>
    Auth,
    Inputs,
}
