/*
 * Turns JSON responses about shared workspaces into typed records, and copes with missing or
 * wrongly typed fields by using defaults: zero ids, empty strings, empty lists or null. ParsePage
 * handles the main listing and passes its parts to ParseShares, ParseAgents and ParseNode. The
 * other public parsers handle file inspection, the people directory, invites, user lookup and the
 * current user. Mode, status and source strings are limited to a few fixed values, so callers can
 * compare them against literals. Times go through Mtime and ParseTime, which return null for
 * anything they cannot read.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EllaRa.Core.Protocol;

public static class SharedWorkspaceWeb
{
    public static WebSharesPage ParsePage(JsonNode node)
    {
        // A node that is not an object (an array, a plain value or null) is replaced by an empty
        // object. Every field below then reads as absent, and the page comes back with empty lists
        // and false flags instead of throwing.
        var payload = node as JsonObject ?? new JsonObject();
        // BoxAgents passes box: true, which marks every agent in that list as a box whatever its
        // own is_box field says. Entries in nodes that are not JSON objects are dropped.
        return new WebSharesPage
        {
            Shares = ParseShares(payload["shares"]),
            Agents = ParseAgents(payload["agents"]),
            BoxAgents = ParseAgents(payload["boxAgents"], box: true),
            NodeIsBox = Json.Bool(payload["nodeIsBox"]),
            Nodes = (payload["nodes"] as JsonArray)?.OfType<JsonObject>().Select(ParseNode).ToList()
                ?? [],
            Error = Json.String(payload["error"]),
        };
    }

    private static WebNode ParseNode(JsonObject node)
    {
        // A missing id becomes 0 and a missing name becomes empty. Whatever results is also
        // stamped onto every agent in the node.
        var id = Json.Long(node["node_id"]) ?? 0;
        var name = Json.String(node["node_name"]) ?? "";
        var isBox = Json.Bool(node["is_box"]);
        // The with expression overwrites each agent row's own node_id, node_name and is_box, so an
        // agent nested under a node always reports that node's identity.
        IReadOnlyList<WebAgent> agents = ParseAgents(node["agents"])
            .Select(agent => agent with { NodeId = id, NodeName = name, IsBox = isBox })
            .ToList();
        return new(id, name, isBox, ParseShares(node["shares"]), agents);
    }

    public static IReadOnlyList<WebShare> ParseShares(JsonNode? node)
    {
        // Anything other than an array gives an empty list, and elements that are not objects are
        // skipped.
        var array = node as JsonArray;
        return array?.OfType<JsonObject>().Select(ParseShare).ToList() ?? [];
    }

    public static WebShare ParseShare(JsonObject row)
    {
        // Each field falls back on its own, so a partial row still yields a share. Oneway and
        // extras modes become "rw" only on an exact "rw" and are "r" otherwise, while box member
        // modes become "r" only on an exact "r" and are "rw" otherwise. Status is "archived" or
        // else "active", and creation source is "system" or else "account". last_sync_ok may be a
        // JSON boolean (true gives 1, false gives 0) or be read through Json.Int. An absent or
        // null can_edit takes the value of can_manage. Oneway rows with an empty agent are
        // dropped.
        var share = new WebShare
        {
            Id = Json.Long(row["id"]) ?? 0,
            NodeId = Json.Long(row["node_id"]) ?? 0,
            Name = Json.String(row["name"]) ?? "",
            DisplayName = Json.String(row["display_name"]),
            Members = Strings(row["members"]),
            Oneway = (row["oneway"] as JsonArray)?
                .OfType<JsonObject>()
                .Where(item => (Json.String(item["agent"]) ?? "").Length > 0)
                .Select(item => new WebOneway(
                    Json.String(item["agent"]),
                    Json.String(item["mode"]) == "rw" ? "rw" : "r"))
                .ToList()
                ?? [],
            Groups = (row["groups"] as JsonArray)?
                .OfType<JsonObject>()
                .Select(item =>
                {
                    // An empty or missing group leader is stored as null, so a null test is enough
                    // to tell whether a group has a leader.
                    var leader = Json.String(item["leader"]);
                    return new WebShareGroup(
                        Json.String(item["name"]) ?? "",
                        leader is { Length: > 0 } ? leader : null,
                        Strings(item["members"]));
                })
                .ToList()
                ?? [],
            Extras = (row["extras"] as JsonArray)?
                .OfType<JsonObject>()
                .Select(item => new WebShareExtra(
                    Json.String(item["agent"]) ?? "",
                    Json.String(item["group"]) ?? "",
                    Json.String(item["mode"]) == "rw" ? "rw" : "r"))
                .ToList()
                ?? [],
            BoxMembers = (row["box_members"] as JsonArray)?
                .OfType<JsonObject>()
                .Select(item => new WebBoxMember(
                    Json.Long(item["node_id"]) ?? 0,
                    Json.String(item["agent_id"]) ?? "",
                    Json.String(item["mode"]) == "r" ? "r" : "rw"))
                .ToList()
                ?? [],
            BoxLastPullAt = Json.String(row["box_last_pull_at"]),
            Leader = Json.String(row["leader"]) is { Length: > 0 } leader ? leader : null,
            Purpose = Json.String(row["purpose"]),
            Status = Json.String(row["status"]) == "archived" ? "archived" : "active",
            LastSyncAt = Json.String(row["last_sync_at"]),
            LastSyncOk = row["last_sync_ok"] is JsonValue lastOkValue && lastOkValue.TryGetValue<bool>(out var lastOk)
                ? lastOk ? 1 : 0
                : Json.Int(row["last_sync_ok"]),
            LastSyncError = Json.String(row["last_sync_error"]),
            CreatedAt = Json.String(row["created_at"]),
            CanManage = Json.Bool(row["can_manage"]),
            CanEdit = row["can_edit"] is null ? Json.Bool(row["can_manage"]) : Json.Bool(row["can_edit"]),
            CreationSource = Json.String(row["creation_source"]) == "system" ? "system" : "account",
            CreatorUsername = Json.String(row["creator_username"]),
            CreatorName = Json.String(row["creator_name"]),
            SystemForUsername = Json.String(row["system_for_username"]),
            AgentPeople = ParseAgentPeople(row["agent_people"]),
        };
        return share;
    }

    private static IReadOnlyDictionary<string, WebAgentPeople> ParseAgentPeople(JsonNode? node)
    {
        // Ordinal comparison makes agent id keys case-sensitive.
        var output = new Dictionary<string, WebAgentPeople>(StringComparer.Ordinal);
        if (node is not JsonObject root)
        {
            return output;
        }
        foreach (var (agentId, value) in root)
        {
            // Non-object values and empty keys are skipped. An agent with no name uses its id as
            // its display name.
            if (value is not JsonObject agent || agentId.Length <= 0)
            {
                continue;
            }
            output[agentId] = new(
                Json.String(agent["name"]) ?? agentId,
                ParsePeopleRefs(agent["owners"]));
        }
        return output;
    }

    private static IReadOnlyList<WebPersonRef> ParsePeopleRefs(JsonNode? node)
    {
        // The id defaults to 0, so the Where after construction removes rows whose id is missing,
        // zero or negative.
        return node is not JsonArray array
            ? []
            : array.OfType<JsonObject>()
                .Select(item => new WebPersonRef(Json.Long(item["id"]) ?? 0, Json.String(item["name"]) ?? ""))
                .Where(item => item.Id > 0)
                .ToList();
    }

    public static IReadOnlyList<WebDirectoryPerson> ParseDirectory(JsonNode? node)
    {
        // Reads the "people" array of an object payload. People whose id ends up 0 or below are
        // removed at the end, after each entry has been fully built.
        return (node as JsonObject)?["people"] is not JsonArray array
            ? []
            : array.OfType<JsonObject>()
                .Select(item =>
                {
                    var id = Json.Long(item["id"]) ?? 0;
                    var username = Json.String(item["username"]) ?? "";
                    // The display name falls back to the username when it is empty or missing. An
                    // empty department becomes null, as an empty email does below.
                    var name = Json.String(item["name"]) is { Length: > 0 } text ? text : Json.String(item["username"]) ?? "";
                    var department = Json.String(item["department"]) is { Length: > 0 } dept ? dept : (string?)null;
                    // Agent rows without an agent_id are dropped before any field is read, so id
                    // is never empty inside the Select.
                    var agents = item["agents"] is JsonArray agentArray
                        ? agentArray.OfType<JsonObject>()
                            .Where(agent => (Json.String(agent["agent_id"]) ?? "").Length > 0)
                            .Select(agent =>
                            {
                                var id = Json.String(agent["agent_id"]);
                                // An agent with an empty or missing name is shown by its agent_id.
                                var name = Json.String(agent["name"]) is { Length: > 0 } text ? text : Json.String(agent["agent_id"]);
                                var title = Json.String(agent["title"]) ?? "";
                                var state = Json.String(agent["state"]);
                                // Only the states "member" and "pending" are kept as given. Any
                                // other value, including a missing one, is reported as
                                // "available"; for example, "declined" becomes "available".
                                var active = state is "member" or "pending";
                                return new WebDirectoryAgent(
                                    id,
                                    name,
                                    title,
                                    active ? Json.String(agent["state"]) : "available",
                                    ParsePeopleRefs(agent["owners"]));
                            })
                            .ToList()
                        : [];
                    var email = Json.String(item["email"]) is { Length: > 0 } emailText
                        ? emailText
                        : (string?)null;
                    return new WebDirectoryPerson(id, username, name, department, agents, email);
                })
                .Where(person => person.Id > 0)
                .ToList();
    }

    /// <summary>
    /// Rows without an agent_id are skipped, and status defaults to "active". node_id and node_name
    /// may stay null here. is_box is true when either the box argument or the row's own flag is
    /// set.
    /// </summary>
    public static IReadOnlyList<WebAgent> ParseAgents(JsonNode? node, bool box = false) =>
        node is not JsonArray array
            ? []
            : array.OfType<JsonObject>()
                .Where(item => (Json.String(item["agent_id"]) ?? "").Length > 0)
                .Select(item =>
                {
                    return new WebAgent(
                        Json.String(item["agent_id"]),
                        Json.String(item["name"]),
                        Json.String(item["status"]) ?? "active",
                        Json.Long(item["node_id"]),
                        Json.String(item["node_name"]),
                        box || Json.Bool(item["is_box"]));
                })
                .ToList();

    public static WebInspect ParseInspect(JsonNode node)
    {
        // Uses the same empty-object fallback as ParsePage, so a malformed payload reads as Ok
        // false with empty file lists.
        var payload = node as JsonObject ?? new JsonObject();
        return new(
            Ok: Json.Bool(payload["ok"]),
            Error: Json.String(payload["error"]),
            Files: ParseFiles(payload["files"]),
            Recent: ParseFiles(payload["recent"]),
            Truncated: Json.Bool(payload["truncated"]));
    }

    /// <summary>
    /// A missing path becomes empty and a missing size becomes 0. The time may be null when Mtime
    /// cannot read it.
    /// </summary>
    private static IReadOnlyList<WebInspectFile> ParseFiles(JsonNode? node)
    {
        return node is not JsonArray array
            ? []
            : array.OfType<JsonObject>()
                .Select(item => new WebInspectFile(
                    Json.String(item["path"]) ?? "",
                    Json.Long(item["size"]) ?? 0,
                    Mtime(item["mtime"]),
                    Json.Bool(item["dir"])))
                .ToList();
    }

    public static DateTimeOffset? Mtime(JsonNode? node)
    {
        // Numeric values are read as Unix seconds that may have a fraction and are converted to
        // milliseconds. For example, 1700000000.5 becomes 1700000000500 ms. Values outside the
        // DateTimeOffset range throw ArgumentOutOfRangeException, which is turned into null.
        if (node is JsonValue value)
        {
            if (value.TryGetValue<double>(out var number))
            {
                try
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds((long)(number * 1000));
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
            if (value.TryGetValue<long>(out var seconds))
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
            }
            // A string value is passed to ParseTime. Other JSON kinds, such as booleans, fall
            // through to null.
            if (value.TryGetValue<string>(out var text))
            {
                return ParseTime(text);
            }
        }
        return null;
    }

    public static DateTimeOffset? ParseTime(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var normalized = text.Trim();
        // Matches the space-separated "yyyy-MM-dd HH:mm:ss" layout, with an optional fraction and
        // no zone. Such text is treated as UTC, so "10:00:00" comes back as 10:00:00 +00:00.
        if (Regex.IsMatch(normalized, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d+)?$"))
        {
            if (!DateTime.TryParse(
                normalized,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var local))
            {
                return null;
            }
            return new DateTimeOffset(local, TimeSpan.Zero);
        }
        // Other text, such as ISO 8601 with an offset, keeps its own offset. Text without an
        // offset is assumed to be UTC, and unreadable text gives null.
        return DateTimeOffset.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    public static WebOwnerInvites ParseOwnerInvites(JsonNode? node)
    {
        // A non-object payload gives two empty lists instead of null.
        var payload = node as JsonObject ?? new JsonObject();
        return new(
            ParseOwnerInviteRows(payload["pending"]),
            ParseOwnerInviteRows(payload["joined"]));
    }

    /// <summary>
    /// The mode is "r" only on an exact "r" and is "rw" otherwise. A missing id or share_id becomes
    /// 0.
    /// </summary>
    private static IReadOnlyList<WebOwnerInvite> ParseOwnerInviteRows(JsonNode? node) =>
        node is not JsonArray array
            ? []
            : array.OfType<JsonObject>()
                .Select(item => new WebOwnerInvite(
                    Json.Long(item["id"]) ?? 0,
                    Json.Long(item["share_id"]) ?? 0,
                    Json.String(item["agent_id"]) ?? "",
                    Json.String(item["agent_name"]),
                    Json.String(item["share_display_name"]),
                    Json.String(item["share_name"]) ?? "",
                    Json.String(item["invited_by_username"]),
                    Json.String(item["mode"]) == "r" ? "r" : "rw",
                    Json.String(item["invited_by_name"])))
                .ToList();

    /// <summary>
    /// A missing or non-array invites field gives an empty list. A missing status defaults to
    /// "pending" and the mode defaults to "rw".
    /// </summary>
    public static IReadOnlyList<WebShareInvite> ParseShareInvites(JsonNode node) =>
        ((node as JsonObject)?["invites"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(item => new WebShareInvite(
                Json.Long(item["id"]) ?? 0,
                Json.String(item["agent_id"]) ?? "",
                Json.String(item["agent_name"]),
                Json.String(item["owner_username"]),
                Json.String(item["mode"]) == "r" ? "r" : "rw",
                Json.String(item["created_at"]),
                Json.String(item["owner_name"]),
                Json.String(item["invited_by_name"]),
                Json.String(item["status"]) ?? "pending",
                Json.String(item["decided_at"])))
            .ToList()
        ?? [];

    public static WebFound? ParseFound(JsonNode node)
    {
        // Returns null when there is no user object. This lets callers tell "no such user" apart
        // from a user who has no agents.
        if (node is not JsonObject payload
            || payload["user"] is not JsonObject user)
        {
            return null;
        }
        // An agent's name falls back to its agent_id and then to empty. A missing state is read as
        // "available".
        return new WebFound(
            Json.Long(user["id"]) ?? 0,
            Json.String(user["username"]) ?? "",
            (payload["agents"] as JsonArray)?
                .OfType<JsonObject>()
                .Select(item => new WebFoundAgent(
                    Json.String(item["agent_id"]) ?? "",
                    Json.String(item["name"]) ?? Json.String(item["agent_id"]) ?? "",
                    Json.String(item["state"]) ?? "available"))
                .ToList()
                ?? []);
    }

    public static string? ParseRole(JsonNode? node)
    {
        // Returns the role as it stands, even when empty. ParseMe below instead needs a non-empty
        // role before it builds a result.
        return (node as JsonObject)?["user"] is JsonObject user
            ? Json.String(user["role"])
            : null;
    }

    public static WebMe? ParseMe(JsonNode? node)
    {
        // A user without a non-empty role gives null, even when the id and username are present.
        return (node as JsonObject)?["user"] is JsonObject user
            && Json.String(user["role"]) is { Length: > 0 } role
                ? new WebMe(
                    Json.Long(user["id"]) ?? 0,
                    Json.String(user["username"]) ?? "",
                    role)
                : null;
    }

    /// <summary>
    /// Each element is read with Json.String, and null or empty results are dropped, so the list
    /// holds only non-empty strings.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonNode? node) =>
        node is JsonArray array
            ? [.. array.Select(Json.String).Where(text => !string.IsNullOrEmpty(text)).Select(text => text!)]
            : [];
}
