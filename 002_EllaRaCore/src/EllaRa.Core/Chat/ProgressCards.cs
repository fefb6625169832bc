/*
 * Turns JSON payloads of type progress_card into ProgressCardEntry values, cutting the label,
 * markdown and step text to fixed lengths and mapping step statuses to states. Merge replaces the
 * card with the same session key unless the incoming revision is older, and treats an empty
 * incoming card as a removal. It then re-sorts through Order, which also caps the list. For,
 * Summary and Headline filter the list by agent and build one-line status text for display.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static class ProgressCards
{
    /// <summary>
    /// ParseSteps stops once it has this many non-empty steps.
    /// </summary>
    public const int StepLimit = 40;
    public const int StepTextLimit = 160;
    public const int MarkdownLimit = 4000;
    public const int CardLimit = 12;

    public static ProgressCardEntry? ParseJson(System.Text.Json.Nodes.JsonObject payload)
    {
        // The type match ignores case and surrounding whitespace. Any other payload yields null so
        // callers can skip it.
        if (!string.Equals(Json.String(payload["type"])?.Trim(), "progress_card", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The snake_case key wins when both spellings are present.
        var sessionKey = Json.String(payload["session_key"]) ?? Json.String(payload["sessionKey"]);
        // Without a session key there is nothing for Merge to match on, so the card is dropped.
        if (string.IsNullOrEmpty(sessionKey))
        {
            return null;
        }
        var card = Json.Object(payload["card"]);
        // A missing revision becomes 0, which makes Merge skip its staleness check. The label uses
        // the step text limit.
        return new ProgressCardEntry
        {
            SessionKey = sessionKey,
            AgentId = Json.String(payload["agent_id"]) ?? Json.String(payload["agentId"]) ?? string.Empty,
            Scope = Json.String(payload["scope"]) ?? "agent",
            ParentSessionKey = Json.String(payload["parent_session_key"])
                ?? Json.String(payload["parentSessionKey"])
                ?? string.Empty,
            Label = Trim(Json.String(payload["label"]), StepTextLimit),
            Status = Json.String(payload["status"]) ?? string.Empty,
            Revision = Json.Long(card["revision"]) ?? 0,
            UpdatedAt = Json.Long(card["updatedAt"]) ?? 0,
            Markdown = Trim(Json.String(card["markdown"]), MarkdownLimit),
            Steps = ParseSteps((System.Text.Json.Nodes.JsonNode?)card["steps"]),
        };
    }

    private static IReadOnlyList<ProgressStep> ParseSteps(System.Text.Json.Nodes.JsonNode? node)
    {
        // A missing or non-array steps value gives an empty list.
        if (node is not System.Text.Json.Nodes.JsonArray list)
        {
            return [];
        }
        var steps = new List<ProgressStep>();
        foreach (var item in list)
        {
            if (item is not System.Text.Json.Nodes.JsonObject row)
            {
                continue;
            }
            var text = Trim(Json.String(row["step"]), StepTextLimit);
            // Steps with blank text are skipped and don't count toward StepLimit.
            if (text.Length == 0)
            {
                continue;
            }
            // The match is exact and case-sensitive, so an unknown or missing status becomes
            // Pending.
            var state = Json.String(row["status"]) switch
            {
                "in_progress" => ProgressStepState.Running,
                "completed" => ProgressStepState.Done,
                _ => ProgressStepState.Pending,
            };
            steps.Add(new ProgressStep(text, state));
            // The check runs after the add, so exactly StepLimit steps are kept.
            if (steps.Count >= StepLimit)
            {
                break;
            }
        }
        return steps;
    }

    public static IReadOnlyList<ProgressCardEntry> Merge(
        IReadOnlyList<ProgressCardEntry> current,
        ProgressCardEntry incoming)
    {
        var existing = current.FirstOrDefault(entry => string.Equals(entry.SessionKey, incoming.SessionKey, StringComparison.Ordinal));
        // The update is ignored only if it is older. For example, existing revision 5 with
        // incoming 3 returns current unchanged, while incoming 5 or 0 replaces the card.
        if (existing is not null && incoming.Revision > 0 && incoming.Revision < existing.Revision)
        {
            return current;
        }
        var items = current.Where(entry => !string.Equals(entry.SessionKey, incoming.SessionKey, StringComparison.Ordinal)).ToList();
        // The old card is already filtered out, so an empty incoming card removes it.
        if (!incoming.IsEmpty)
        {
            items.Add(incoming);
        }
        // Order may cut the incoming card if it falls past CardLimit.
        return Order(items);
    }

    /// <summary>
    /// Non-subagent cards come first, newest first within each group. Take runs after sorting, so
    /// subagent cards are cut first.
    /// </summary>
    public static IReadOnlyList<ProgressCardEntry> Order(IEnumerable<ProgressCardEntry> entries) =>
        entries
            .OrderBy(entry => entry.IsSubagent ? 1 : 0)
            .ThenByDescending(entry => entry.UpdatedAt)
            .Take(CardLimit)
            .ToList();

    public static IReadOnlyList<ProgressCardEntry> For(
        IReadOnlyList<ProgressCardEntry> entries,
        string? agentId) =>
        string.IsNullOrEmpty(agentId)
            ? []
            : entries.Where(entry => string.Equals(entry.AgentId, agentId, StringComparison.Ordinal)).ToList();

    public static string Summary(ProgressCardEntry entry)
    {
        if (entry.Steps.Count == 0)
        {
            return FirstLine(entry.Markdown);
        }
        // The first running step in list order leads, e.g. "Build · 2/5 步".
        var running = entry.Steps.FirstOrDefault(step => step.State == ProgressStepState.Running);
        var progress = $"{entry.DoneCount}/{entry.Steps.Count} 步";
        if (running is not null)
        {
            return running.Text + " · " + progress;
        }
        return entry.IsFinished ? "已完成 " + progress : "待开始 · " + progress;
    }

    public static string Headline(IReadOnlyList<ProgressCardEntry> entries)
    {
        // If every card is a subagent, the first one becomes primary and is also counted in the
        // suffix.
        var primary = entries.FirstOrDefault(entry => !entry.IsSubagent) ?? entries.FirstOrDefault();
        if (primary is null)
        {
            return string.Empty;
        }
        var count = entries.Count(entry => entry.IsSubagent);
        var text = Summary(primary);
        return count == 0 ? text : text + $" · {count} 个子任务";
    }

    private static string FirstLine(string markdown)
    {
        foreach (var line in markdown.Split('\n'))
        {
            // Strips leading heading, bullet and quote markers so the summary starts with text.
            var clean = line.Trim().TrimStart('#', '-', '*', '>', ' ');
            if (clean.Length == 0)
            {
                continue;
            }
            return clean.Length <= StepTextLimit ? clean : clean[..StepTextLimit] + "…";
        }
        return string.Empty;
    }

    private static string Trim(string? value, int limit)
    {
        // CRLF is normalised before trimming. Over-long text keeps limit characters plus an
        // ellipsis, e.g. a 4001-character markdown becomes 4000 plus "…".
        var clean = (value ?? string.Empty).Replace("\r\n", "\n").Trim();
        return clean.Length <= limit ? clean : clean[..limit] + "…";
    }
}
