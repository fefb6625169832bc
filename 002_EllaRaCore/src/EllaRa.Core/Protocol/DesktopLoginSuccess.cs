namespace EllaRa.Core.Protocol;

/// <summary>Carries the account/device identity, the agents and the endpoint from a successful desktop login.</summary>
public sealed record DesktopLoginSuccess(
    string Token,
    string DeviceId,
    UserProfile User,
    IReadOnlyList<AgentSummary> Agents,
    ClientEndpoint Client);
