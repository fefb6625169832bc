/*
 * Turns server payloads into a ServiceGate for the usage-limit card and renders the card's text.
 * IsUsageLimit classifies error codes, and ParseGate accepts a bare string or an object; null
 * means nothing is blocking. ShowsCard decides visibility, while ResetLine and UsageLine format
 * the reset time and usage against a given clock.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 用量上限卡片的规则：哪些错误码算「用量到顶」，怎样从服务端载荷
/// （agent 行的 service_gate、error/final 帧的 usage_limit）读出闸门，以及卡片上的几行字。
/// </summary>
public static class UsageLimitCard
{
    /// <summary>
    /// IsUsageLimit also accepts this code followed by '_' or ':', e.g. "usage_limit_daily",
    /// ignoring case.
    /// </summary>
    public const string Code = "usage_limit";
    public const string DefaultTitle = "用量已达上限";

    /// <summary>错误码 / failure_code 是否表示用量到顶。</summary>
    public static bool IsUsageLimit(string? code) =>
        !string.IsNullOrWhiteSpace(code)
        && (string.Equals(code.Trim(), Code, StringComparison.OrdinalIgnoreCase)
            || code.Trim().StartsWith(Code + "_", StringComparison.OrdinalIgnoreCase)
            || code.Trim().StartsWith(Code + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 读出闸门；载荷缺失、为空或明说放行（blocked:false / state:ok）时为 null。
    /// 闸门也可能只是一个原因码字符串。
    /// </summary>
    public static ServiceGate? ParseGate(JsonNode? node)
    {
        // String form: empty, "false", "0" or an open state means no gate. "true" maps to Code,
        // and any other string becomes the code with the default title and empty detail.
        if (node is JsonValue value)
        {
            var code = Json.String(value);
            if (string.IsNullOrEmpty(code) || code is "false" or "0" || IsOpenState(code)) return null;
            return new ServiceGate(code == "true" ? Code : code, DefaultTitle, string.Empty);
        }
        // Object form: an empty object, explicit blocked:false or limited:false, or an open state
        // means no gate. "status" is read only when "state" gives no string.
        if (node is not JsonObject row || row.Count == 0) return null;
        if (row.ContainsKey("blocked") && !Json.Bool(row["blocked"])) return null;
        if (row.ContainsKey("limited") && !Json.Bool(row["limited"])) return null;
        if (IsOpenState(Json.String(row["state"]) ?? Json.String(row["status"]))) return null;

        // The first present of four reset keys is used, and only a JSON value is parsed. The
        // MinValue sentinel marks an unparseable value, which becomes null.
        var resetNode = row["reset_at"] ?? row["resetAt"] ?? row["resets_at"] ?? row["reset_ms"];
        DateTimeOffset? resetAt = resetNode is JsonValue
            ? Json.Date(resetNode, DateTimeOffset.MinValue) is var parsed && parsed != DateTimeOffset.MinValue ? parsed : null
            : null;
        // Fallbacks: code to reason to Code, title to DefaultTitle, detail to message to empty.
        return new ServiceGate(
            Json.String(row["code"]) ?? Json.String(row["reason"]) ?? Code,
            Json.String(row["title"]) ?? DefaultTitle,
            Json.String(row["detail"]) ?? Json.String(row["message"]) ?? string.Empty,
            resetAt,
            Json.Double(row["used"]),
            Json.Double(row["limit"]),
            Json.String(row["unit"]));
    }

    /// <summary>只在服务端支持用量卡片、当前单聊挂着闸门时显示。</summary>
    public static bool ShowsCard(bool supported, ServiceGate? gate, bool isGroupConversation) =>
        supported && gate is not null && !isGroupConversation;

    /// <summary>「x 月 x 日 HH:mm 恢复」；没有恢复时间时为 null。</summary>
    public static string? ResetLine(ServiceGate? gate) => ResetLine(gate, DateTimeOffset.Now);

    internal static string? ResetLine(ServiceGate? gate, DateTimeOffset now)
    {
        if (gate?.ResetAt is not { } reset) return null;
        // The reset time is converted to now's offset so "today" and "tomorrow" use the caller's
        // calendar day.
        var local = reset.ToOffset(now.Offset);
        // A reset time at or before now shows as "即将恢复".
        if (local <= now) return "即将恢复";
        // Example: now 22:00 on the 2nd, reset 01:30 on the 3rd gives "明天 01:30 恢复". Anything
        // later shows the month and day.
        var day = local.Date == now.Date ? "今天"
            : local.Date == now.Date.AddDays(1) ? "明天"
            : local.ToString("M月d日", CultureInfo.InvariantCulture);
        return $"{day} {local:HH:mm} 恢复";
    }

    /// <summary>「已用 a / b 单位」；服务端没给用量时为 null。</summary>
    public static string? UsageLine(ServiceGate? gate)
    {
        if (gate?.Used is not { } used) return null;
        var unit = string.IsNullOrWhiteSpace(gate.Unit) ? string.Empty : " " + gate.Unit.Trim();
        // The limit is shown only when positive. Example: used 12.5, limit 100, unit "次" gives "已用
        // 12.5 / 100 次".
        return gate.Limit is { } limit && limit > 0
            ? $"已用 {Number(used)} / {Number(limit)}{unit}"
            : $"已用 {Number(used)}{unit}";
    }

    /// <summary>
    /// Whole numbers print without decimals, others with up to two, e.g. 3.14159 gives "3.14".
    /// </summary>
    static string Number(double value) =>
        value.ToString(value == Math.Floor(value) ? "0" : "0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Case-insensitive match of "ok", "open" or "none". Null is not open.
    /// </summary>
    static bool IsOpenState(string? state) =>
        state is not null && (state.Equals("ok", StringComparison.OrdinalIgnoreCase)
            || state.Equals("open", StringComparison.OrdinalIgnoreCase)
            || state.Equals("none", StringComparison.OrdinalIgnoreCase));
}
