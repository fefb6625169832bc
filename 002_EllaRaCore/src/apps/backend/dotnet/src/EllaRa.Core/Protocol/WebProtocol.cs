using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

public sealed record WebFound(
    long UserId,
    string Username,
    IReadOnlyList<WebFoundAgent> Agents);

public sealed record WebFoundAgent(string AgentId, IReadOnlyList<string> Capabilities, string Pubkey, DateTimeOffset LastSeen);
