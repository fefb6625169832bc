/*
 * Models a question card shown in chat as an immutable record. The record is built from a stored
 * card JSON by Parse, or from a live question frame by FromFrame, where one frame can yield
 * several cards. ToJson writes it back with the snake_case keys that Parse reads. ParseStatus and
 * Wire convert between status strings and the enum. A stored Pending status is only reported as
 * Expired at read time, through EffectiveStatus, so callers pass the current time instead of the
 * record being changed.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// ExpiresAt null means no deadline. Answers only carry meaning for an Answered card, because
/// WithStatus clears them and ToJson drops them for every other status.
/// </summary>
public sealed record QuestionCard(
    string Id,
    string AgentId,
    string Header,
    string Question,
    IReadOnlyList<QuestionOption> Options,
    bool MultiSelect,
    bool AllowCustom,
    QuestionStatus Status,
    IReadOnlyList<string> Answers,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Holds the item's questionId when the card came from a frame, or the stored answer_key when
    /// it came from Parse. It is null when the source value is absent or blank.
    /// </summary>
    public string? AnswerKey { get; init; }

    /// <summary>
    /// A null id returns false, and the q_ prefix is compared ordinally, so case matters.
    /// </summary>
    public static bool IsQuestionId(string? id) => id is not null && id.StartsWith("q_", StringComparison.Ordinal);

    public QuestionStatus EffectiveStatus(DateTimeOffset now)
    {
        // Only Pending can lapse, and a deadline equal to now already counts as passed. Answered
        // and Cancelled cards keep their status after the deadline.
        if (Status == QuestionStatus.Pending && ExpiresAt is { } deadline && deadline <= now)
        {
            return QuestionStatus.Expired;
        }

        return Status;
    }

    public bool IsPending(DateTimeOffset now) => EffectiveStatus(now) == QuestionStatus.Pending;

    public static string Letter(int index)
    {
        // Indexes 0 to 25 become A to Z. Any other index falls back to its 1-based number, so 26
        // gives "27" and -1 gives "0".
        return index is >= 0 and < 26 ? ((char)('A' + index)).ToString() : (index + 1).ToString();
    }

    public static QuestionCard? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var obj = Protocol.Json.Dictionary(json);
        if (obj is null) return null;
        var question = Protocol.Json.String(obj["question"])?.Trim() ?? string.Empty;
        var id = Protocol.Json.String(obj["id"]) ?? string.Empty;
        // The JSON counts as a card only if it has an id or a non-blank question.
        if (question.Length == 0 && id.Length == 0) return null;
        var options = new List<QuestionOption>();
        // Options may be objects with a label and description, or bare strings. Blank labels are
        // skipped, and a blank description becomes null.
        if (obj["options"] is JsonArray opts)
        {
            foreach (var n in opts)
            {
                if (n is JsonObject o)
                {
                    var label = Protocol.Json.String(o["label"])?.Trim();
                    if (string.IsNullOrEmpty(label)) continue;
                    var desc = Protocol.Json.String(o["description"])?.Trim();
                    options.Add(new QuestionOption(label!, string.IsNullOrEmpty(desc) ? null : desc));
                }
                else if (Protocol.Json.String(n)?.Trim() is { Length: > 0 } plain)
                {
                    options.Add(new QuestionOption(plain, null));
                }
            }
        }

        var answers = new List<string>();
        if (obj["answers"] is JsonArray ans)
        {
            foreach (var a in ans)
            {
                if (Protocol.Json.String(a)?.Trim() is { Length: > 0 } s) answers.Add(s);
            }
        }

        // The snake_case key wins over the camelCase key when both are present. A value of zero or
        // less, which is what ToJson writes for no deadline, gives a null ExpiresAt.
        var expires = Protocol.Json.Long(obj["expires_at"] ?? obj["expiresAt"]);
        // AllowCustom defaults to true when neither allow_custom nor allowCustom is present.
        return new QuestionCard(
            id,
            Protocol.Json.String(obj["agent_id"] ?? obj["agentId"]) ?? string.Empty,
            Protocol.Json.String(obj["header"])?.Trim() ?? string.Empty,
            question,
            options,
            Protocol.Json.Bool(obj["multi_select"] ?? obj["multiSelect"]),
            (obj["allow_custom"] ?? obj["allowCustom"]) is null
                ? true
                : Protocol.Json.Bool(obj["allow_custom"] ?? obj["allowCustom"]),
            ParseStatus(Protocol.Json.String(obj["status"])),
            answers,
            expires is { } ms && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null)
        {
            // A blank answer_key is stored as null, so ToJson omits it again.
            AnswerKey = Protocol.Json.String(obj["answer_key"])?.Trim() is { Length: > 0 } key ? key : null,
        };
    }

    /// <summary>
    /// Every card from one frame shares the frame's agent, status and deadline.
    /// </summary>
    public static IReadOnlyList<QuestionCard> FromFrame(JsonObject? question, string? agentId)
    {
        if (question is null) return Array.Empty<QuestionCard>();
        var frameId = Protocol.Json.String(question["id"])?.Trim() ?? string.Empty;
        if (frameId.Length == 0) return Array.Empty<QuestionCard>();
        if (question["questions"] is not JsonArray items || items.Count == 0) return Array.Empty<QuestionCard>();
        // An agent id inside the frame overrides the agentId argument, and the camelCase key is
        // checked first.
        var agent = Protocol.Json.String(question["agentId"]) ?? Protocol.Json.String(question["agent_id"]) ?? agentId ?? string.Empty;
        var status = ParseStatus(Protocol.Json.String(question["status"]));
        // expiresAtMs is preferred over expires_at, and both are read as Unix milliseconds.
        var expires = Protocol.Json.Long(question["expiresAtMs"] ?? question["expires_at"]);
        var deadline = expires is { } ms && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : (DateTimeOffset?)null;
        var cards = new List<QuestionCard>();
        foreach (var node in items)
        {
            if (node is not JsonObject item) continue;
            var itemId = Protocol.Json.String(item["questionId"])?.Trim() ?? string.Empty;
            var prompt = Protocol.Json.String(item["question"])?.Trim() ?? string.Empty;
            // Items with neither a questionId nor a question are skipped, and so are non-object
            // items. Skipped items do not count toward the position used in card ids.
            if (itemId.Length == 0 && prompt.Length == 0) continue;
            var options = new List<QuestionOption>();
            if (item["options"] is JsonArray opts)
            {
                foreach (var n in opts)
                {
                    // Unlike Parse, bare string options are ignored here.
                    if (n is not JsonObject o) continue;
                    var label = Protocol.Json.String(o["label"])?.Trim();
                    if (string.IsNullOrEmpty(label)) continue;
                    var desc = Protocol.Json.String(o["description"])?.Trim();
                    options.Add(new QuestionOption(label!, string.IsNullOrEmpty(desc) ? null : desc));
                }
            }

            var isOther = Protocol.Json.Bool(item["isOther"]);
            var isSecret = Protocol.Json.Bool(item["isSecret"]);
            // The first card keeps the bare frame id. Later cards get frameId::questionId, or
            // frameId::position when the item has no questionId. For example, items a and b in
            // frame f1 give f1 and f1::b; if b had no id it would get f1::1.
            var cardId = cards.Count == 0 ? frameId : frameId + "::" + (itemId.Length > 0 ? itemId : cards.Count.ToString());
            // Free text is allowed when the item is marked isOther or isSecret, or when it has no
            // options to pick from. Answers always start empty.
            cards.Add(new QuestionCard(
                cardId,
                agent,
                Protocol.Json.String(item["header"])?.Trim() ?? string.Empty,
                prompt,
                options,
                Protocol.Json.Bool(item["multiSelect"] ?? item["multi_select"]),
                isOther || isSecret || options.Count == 0,
                status,
                Array.Empty<string>(),
                deadline)
            {
                AnswerKey = itemId.Length > 0 ? itemId : null,
            });
        }

        return cards;
    }

    public static QuestionStatus ParseStatus(string? raw)
    {
        // Case and surrounding spaces are ignored, and both spellings of cancelled are accepted.
        // Null and any unknown value map to Pending.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "answered" => QuestionStatus.Answered,
            "cancelled" or "canceled" => QuestionStatus.Cancelled,
            "expired" => QuestionStatus.Expired,
            _ => QuestionStatus.Pending,
        };
    }

    public static string Wire(QuestionStatus status)
    {
        // Wire is the inverse of ParseStatus and always writes the "cancelled" spelling.
        return status switch
        {
            QuestionStatus.Answered => "answered",
            QuestionStatus.Cancelled => "cancelled",
            QuestionStatus.Expired => "expired",
            _ => "pending",
        };
    }

    /// <summary>
    /// The answers survive only for Answered: the given list is used if supplied, otherwise the
    /// current answers are kept. Any other status clears them.
    /// </summary>
    public QuestionCard WithStatus(QuestionStatus status, IReadOnlyList<string>? answers = null)
        => this with
        {
            Status = status,
            Answers = status == QuestionStatus.Answered ? answers ?? Answers : Array.Empty<string>(),
            AnswerKey = AnswerKey,
        };

    public string ToJson()
    {
        var opts = new JsonArray();
        foreach (var o in Options)
        {
            var node = new JsonObject { ["label"] = o.Label };
            if (o.Description is not null) node["description"] = o.Description;
            opts.Add(node);
        }

        var obj = new JsonObject
        {
            ["id"] = Id,
            ["agent_id"] = AgentId,
            ["header"] = Header,
            ["question"] = Question,
            ["options"] = opts,
            ["multi_select"] = MultiSelect,
            ["allow_custom"] = AllowCustom,
            ["status"] = Wire(Status),
        };
        // Answers are written only when the card is Answered and has at least one answer.
        if (Status == QuestionStatus.Answered && Answers.Count > 0)
        {
            var arr = new JsonArray();
            foreach (var a in Answers) arr.Add(a);
            obj["answers"] = arr;
        }

        // A missing deadline is written as 0, which Parse reads back as null.
        obj["expires_at"] = ExpiresAt is { } dt ? dt.ToUnixTimeMilliseconds() : 0L;
        if (!string.IsNullOrEmpty(AnswerKey)) obj["answer_key"] = AnswerKey;
        return obj.ToJsonString();
    }
}
