/*
 * Turns a JSON bot draft payload into an immutable record and builds a recipe object for
 * publishing from the user's selections. Parse reads the payload, fills gaps with empty strings or
 * lists, and keeps the raw recipe object in Recipe. BuildRecipe later deep-clones that stored
 * recipe. It overwrites the editable sections with the chosen instructions and memory, and filters
 * skills, routines and integrations down to the chosen names.
 */
namespace EllaRa.Core.App;

using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

/// <summary>
/// Recipe keeps the payload's recipe object as received; the skill, routine and memory lists are
/// read from it, and BuildRecipe works from it, not from those lists.
/// </summary>
public sealed record BotTemplateDraft(string AgentId, string AgentName,
    string Name, string Summary, string Category, string Visibility,
    string Instructions, IReadOnlyList<string> MemoryItems,
    IReadOnlyList<BotDraftSkill> Skills, IReadOnlyList<BotRoutine> Routines,
    IReadOnlyList<string> Integrations, IReadOnlyList<string> Warnings,
    IReadOnlyList<BotDraftExisting> Existing, JsonObject Recipe)
{
    public bool Assistant { get; init; }

    public string CardId { get; init; }

    public bool Refine { get; init; }

    /// <summary>The assistant's conversational reply attached to `bot_draft`; empty for
    /// deterministic drafts (catalog or hand edit).</summary>
    public string AssistantNote { get; init; } = string.Empty;

    /// <summary>
    /// Returns null only when the node is not a JSON object; a missing or non-object recipe becomes
    /// an empty object, so every recipe-derived list comes out empty.
    /// </summary>
    public static BotTemplateDraft? Parse(string agentId, JsonNode node)
    {
        if (node is not JsonObject draft) return null;
        var recipe = draft["recipe"] as JsonObject ?? new JsonObject();
        var skills = new List<BotDraftSkill>();
        if (recipe["skills"] is JsonArray draftSkills)
        {
            foreach (var entry in draftSkills.OfType<JsonObject>())
            {
                // Entries whose name is missing or blank after trimming are skipped; HasBody is
                // true only when the body has non-whitespace text, so a body of "  " gives false.
                var skillName = Json.String(entry["name"])?.Trim();
                if (string.IsNullOrEmpty(skillName)) continue;
                skills.Add(new BotDraftSkill(skillName,
                    Json.String(entry["description"]) ?? string.Empty,
                    (Json.String(entry["body"]) ?? string.Empty).Trim().Length > 0));
            }
        }
        var routines = new List<BotRoutine>();
        if (recipe["routines"] is JsonArray draftRoutines)
        {
            foreach (var entry in draftRoutines.OfType<JsonObject>())
            {
                var entryName = Json.String(entry["name"])?.Trim();
                if (string.IsNullOrEmpty(entryName)) continue;
                routines.Add(new BotRoutine(entryName, Json.String(entry["cron"]) ?? string.Empty,
                    Json.String(entry["description"]) ?? string.Empty));
            }
        }
        var existing = new List<BotDraftExisting>();
        if (draft["existing"] is JsonArray priorTemplates)
        {
            foreach (var entry in priorTemplates.OfType<JsonObject>())
            {
                var id = Json.String(entry["id"])?.Trim();
                if (string.IsNullOrEmpty(id)) continue;
                // A missing version becomes 0, and any visibility other than exactly "team"
                // becomes "public".
                existing.Add(new BotDraftExisting(id, Json.String(entry["name"]) ?? string.Empty,
                    Json.Int(entry["version"]) ?? 0,
                    Json.String(entry["visibility"]) == "team" ? "team" : "public",
                    Json.String(entry["share_url"])));
            }
        }
        var agent = draft["agent"] as JsonObject;
        var resolvedAgentId = Json.String(agent?["id"])?.Trim();

        return new BotTemplateDraft(
            string.IsNullOrEmpty(resolvedAgentId) ? agentId ?? string.Empty : resolvedAgentId,
            Json.String(agent?["name"]) ?? string.Empty,
            Json.String(draft["name"]) ?? string.Empty,
            Json.String(draft["summary"]) ?? string.Empty,
            Json.String(draft["category"]) ?? string.Empty,
            Json.String(draft["visibility"]) == "public" ? "public" : "team",
            Json.String(recipe["instructions"]) ?? string.Empty,
            ServerEventParser.ParseNames(recipe["memory"]),
            skills, routines,
            ServerEventParser.ParseNames(recipe["integrations"]),
            ServerEventParser.ParseNames(draft["warnings"]),
            existing, recipe)
        {
            AssistantNote = Json.String(draft["assistant_note"])?.Trim() ?? string.Empty
        };
    }

    /// Deep clone of <c>recipe</c> with instructions/memory/skills/routines/integrations replaced,
    /// so the engine's client-assembled <c>bot_create</c> publishes exactly this draft.
    public JsonObject BuildRecipe(string instructions, IEnumerable<string> memoryItems,
        IEnumerable<string> skillNames, IEnumerable<string> routineNames, IEnumerable<string> integrationKeys)
    {
        // Ordinal sets make name and key matching case-sensitive.
        var keepSkills = new HashSet<string>(skillNames, StringComparer.Ordinal);
        var keepRoutines = new HashSet<string>(routineNames, StringComparer.Ordinal);
        var keepKeys = new HashSet<string>(integrationKeys, StringComparer.Ordinal);
        var recipe = (JsonObject)Recipe.DeepClone();
        recipe["instructions"] = instructions;
        // Blank or whitespace-only memory items are dropped.
        recipe["memory"] = new JsonArray(memoryItems.Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => (JsonNode?)JsonValue.Create(m)).ToArray());
        // Skills and routines are filtered from the stored Recipe in their original order by
        // trimmed name; names passed in that the recipe lacks add nothing.
        recipe["skills"] = FilterArray(Recipe["skills"], (JsonObject node) =>
            keepSkills.Contains(Json.String(node["name"])?.Trim() ?? string.Empty));
        recipe["routines"] = FilterArray(Recipe["routines"], (JsonObject node) =>
            keepRoutines.Contains(Json.String(node["name"])?.Trim() ?? string.Empty));
        // Integrations come from the parsed Integrations list, not the recipe, so a key absent
        // from that list is dropped even if requested.
        recipe["integrations"] = new JsonArray(Integrations.Where(keepKeys.Contains)
            .Select(k => (JsonNode?)JsonValue.Create(k)).ToArray());
        return recipe;
    }

    /// <summary>
    /// A non-array source yields an empty array, non-object entries are dropped, and kept entries
    /// are deep-cloned because a JsonNode can belong to only one parent.
    /// </summary>
    internal static JsonArray FilterArray(JsonNode? source, Func<JsonObject, bool> keep)
    {
        var copy = new JsonArray();
        if (source is JsonArray array)
        {
            foreach (var entry in array.OfType<JsonObject>())
            {
                if (keep(entry)) copy.Add((JsonObject)entry.DeepClone());
            }
        }
        return copy;
    }
}

public sealed record BotDraftSkill(string Name, string Description, bool HasBody);
