/*
 * Models a credential request card shown in chat. Parse reads a JSON body into this record,
 * accepting snake_case or camelCase names for several fields, and ToJson writes it back in
 * snake_case with the same mode and status strings, so a card whose status is changed through
 * WithStatus can be stored again as message text. EffectiveStatus reports a pending card as
 * Expired once its deadline passes, without changing the stored Status.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public enum CredentialMode
{
    Auth,
    Inputs,
    Install
}

public enum CredentialStatus
{
    Pending,
    Authorized,
    Saved,
    Installed,
    Cancelled,
    Expired
}

public sealed record CredentialCard(
    string Id,
    string AgentId,
    string Key,
    string Name,
    string Summary,
    string? Icon,
    CredentialMode Mode,
    bool AuthExpired,
    IReadOnlyList<CapabilityInput> Inputs,
    string? AuthUrl,
    string? AuthReason,
    string Note,
    CredentialStatus Status,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// The "cr_" prefix check is ordinal, so it is case-sensitive, and a null id returns false.
    /// </summary>
    public static bool IsCredentialId(string? id) => id is not null && id.StartsWith("cr_", StringComparison.Ordinal);

    /// <summary>The wire status, except a pending card past its deadline reads as
    /// expired.</summary>
    public CredentialStatus EffectiveStatus(DateTimeOffset now) =>
        Status == CredentialStatus.Pending && ExpiresAt is { } expiresAt && expiresAt <= now
            ? CredentialStatus.Expired
            : Status;

    public bool IsPending(DateTimeOffset now) => EffectiveStatus(now) == CredentialStatus.Pending;

    /// <summary>
    /// Only the three success statuses count as settled; Pending, Cancelled and Expired do not.
    /// </summary>
    public static bool IsSettled(CredentialStatus status) =>
        status is CredentialStatus.Authorized or CredentialStatus.Saved or CredentialStatus.Installed;

    public static CredentialCard? Parse(string? json)
    {
        // Parse returns null for blank input, for input that does not yield a dictionary, and for
        // a missing or empty id or key; the key is trimmed before that check but the id is not.
        if (string.IsNullOrWhiteSpace(json)) return null;
        var root = Json.Dictionary(json);
        if (root is null) return null;
        var id = Json.String(root["id"]) ?? string.Empty;
        var key = Json.String(root["key"])?.Trim() ?? string.Empty;
        if (id.Length == 0 || key.Length == 0) return null;
        // An absent name, or one that is empty after trimming, falls back to the key.
        var rawName = Json.String(root["name"])?.Trim();
        // The snake_case name wins, and the camelCase name is read only when the snake_case node
        // is null.
        var expiresAt = Json.Long(root["expires_at"] ?? root["expiresAt"]);
        var icon = Json.String(root["icon"]);
        return new CredentialCard(
            Id: id,
            AgentId: Json.String(root["agent_id"] ?? root["agentId"]) ?? string.Empty,
            Key: key,
            Name: string.IsNullOrEmpty(rawName) ? key : rawName,
            Summary: Json.String(root["summary"])?.Trim() ?? string.Empty,
            Icon: string.IsNullOrWhiteSpace(icon) ? null : icon,
            Mode: ParseMode(Json.String(root["mode"])),
            AuthExpired: Json.Bool(root["expired"]),
            Inputs: ServerEventParser.ParseInputs(root["inputs"]),
            AuthUrl: Json.String(root["auth_url"] ?? root["authUrl"]),
            AuthReason: Json.String(root["auth_reason"] ?? root["authReason"]),
            Note: Json.String(root["note"])?.Trim() ?? string.Empty,
            Status: ParseStatus(Json.String(root["status"])),
            ExpiresAt: expiresAt is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(expiresAt.Value) : null);
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, and any unknown or missing mode falls back
    /// to Auth.
    /// </summary>
    public static CredentialMode ParseMode(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "inputs" => CredentialMode.Inputs,
        "install" => CredentialMode.Install,
        _ => CredentialMode.Auth
    };

    public static string Wire(CredentialMode mode) => mode switch
    {
        CredentialMode.Inputs => "inputs",
        CredentialMode.Install => "install",
        _ => "auth"
    };

    /// <summary>
    /// Both spellings of cancelled are accepted, and any unrecognised or missing status reads as
    /// Pending.
    /// </summary>
    public static CredentialStatus ParseStatus(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "authorized" => CredentialStatus.Authorized,
        "saved" => CredentialStatus.Saved,
        "installed" => CredentialStatus.Installed,
        "cancelled" or "canceled" => CredentialStatus.Cancelled,
        "expired" => CredentialStatus.Expired,
        _ => CredentialStatus.Pending
    };

    /// <summary>
    /// Each status is written in a spelling ParseStatus accepts, so a card survives ToJson followed
    /// by Parse unchanged in status.
    /// </summary>
    public static string Wire(CredentialStatus status) => status switch
    {
        CredentialStatus.Authorized => "authorized",
        CredentialStatus.Saved => "saved",
        CredentialStatus.Installed => "installed",
        CredentialStatus.Cancelled => "cancelled",
        CredentialStatus.Expired => "expired",
        _ => "pending"
    };

    /// <summary>
    /// The with-expression copies every other field unchanged.
    /// </summary>
    public CredentialCard WithStatus(CredentialStatus status) => this with { Status = status };

    public string ToJson()
    {
        var inputs = new JsonArray();
        foreach (var input in Inputs)
        {
            var entry = new JsonObject
            {
                ["name"] = input.Name,
                ["title"] = input.Title,
                ["description"] = input.Description,
                ["required"] = input.Required,
                ["secret"] = input.Secret
            };
            // help_url is left out entirely when it is null rather than written as null.
            if (input.HelpUrl is not null) entry["help_url"] = input.HelpUrl;
            inputs.Add(entry);
        }

        // A missing deadline is written as expires_at 0, which Parse turns back into null because
        // only positive values become a deadline.
        var node = new JsonObject
        {
            ["id"] = Id,
            ["agent_id"] = AgentId,
            ["key"] = Key,
            ["name"] = Name,
            ["summary"] = Summary,
            ["icon"] = Icon,
            ["mode"] = Wire(Mode),
            ["inputs"] = inputs,
            ["auth_url"] = AuthUrl,
            ["auth_reason"] = AuthReason,
            ["note"] = Note,
            ["status"] = Wire(Status),
            ["expires_at"] = ExpiresAt?.ToUnixTimeMilliseconds() ?? 0
        };
        // The expired flag is written only when true.
        if (AuthExpired) node["expired"] = true;
        return node.ToJsonString();
    }
}
