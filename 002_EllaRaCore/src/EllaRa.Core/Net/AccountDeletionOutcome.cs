/*
 * Turns the status and JSON body of the delete-account call into a result kind plus one display
 * message, with Network as the fixed result for transport failures.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 注销账号的 HTTP 回应读成的结论。只有 2xx 才算真的删了；401 说明令牌早已失效，什么也没删。
/// </summary>
/// <param name="Kind">服务器给出的结果。</param>
/// <param name="Message">给页面显示的那一句。</param>
public sealed record AccountDeletionOutcome(AccountDeletionKind Kind, string Message)
{
    public static AccountDeletionOutcome Network { get; } =
        new(AccountDeletionKind.Failed, "网络连接失败，请检查网络后重试");

    /// <summary>账号确实已经删掉了。</summary>
    public bool IsDeleted => Kind == AccountDeletionKind.Deleted;

    /// <summary>表单下方的错误；删成功时为 null。</summary>
    public string? InlineError => IsDeleted ? null : Message;

    /// <summary>从 HTTP 回应中读出结论。</summary>
    public static AccountDeletionOutcome From(int status, JsonObject? payload)
    {
        if (status == 401)
            return new(AccountDeletionKind.Unauthorized, "登录已失效，请重新登录");
        // 正文明确说 ok:false 时，即使是 2xx 也不算删了。
        var refused = payload?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && !ok;
        // The order of checks matters: 401 is handled first, and a 2xx whose body says ok:false
        // falls through to Failed. Example: 200 with {"ok":false,"error":"x"} gives Failed
        // carrying x.
        if (status is >= 200 and <= 299 && !refused)
            return new(AccountDeletionKind.Deleted, Json.String(payload?["message"]) ?? "账号已注销");
        var detail = Json.String(payload?["error"]);
        return new(AccountDeletionKind.Failed,
            string.IsNullOrWhiteSpace(detail) ? "注销失败，请稍后重试" : detail);
    }
}
