namespace EllaRa.Core.Protocol;

/// <summary>An agent the caller (or a share/owner invite of theirs) touches (C.9.1) — the platform
/// half, so the console can label the ones it has an invitation for.</summary>
public sealed record WebFoundAgent(string AgentId, string Name, string State);
