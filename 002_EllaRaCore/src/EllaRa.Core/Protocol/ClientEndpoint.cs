namespace EllaRa.Core.Protocol;

/// <summary>The endpoint this client reached at login.</summary>
/// <param name="Url">Endpoint address.</param>
/// <param name="ProtocolName">Protocol name reported for the endpoint.</param>
public sealed record ClientEndpoint(Uri Url, string ProtocolName);
