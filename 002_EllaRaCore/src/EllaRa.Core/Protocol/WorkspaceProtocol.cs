namespace EllaRa.Core.Protocol;

public sealed record PublicCapabilityItem(
    string Key,
    string Name,
    string Summary,
    string Source,
    string Auth,
    string Icon,
    string DocUrl,
    string Category,
    string Publisher,
    string Aliases,
    string? Review,
    bool Installable,
    string? Reason,
    bool Installed,
    bool Enabled,
    bool Requested)
{
    // ``Source`` disambiguates connector entries from cursor bundles.
    public bool IsCursorBundle => string.Equals(Source, "cursor", StringComparison.OrdinalIgnoreCase);
    public IReadOnlyList<CapabilityInput> Inputs { get; init; } = [];
    public IReadOnlyList<string> InputsSet { get; init; } = [];
    public bool Oauth { get; init; }
    public CapabilityAuthState AuthState { get; init; }

    // ``Review`` is "allowed" / "denied" / null.
    public bool IsAllowed => string.Equals(Review, "allowed", StringComparison.OrdinalIgnoreCase);

    // For shelf bundles: the MCP-server names declared in mcp.json.
    // Empty for connector entries and for skill-only bundles.
    public IReadOnlyList<string> McpServers { get; init; } = [];

    // For shelf bundles: skill slugs under skills/. Empty for connector
    // entries.
    public IReadOnlyList<string> Skills { get; init; } = [];

    // True when the bundle declares MCP servers, or carries no skills at all.
    public bool HasMcp => McpServers.Count > 0 || Skills.Count == 0;
    public bool HasSkills => Skills.Count > 0;

    // SkillHub metadata; non-null for skills served by the hub.
    public SkillHubInfo? Hub { get; init; }
    public bool IsShelfSkill => Hub is not null;
}
