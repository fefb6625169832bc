/*
 * Turns JSON wire records for shared Bot templates into immutable records, replacing missing or
 * unexpected fields with defaults instead of failing. BotTemplateShareCard.Parse checks the id
 * prefix and agent id, maps status and millisecond timestamps, and keeps the raw preview object as
 * a JSON string. The Preview property re-parses that string through BotTemplatePreview.Parse on
 * each access. That parser builds skill and routine items through ParseItems and reads name lists
 * through ServerEventParser.ParseNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// A Bot template sharing record. `Id` is a `bt_` id.
/// </summary>
public sealed record BotTemplateShareCard(
    string Id,
    string AgentId,
    string AgentName,
    string Name,
    string Summary,
    string Category,
    string Visibility,
    BotTemplateShareStatus Status,
    string? TemplateId,
    int Version,
    string? ShareUrl,
    string Note,
    DateTimeOffset CreatedAt)
{
    /// <summary>Whether an id looks like a Bot template share.</summary>
    public static bool IsCardId(string? id) => id is not null && id.StartsWith("bt_", StringComparison.Ordinal);

    /// <summary>
    /// Parse only ever stores "public" or "team" here; the comparison is ordinal, so a directly
    /// constructed record with "Public" counts as team.
    /// </summary>
    public bool IsPublic => string.Equals(Visibility, "public", StringComparison.Ordinal);

    /// <summary>Display label for the share scope.</summary>
    public string ScopeLabel => IsPublic ? "公开" : "团队";

    /// <summary>Revision of the share record.</summary>
    public int Rev { get; init; } = 1;

    /// <summary>
    /// Parse copies CreatedAt here when updated_at is missing or not positive; a record built
    /// without this initializer keeps default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Holds the preview object serialized back to text; it is null when the field is absent or not
    /// a JSON object, which makes Preview null too.
    /// </summary>
    public string? PreviewJson { get; init; }

    /// <summary>Full preview decoded from <see cref="PreviewJson"/>.</summary>
    public BotTemplatePreview? Preview => BotTemplatePreview.Parse(PreviewJson);

    /// <summary>Parses the wire shape of a share record.</summary>
    public static BotTemplateShareCard? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var root = Json.Dictionary(json);
        if (root is null) return null;

        var id = Json.String(root["id"])?.Trim() ?? string.Empty;
        var agentId = Json.String(root["agent_id"])?.Trim() ?? string.Empty;
        // Ids are trimmed before the prefix check, so " bt_7 " is accepted as "bt_7", while a
        // blank agent id rejects the whole record.
        if (!IsCardId(id) || agentId.Length == 0) return null;

        // Only the exact lowercase strings match; anything else, including a missing status or
        // "Published", becomes Draft.
        var status = Json.String(root["status"]) switch
        {
            "published" => BotTemplateShareStatus.Published,
            "deleted" => BotTemplateShareStatus.Deleted,
            _ => BotTemplateShareStatus.Draft,
        };

        // A missing or zero timestamp falls back to the epoch, so the card
        // is still identifiable and manageable instead of being dropped.
        var createdMilliseconds = Json.Long(root["created_at"]);
        var createdAt = createdMilliseconds is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(createdMilliseconds.Value)
            : DateTimeOffset.UnixEpoch;

        var card = new BotTemplateShareCard(
            id,
            agentId,
            AgentName: Json.String(root["agent_name"]) ?? string.Empty,
            Name: Json.String(root["name"]) ?? string.Empty,
            Summary: Json.String(root["summary"]) ?? string.Empty,
            Category: Json.String(root["category"]) ?? "PERSONAL",
            Visibility: Json.String(root["visibility"]) == "public" ? "public" : "team",
            status,
            TemplateId: Json.String(root["template_id"]) is { Length: > 0 } templateId ? templateId : null,
            Version: Json.Int(root["version"]) ?? 0,
            ShareUrl: Json.String(root["share_url"]) is { Length: > 0 } url ? url : null,
            Note: Json.String(root["note"]) ?? string.Empty,
            CreatedAt: createdAt)
        {
            // A zero, negative or missing rev becomes 1, so -3 yields 1.
            Rev = Json.Int(root["rev"]) is > 0 and var rev ? rev : 1,
            UpdatedAt = Json.Long(root["updated_at"]) is > 0 and var updated
                ? DateTimeOffset.FromUnixTimeMilliseconds(updated)
                : createdAt,
            PreviewJson = root["preview"] is JsonObject preview ? preview.ToJsonString() : null,
        };

        return card;
    }
}

/// <summary>Digest of a Bot definition, for previews.</summary>
public sealed record BotTemplatePreview(
    string Instructions,
    IReadOnlyList<BotTemplatePreviewItem> Skills,
    IReadOnlyList<BotTemplatePreviewItem> Routines,
    IReadOnlyList<string> Integrations,
    IReadOnlyList<string> Memory,
    int MemoryCount)
{
    public static BotTemplatePreview? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var root = Json.Dictionary(json);
        if (root is null) return null;

        var memory = ServerEventParser.ParseNames(root["memory"]);
        // memory_count is used only when it is non-negative and at least the number of listed
        // names: with 2 names, a count of 5 gives 5, while a count of 1 gives 2.
        var memoryCount = Json.Int(root["memory_count"]) is >= 0 and var n && n >= memory.Count ? n : memory.Count;

        return new BotTemplatePreview(
            Instructions: Json.String(root["instructions"]) ?? string.Empty,
            Skills: ParseItems(root["skills"]),
            Routines: ParseItems(root["routines"]),
            Integrations: ServerEventParser.ParseNames(root["integrations"]),
            Memory: memory,
            MemoryCount: memoryCount);
    }

    /// <summary>
    /// A non-array node yields an empty list. Non-object entries and entries whose trimmed name is
    /// empty are skipped, and description and cron are trimmed, defaulting to empty.
    /// </summary>
    internal static List<BotTemplatePreviewItem> ParseItems(JsonNode? node)
    {
        var items = new List<BotTemplatePreviewItem>();
        if (node is not JsonArray array) return items;
        foreach (var entry in array.OfType<JsonObject>())
        {
            var name = Json.String(entry["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) continue;
            items.Add(new BotTemplatePreviewItem(
                Name: name,
                Description: Json.String(entry["description"])?.Trim() ?? string.Empty,
                Cron: Json.String(entry["cron"])?.Trim() ?? string.Empty));
        }
        return items;
    }
}

public sealed record BotTemplatePreviewItem(string Name, string Description, string Cron);
