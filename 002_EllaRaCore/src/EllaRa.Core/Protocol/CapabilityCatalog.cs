using System;
using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

/// <summary>
/// A single proxy credential a capability / skill needs set on the server.
/// Mirrors catalog-bundle.json .capabilities[].inputs[] (and skills[].inputs[]).
/// When Required is true and the value is absent, the agent runner / skill-script
/// runner cannot resolve $VAR.
/// </summary>
/// <param name="Name">Credential variable name, e.g. "FIGMA_TOKEN"</param>
/// <param name="Title">Human-facing title</param>
/// <param name="Description">Human-facing description</param>
/// <param name="Required">True if $VAR cannot resolve without it</param>
/// <param name="Secret">True if the value is a secret (never echoed back)</param>
/// <param name="HelpUrl">Optional "where do I get this" URL</param>
public sealed record CapabilityInput(
    string Name,
    string Title,
    string Description,
    bool Required,
    bool Secret,
    string? HelpUrl = null);

/// <summary>
/// A capability's MCP OAuth authorization state, aggregated server-side
/// (pending | expired | ok | unknown). The app drives the token-wall notice +
/// Authorize button off Status / Url.
/// </summary>
/// <param name="Status">pending | expired | ok | unknown</param>
/// <param name="Url">Provider OAuth url to open &amp; authorize (pending/expired)</param>
/// <param name="Reason">Server-provided reason string, optional</param>
public sealed record CapabilityAuthState(
    string Status,
    string? Url,
    string? Reason)
{
    /// <summary>True when the user must open the provider page to authorize.</summary>
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when an existing authorization has expired and needs re-auth.</summary>
    public bool IsExpired => string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when authorization is healthy (no action needed).</summary>
    public bool IsOk => string.Equals(Status, "ok", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the UI should show the "Authorize" call-to-action.</summary>
    public bool NeedsBrowser => IsPending || IsExpired;
}

public sealed record CapabilityItem(
    string Key,
    string Name,
    string Summary,
    string Kind,
    string Source,
    string Auth,
    string Icon,
    string? DocUrl,
    bool Installable,
    bool Installed,
    bool Enabled,
    string? InstalledAt)
{
    public bool IsMcp => string.Equals(Kind, "mcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Declared env inputs for this capability (MCP and Skill). Empty when none.</summary>
    public IReadOnlyList<CapabilityInput> Inputs { get; init; } = Array.Empty<CapabilityInput>();

    /// <summary>
    /// Names of inputs the server reports as already set (value absent from the
    /// wire; we only see the flag).
    /// </summary>
    public IReadOnlyList<string> InputsSet { get; set; } = Array.Empty<string>();

    /// <summary>
    /// True when this capability declares OAuth / token-wall auth. The app then
    /// treats it as an OAuth connection rather than as inputs to enter
    /// (classification trust stays server-side; this drives UX only).
    /// </summary>
    public bool Oauth { get; init; }

    /// <summary>
    /// OAuth / MCP authorization state for this capability, or null when the
    /// server carries none. The app renders the token-wall notice + Authorize
    /// button from Status / Url / Reason.
    /// </summary>
    public CapabilityAuthState? AuthState { get; init; }

    /// <summary>
    /// True when this entry is a Skill (instructions the Agent reads + optional CLI),
    /// discriminated from MCP by catalog{kind:"skill"}. Classification trust stays
    /// server-side, this only drives UX.
    /// </summary>
    public bool IsSkill => string.Equals(Kind, "skill", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the entry has been created by the current user (UI favors these).</summary>
    public bool Mine { get; init; }
}
