/*
 * Turns the server's registration-config JSON into a RegisterOptions record that sets the invite
 * wording, and validates the registration form. Parse falls back to Unknown unless inviteRequired
 * is a JSON boolean. Validate checks the fields in a fixed order and returns the first error
 * message, or null when all pass, using InviteToken and ValidatePassword.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EllaRa.Core.Protocol;

// 注册口令：把「企业版 / 普通版」的判定与字段取舍收在协议边界。
// 服务端下发的注册配置是权威来源，拿不到时按 Unknown 兜底。
// 不含任何界面代码，方便在不装 WPF 的机器上跑测试。
public sealed record RegisterOptions(
    bool InviteRequired,
    string? RetailName,
    bool RetailRequireApproval,
    string? DomainCompanyName)
{
    // 还没拿到注册配置时的兜底：不强制邀请码，并标记为未解析。
    public static RegisterOptions Unknown { get; } =
        new(InviteRequired: false, RetailName: null, RetailRequireApproval: false, DomainCompanyName: null)
        { IsResolved = false };

    /// <summary>
    /// Defaults to true, so every record built by Parse counts as resolved; only Unknown sets it
    /// false.
    /// </summary>
    public bool IsResolved { get; private init; } = true;

    public static RegisterOptions Parse(JsonNode? payload)
    {
        // A non-object payload, a missing inviteRequired, or a non-boolean one such as the string
        // "true" all give Unknown and drop any retail or company data.
        if (payload is not JsonObject obj
            || obj["inviteRequired"] is not JsonValue flag
            || !flag.TryGetValue<bool>(out var required))
        {
            return Unknown;
        }

        var retail = obj["retail"] as JsonObject;
        // Only a real boolean true turns approval on; a missing retail object or any other value
        // gives false.
        var retailApproval = retail?["requireApproval"] is JsonValue v
                             && v.TryGetValue<bool>(out var a) && a;

        return new RegisterOptions(
            InviteRequired: required,
            RetailName: Text(retail?["name"]),
            RetailRequireApproval: retailApproval,
            DomainCompanyName: Text((obj["domainCompany"] as JsonObject)?["name"]));
    }

    private static string? Text(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s)
            && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    public string InviteLabel => InviteRequired ? "邀请码或邀请链接" : "邀请码或邀请链接（选填）";

    public string Intro => InviteRequired
        ? "注册需要公司管理员给你的邀请码或邀请链接，填好下面几项就能提交。"
        : "填好下面几项就能开始用。属于某家公司的话，填上邀请码可以直接加入。";
}

public static partial class RegisterForm
{
    // 密码规则集中在这一处，不能在界面代码里写死。
    public const int PasswordMinLength = 10;
    public const int PasswordMaxLength = 128;
    public const string PasswordHint = "至少 10 个字符，需包含字母、数字、符号中的至少两类";

    // 内部员工邀请的显示文字。
    public const string InternalInviteLabel = "内部员工";

    public static string? Validate(
        string? invite, string? username, string? email, string? realName, string? password,
        bool inviteRequired = true, string? confirmPassword = null)
    {
        // A null or whitespace-only entry extracts to an empty token and counts as missing.
        if (inviteRequired && InviteToken(invite).Length == 0)
        {
            return "请填写邀请码或邀请链接";
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            return "请填写用户名";
        }

        var mail = email?.Trim() ?? "";
        if (mail.Length == 0)
        {
            return "请填写邮箱";
        }

        // A loose check that needs one @ that is neither first nor last, so "a@b" passes and "@b"
        // or "a@" fail.
        if (!mail.Contains('@') || mail.StartsWith('@') || mail.EndsWith('@'))
        {
            return "邮箱格式不正确";
        }

        if (string.IsNullOrWhiteSpace(realName))
        {
            return "请填写真实姓名";
        }

        if (ValidatePassword(password) is { } whyPassword)
        {
            return whyPassword;
        }

        // The confirmation is compared only when it is passed and only after the password itself
        // is valid, using a case-sensitive ordinal comparison.
        return confirmPassword is not null
            && !string.Equals(password, confirmPassword, StringComparison.Ordinal)
                ? PasswordMismatch
                : null;
    }

    public const string PasswordMismatch = "两次输入的密码不一致";

    // 10 到 128 个字符、非单一字符重复、且含字母/数字/符号中两类。
    public static string? ValidatePassword(string? password)
    {
        var source = password ?? "";
        if (source.Length < PasswordMinLength)
        {
            return $"密码至少 {PasswordMinLength} 个字符";
        }

        if (source.Length > PasswordMaxLength)
        {
            return $"密码最多 {PasswordMaxLength} 个字符";
        }

        // After the length check there are at least 10 characters, so a single distinct one means
        // a repeat such as ten "a"s.
        if (source.Distinct().Count() <= 1)
        {
            return "密码不能是同一个字符重复";
        }

        // Symbol matches anything outside ASCII letters and digits, including spaces and Chinese
        // characters, so "abcdefghi中" has two classes and passes.
        int classes = (Letter.IsMatch(source) ? 1 : 0)
                      + (Digit.IsMatch(source) ? 1 : 0)
                      + (Symbol.IsMatch(source) ? 1 : 0);
        return classes >= 2 ? null : "密码需包含字母、数字、符号中的至少两类";
    }

    [GeneratedRegex("[a-zA-Z]")] private static partial Regex Letter { get; }
    [GeneratedRegex("[0-9]")] private static partial Regex Digit { get; }
    [GeneratedRegex("[^a-zA-Z0-9]")] private static partial Regex Symbol { get; }

    // 从粘贴的内容里取出邀请码：先看 invite / token 查询参数，再看 /ai/ 之后的路径段；
    // 不是链接就原样返回去掉首尾空白的文本。
    public static string InviteToken(string? raw)
    {
        var text = raw?.Trim() ?? "";
        // Only text that starts with "http" and parses as an absolute URI is treated as a link;
        // anything else comes back trimmed as typed.
        if (text.Length == 0 || !text.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(text, UriKind.Absolute, out var link))
        {
            return text;
        }

        // Query pairs are checked in order, and the first invite or token pair with a non-empty
        // value after unescaping and trimming wins: "?x=1&token=AbC%20" gives "AbC", with its case
        // kept.
        foreach (var part in link.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && kv[0] is "invite" or "token")
            {
                var value = Uri.UnescapeDataString(kv[1]).Trim();
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }

        var segments = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Scans from the end, so the last "ai" segment that has a following segment decides:
        // "/ai/XYZ/" gives "xyz", lowercased unlike query values.
        for (var i = segments.Length - 1; i >= 0; i--)
        {
            if (string.Equals(segments[i], "ai", StringComparison.OrdinalIgnoreCase) && i + 1 < segments.Length)
            {
                var value = segments[i + 1].Trim();
                if (value.Length > 0)
                {
                    return value.ToLowerInvariant();
                }
            }
        }

        // A link with neither form yields the whole trimmed link.
        return text;
    }
}
