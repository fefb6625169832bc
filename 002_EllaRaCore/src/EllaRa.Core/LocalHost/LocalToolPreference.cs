namespace EllaRa.Core.LocalHost;

/// <summary>
/// Whether the local tools are enabled.
/// </summary>
public interface ILocalToolPreference
{
    /// <summary>
    /// False corresponds to ComputerAuthMode.Off, and every other mode needs it true.
    /// </summary>
    bool ToolsEnabled { get; set; }
}
