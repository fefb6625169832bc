/*
 * Turns the status code and parsed JSON body of a password-change reply into one outcome. A 401
 * signs out. A 2xx with ok true yields Changed or NeedsSignIn, depending on whether the returned
 * token is valid. Anything else yields Failed, with the server's error text or a generic message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 如何读改密的 HTTP 回应。
///
/// 服务器的结论来自状态码**和**正文里的 <c>ok</c>：401 表示登录已失效，其余非 2xx 一律算没改成。
/// 设备令牌在改密时会轮换，所以成功这一支必须带上新令牌。
/// 如果只存了旧令牌，下一次重连就会被当成别的设备踢出去。
/// </summary>
/// <param name="Kind">服务器给出的结果。</param>
/// <param name="Message">给页面显示的那一句；<see cref="InlineError"/> 只在 Changed/NeedsSignIn 以外的情况用它。</param>
/// <param name="Token">只有 <see cref="PasswordChangeKind.Changed"/> 才有的新设备令牌。</param>
/// <param name="DeviceId">随新令牌一起返回的设备 id。</param>
public sealed record PasswordChangeOutcome(
    PasswordChangeKind Kind,
    string Message,
    string? Token = null,
    string? DeviceId = null)
{
    /// <summary>
    /// This one instance is returned for every 401, whatever the body says.
    /// </summary>
    public static PasswordChangeOutcome SignedOut { get; } = new(PasswordChangeKind.Unauthorized, "登录已失效，请重新登录");
    public static PasswordChangeOutcome Network { get; } = new(PasswordChangeKind.Failed, "网络连接失败，请检查网络后重试");

    /// <summary>改密是否成功，并且拿到了新的设备令牌。</summary>
    public bool IsChanged => Kind == PasswordChangeKind.Changed;

    /// <summary>
    /// 要显示在表单下方的错误。Changed 和 NeedsSignIn 两种情况返回 <c>null</c>。
    /// </summary>
    public string? InlineError => Kind switch
    {
        PasswordChangeKind.Changed or PasswordChangeKind.NeedsSignIn => null,
        _ => Message
    };

    /// <summary>从 HTTP 回应中读出改密结论。</summary>
    public static PasswordChangeOutcome From(int status, JsonObject? payload)
    {
        if (status == 401) return SignedOut;
        // ok is true only when the field is a JSON value readable as true. A missing, null or
        // non-boolean ok counts as false.
        var ok = payload?["ok"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        // Both conditions must hold: a 200 with ok false, or a 500 with ok true, ends as Failed.
        if (status >= 200 && status <= 299 && ok)
        {
            var token = Json.String(payload?["token"]);
            // 服务器报告成功，但没有返回有效的新令牌：密码已经改了，旧令牌却不能再用，
            // 所以按“已改成，但要重新登录”处理。
            if (!TokenRules.IsValid(token))
            {
                return new PasswordChangeOutcome(PasswordChangeKind.NeedsSignIn, "密码已经改了。请用新密码重新登录。");
            }
            return new PasswordChangeOutcome(
                PasswordChangeKind.Changed,
                "这台电脑不用重新登录。别的已经登录的电脑要用新密码重新登。",
                token,
                Json.String(payload?["device_id"]));
        }
        // A missing or blank error field falls back to the generic failure text.
        var detail = Json.String(payload?["error"]);
        return new PasswordChangeOutcome(
            PasswordChangeKind.Failed,
            string.IsNullOrWhiteSpace(detail) ? "修改密码失败，请稍后重试" : detail);
    }
}
