namespace EllaRa.Core.Protocol;

/// <summary>The endpoint this client reached at login.</summary>
/// <param name="Url">Endpoint address.</param>
/// <param name="ProtocolName">Protocol name reported for the endpoint.</param>
public sealed record ClientEndpoint(Uri Url, string ProtocolName)
{
    // 旧快照里没记协议名时按登录解析的默认值处理。
    public const string LegacyProtocol = EllaRaApi.ExpectedProtocol;
}
