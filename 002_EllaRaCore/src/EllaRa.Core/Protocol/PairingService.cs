/*
 * Holds the client's API addresses, trust checks and input rules. A process-wide origin and socket
 * pair starts at production, and UseCanary switches it. The URI builders read Origin on each
 * access, so URIs built before the switch keep the production origin. Host, port and path checks
 * decide whether a server-supplied socket endpoint is accepted and whether a URL may carry the
 * device bearer. Lenient JSON readers coerce string, number or boolean fields into the type asked
 * for. Login status text, token shape, and username and registration normalization round out the
 * shared rules.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace EllaRa.Core.Protocol;

/// EllaRa API client.
public static class EllaRaApi
{
    /// App login hosts. Host is the canonical host; the legacy host still works
    /// against the very same backend — the two share device/user tables, WS
    /// protocol and /api/auth/* contracts verbatim.
    public const string Host = "app.example";
    public const string LegacyHost = "legacy.app.example";
    public const string DashboardPath = "/dashboard";
    public const string ExpectedProtocol = "ellara-client/1";
    public const string UntrustedClientEndpoint = "登录返回了不受信任的客户端地址，请联系管理员";

    /// <summary>
    /// The canary pair differs from production only by port 8121, and the port comparisons in
    /// AcceptsClientEndpoint and NeedsAuth keep the two environments apart.
    /// </summary>
    public static readonly Uri ProductionOrigin = new("https://app.example");
    public static readonly Uri ProductionClientSocket = new("wss://app.example/client");
    public static readonly Uri CanaryOrigin = new("https://app.example:8121");
    public static readonly Uri CanaryClientSocket = new("wss://app.example:8121/client");

    /// <summary>
    /// Mutable process-wide state, and UseCanary is its only writer here. IsCanary compares against
    /// CanaryOrigin, so it turns true only after that call.
    /// </summary>
    private static Uri _origin = ProductionOrigin;
    private static Uri _clientSocket = ProductionClientSocket;

    public static bool IsTrustedHost(string? host)
    {
        if (string.IsNullOrEmpty(host))
            return false;
        // A single trailing dot is dropped so the fully qualified DNS form "app.example." matches.
        // The comparison ignores case.
        var normalized = host.EndsWith('.') ? host[..^1] : host;
        return string.Equals(normalized, Host, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, LegacyHost, StringComparison.OrdinalIgnoreCase);
    }

    public static Uri Origin => _origin;
    public static bool IsCanary => _origin == CanaryOrigin;
    public static Uri Login => new(Origin, "/api/auth/desktop/login");
    public static Uri Logout => new(Origin, "/api/auth/desktop/logout");
    public static Uri Register => new(Origin, "/api/auth/register");
    public static Uri DeleteAccount => new(Origin, "/api/auth/delete-account");
    public static Uri ChangePassword => new(Origin, "/api/auth/change-password");
    public static Uri WebHandoff => new(Origin, "/api/auth/desktop/web-handoff");
    public static Uri Dashboard => new(Origin, DashboardPath);
    public static Uri RegisterOptions => new(Origin, "/api/auth/register-options");

    public static Uri Invite(string token) =>
        new(Origin, "/api/auth/invite?token=" + Uri.EscapeDataString(token));

    /// <summary>
    /// With no cursor the query is omitted entirely. For example, after = 42 gives
    /// /api/client/notices?after=42.
    /// </summary>
    public static Uri ClientNotices(long? after = null) => after is { } cursor
        ? new Uri(Origin, $"/api/client/notices?after={cursor}")
        : new Uri(Origin, "/api/client/notices");

    public static Uri Attachments => new(Origin, "/api/client/attachments");
    public static Uri ChunkedInit => new(Origin, "/api/client/attachments/chunked/init");

    public static Uri ChunkedPart(string uploadId, int index) =>
        new(Origin, $"/api/client/attachments/chunked/{Uri.EscapeDataString(uploadId)}/{index}");

    public static Uri ChunkedComplete(string uploadId) =>
        new(Origin, "/api/client/attachments/chunked/" + Uri.EscapeDataString(uploadId) + "/complete");

    public static Uri ClientSocket => _clientSocket;

    // Dev-only canary deployment path. Not remote configuration.
    public static void UseCanary()
    {
        _origin = CanaryOrigin;
        _clientSocket = CanaryClientSocket;
    }

    /// <summary>
    /// Checks against whichever origin is active when the call is made.
    /// </summary>
    public static bool AcceptsClientEndpoint(string? url, string? protocol) =>
        AcceptsClientEndpoint(url, protocol, Origin);

    public static bool AcceptsClientEndpoint(string? url, string? protocol, Uri origin) =>
        string.Equals(protocol, ExpectedProtocol, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(url)
        && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var endpoint)
        && endpoint.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrEmpty(endpoint.Host)
        && HostMatchesOrigin(endpoint.Host, origin.Host)
        && string.IsNullOrEmpty(endpoint.UserInfo)
        && (endpoint.IsDefaultPort || endpoint.Port <= 0 ? 443 : endpoint.Port)
            == (origin.IsDefaultPort || origin.Port <= 0 ? 443 : origin.Port)
        && endpoint.AbsolutePath is "/client" or "/client/";

    /// <summary>
    /// When the origin host is one of the two trusted hosts, an endpoint on either trusted host
    /// passes, which lets canonical and legacy stand in for each other. Any other origin host needs
    /// an exact, case-insensitive match, and there the trailing-dot normalization does not apply.
    /// </summary>
    private static bool HostMatchesOrigin(string host, string originHost)
    {
        if (!IsTrustedHost(originHost))
            return host.Equals(originHost, StringComparison.OrdinalIgnoreCase);
        return IsTrustedHost(host);
    }

    public static Uri AgentAvatar(string id) =>
        new(Origin, "/api/client/agents/" + Uri.EscapeDataString(id) + "/avatar");

    /// Agent id referenced by an avatar endpoint URL.
    public static string? AvatarAgentId(Uri? url)
    {
        // Gating on NeedsAuth means URLs on foreign hosts never produce an agent id, even when
        // their path looks like an avatar path.
        if (url is null || !url.IsAbsoluteUri || !NeedsAuth(url))
            return null;
        const string prefix = "/api/client/agents/";
        const string suffix = "/avatar";
        var path = url.AbsolutePath;
        // The length check guarantees at least one character between the prefix and the suffix, so
        // "/api/client/agents//avatar" is rejected.
        if (!path.StartsWith(prefix, StringComparison.Ordinal)
            || !path.EndsWith(suffix, StringComparison.Ordinal)
            || path.Length <= prefix.Length + suffix.Length)
            return null;
        var inner = path[prefix.Length..^suffix.Length];
        // AbsolutePath keeps percent escapes, so an id containing an escaped slash ("a%2Fb")
        // passes this check and unescapes to "a/b". A literal slash means a deeper path and is
        // rejected.
        if (inner.Contains('/'))
            return null;
        try
        {
            return Uri.UnescapeDataString(inner);
        }
        catch (UriFormatException)
        {
            // Any UriFormatException raised while unescaping makes the URL count as not an avatar
            // endpoint.
            return null;
        }
    }

    /// True when the URL is an avatar endpoint for a different agent.
    public static bool BelongsToOtherAgent(Uri? url, string agentId)
    {
        var other = AvatarAgentId(url);
        // The result is false for non-avatar URLs and foreign hosts, because AvatarAgentId returns
        // null for them. Ids are compared case-insensitively.
        return other is not null && !string.Equals(other, agentId, StringComparison.OrdinalIgnoreCase);
    }

    public static Uri ClientAttachment(string id) =>
        new(Origin, "/api/client/attachments/" + Uri.EscapeDataString(id));

    /// Resolves a media[] entry to a fetchable absolute URL.
    public static Uri? ResolveMediaUrl(string? raw)
    {
        // Cases are tried in order. Absolute http(s) URLs are taken as-is with no host check, and
        // whether they get the bearer is decided separately by NeedsAuth. Root-relative paths are
        // joined to Origin. Anything else is treated as an attachment id, so "abc" becomes
        // /api/client/attachments/abc.
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var absolute) ? absolute : null;
        }

        if (text.StartsWith('/'))
            return Uri.TryCreate(Origin, text, out var combined) ? combined : null;

        return ClientAttachment(text);
    }

    /// Only origin requests carry the device Bearer; never leak it to a tampered `url`.
    public static bool NeedsAuth(Uri url) =>
        url.IsAbsoluteUri
        && string.Equals(url.Scheme, Origin.Scheme, StringComparison.OrdinalIgnoreCase)
        && HostMatchesOrigin(url.Host, Origin.Host)
        && url.Port == Origin.Port;
}

/// Product identity. Runtime announces the platform and internal version; it
/// does not own the user-facing marketing name.
public static class AppIdentity
{
    public const string Name = "EllaRa";
    public const string Platform = "windows";
    /// <summary>
    /// Settable at runtime, and "0.1.0" applies until something assigns it.
    /// </summary>
    public static string Version { get; set; } = "0.1.0";
}

public static class TokenRules
{
    public const string Prefix = "edc_";

    /// <summary>
    /// At least one character must follow the case-sensitive prefix, so "edc_" alone and "EDC_x"
    /// are both invalid.
    /// </summary>
    public static bool IsValid(string? token) =>
        token is not null && token.StartsWith(Prefix, StringComparison.Ordinal)
        && token.Length > Prefix.Length;
}

/// Maps the desktop login API's status codes into user-facing Chinese. The
/// server's own `error` string wins when present — it is written for users.
public static class AuthFailure
{
    /// <summary>
    /// A whitespace-only server error counts as absent. Any unlisted status, such as 500, falls
    /// through to the generic retry message.
    /// </summary>
    public static string Message(int status, string? serverError)
    {
        var trimmed = serverError?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return trimmed;
        return status switch
        {
            400 => "请填写完整登录信息",
            401 => "用户名或密码错误",
            403 => "账号待审批、已禁用或公司已停用",
            429 => "尝试过于频繁，请稍后再试",
            _ => "登录失败，请稍后重试"
        };
    }
}

/// Tolerant JSON helpers: the same field may arrive as a string, number or
/// boolean depending on who sent it.
public static class Json
{
    /// <summary>
    /// Property lookup is case-sensitive, so "Error" and "error" are different fields.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = false };
    /// <summary>
    /// Trailing commas and comments are tolerated instead of failing the parse.
    /// </summary>
    private static readonly System.Text.Json.JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = System.Text.Json.JsonCommentHandling.Skip
    };
    /// <summary>
    /// Offset applied to naive "yyyy-MM-dd…" timestamps, which have no zone of their own (UTC+8).
    /// </summary>
    private static readonly TimeSpan ShanghaiOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Empty input, malformed JSON and valid non-object JSON such as arrays or numbers all yield
    /// null, so callers only need a null check.
    /// </summary>
    public static JsonObject? Dictionary(ReadOnlySpan<byte> utf8)
    {
        if (utf8.IsEmpty)
            return null;
        try
        {
            return JsonNode.Parse(utf8, NodeOptions, DocumentOptions) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static JsonObject? Dictionary(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonNode.Parse(text, NodeOptions, DocumentOptions) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only strings become null. Whole numbers lose their fraction, so 3.0 gives "3"
    /// while 2.5 stays "2.5". The 9.2e18 bound keeps the cast within long range, and larger values
    /// use the double's own formatting.
    /// </summary>
    public static string? String(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<string>(out var text))
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (value.TryGetValue<double>(out var number))
        {
            if (number == Math.Floor(number) && Math.Abs(number) < 9.2e18)
                return ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (value.TryGetValue<bool>(out var flag))
            return flag ? "true" : "false";
        return null;
    }

    /// <summary>
    /// Any nonzero number is true. Among strings only "1", "true" and "yes" count, so "0", "no",
    /// missing fields and objects are all false.
    /// </summary>
    public static bool Bool(JsonNode? node)
    {
        if (node is not JsonValue value)
            return false;
        if (value.TryGetValue<bool>(out var flag))
            return flag;
        if (value.TryGetValue<double>(out var number))
            return number != 0;
        return value.TryGetValue<string>(out var text)
            && text is not null
            && (text.Equals("1", StringComparison.Ordinal)
                || text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    public static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<int>(out var number))
            return number;
        // A long outside int range yields null instead of wrapping around.
        if (value.TryGetValue<long>(out var longer))
            return longer is >= int.MinValue and <= int.MaxValue ? (int)longer : null;
        // Fractional doubles are truncated toward zero, so 2.9 gives 2 and -2.9 gives -2.
        if (value.TryGetValue<double>(out var floating) && !double.IsNaN(floating) && !double.IsInfinity(floating))
            return (int)floating;
        // Strings are trimmed and parsed with the invariant culture, so " 42 " gives 42 while
        // "4,2" or "1e3" give null.
        if (value.TryGetValue<string>(out var text)
            && int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    public static long? Long(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<long>(out var number))
            return number;
        // Fractional doubles are truncated toward zero. NaN and infinities are rejected before the
        // cast.
        if (value.TryGetValue<double>(out var floating) && !double.IsNaN(floating) && !double.IsInfinity(floating))
            return (long)floating;
        if (value.TryGetValue<string>(out var text)
            && long.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    public static double? Double(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        // NaN and infinity are refused from both numeric and string sources, so callers only ever
        // see finite values.
        if (value.TryGetValue<double>(out var number))
            return double.IsNaN(number) || double.IsInfinity(number) ? null : number;
        if (value.TryGetValue<long>(out var longer))
            return longer;
        if (value.TryGetValue<string>(out var text)
            && double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            return parsed;
        return null;
    }

    /// `String` strips whitespace; some fields are echoed back raw.
    public static string? RawString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A missing or non-object node gives a fresh detached object, so reads are safe. Writes to it
    /// do not reach the source JSON.
    /// </summary>
    public static JsonObject Object(JsonNode? node) =>
        node is JsonObject obj ? obj : new JsonObject();

    public static JsonArray? Array(JsonNode? node) => node as JsonArray;

    /// Accepts epoch seconds, ms, or the server's "yyyy-MM-dd HH:mm:ss" (Shanghai).
    public static DateTimeOffset Date(JsonNode? node, DateTimeOffset? fallback = null)
    {
        // The default fallback is read once per call, so an unparseable value dates to "now".
        var settled = fallback ?? DateTimeOffset.UtcNow;
        if (node is not JsonValue value)
            return settled;
        // Numbers are read as epoch values. Numeric strings follow the same path, then the three
        // fixed naive patterns in UTC+8, and finally a general parse that treats zone-less text as
        // UTC.
        if (value.TryGetValue<double>(out var epoch))
            return FromEpoch(epoch) ?? settled;
        if (!value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
            return settled;
        var trimmed = text.Trim();
        if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var numeric))
            return FromEpoch(numeric) ?? settled;
        foreach (var pattern in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd" })
        {
            if (DateTime.TryParseExact(trimmed, pattern,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var naive))
                return new DateTimeOffset(naive, ShanghaiOffset);
        }
        if (DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var absolute))
            return absolute;
        return settled;
    }

    private static DateTimeOffset? FromEpoch(double raw)
    {
        // Magnitude picks the unit. 1.7e12 is read as milliseconds, 1.7e9 as seconds (times 1000),
        // and anything at or below 1e9, including 0 and negatives, gives null so the caller's
        // fallback applies.
        if (raw > 1e12)
            return DateTimeOffset.FromUnixTimeMilliseconds((long)raw);
        if (raw > 1e9)
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(raw * 1000));
        return null;
    }

    /// <summary>
    /// Produces compact UTF-8 bytes with no BOM, ready to send.
    /// </summary>
    public static byte[] Encode(JsonObject payload) =>
        System.Text.Encoding.UTF8.GetBytes(payload.ToJsonString());
}

/// Login/register input policy shared by the shells. The views own controls
/// and theming; these rules own normalization and copy.
public static class LoginInput
{
    public const string CanaryAccountHint =
        "当前是测试版，连接测试环境；10 月 13 日后新建的账号请用正式版登录。";
    public const string CanaryBadgeText = "测试环境";
    public const string UserNotFoundCode = "user_not_found";

    /// <summary>
    /// No badge is shown in production, because null means nothing to display.
    /// </summary>
    public static string? EnvironmentBadge(bool isCanary) => isCanary ? CanaryBadgeText : null;

    /// First non-empty physical line, with invisible marks removed.
    public static string NormalizeUsername(string? raw)
    {
        // Invisible marks are removed first, then the text is split on CR and LF. For example, "\n
        // bob \r\nalice" gives "bob".
        if (string.IsNullOrEmpty(raw))
            return string.Empty;
        var stripped = StripInvisible(raw);
        foreach (var part in stripped.Split(['\r', '\n']))
        {
            var line = part.Trim();
            if (line.Length > 0)
                return line;
        }
        return string.Empty;
    }

    /// Keeps the chosen first non-empty line while typing or pasting. Invisible
    /// marks are removed here because no real username begins with one.
    public static string SanitizeUsernameWhileTyping(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;
        var stripped = StripInvisible(raw);
        // Single-line input comes back untrimmed, so typed spaces are not removed mid-edit.
        // Multi-line pastes keep the first non-blank line, also untrimmed, and leave the final
        // trim to NormalizeUsername.
        if (stripped.IndexOfAny(['\r', '\n']) < 0)
            return stripped;
        foreach (var part in stripped.Split(['\r', '\n']))
        {
            if (part.Trim().Length > 0)
                return part;
        }
        return string.Empty;
    }

    /// <summary>
    /// Only CR and LF are removed. Spaces and tabs survive, so passwords are not altered beyond
    /// line breaks.
    /// </summary>
    public static string StripLineBreaks(string? raw) =>
        string.IsNullOrEmpty(raw) ? string.Empty : raw.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal);

    public static string WithEnvironmentHint(
        string? message,
        string? code,
        bool isCanary)
    {
        // The message is returned unchanged unless the canary is active and the failure means the
        // account does not exist.
        if (!isCanary || !IsAccountNotFound(message, code))
            return message!;
        // A trailing full-width or ASCII period is removed before one full-width period and the
        // hint are appended, so the joined text has a single separator.
        return message!.TrimEnd('。', '.') + "。" + CanaryAccountHint;
    }

    public static bool IsAccountNotFound(string? message, string? code) =>
        string.Equals(code, UserNotFoundCode, StringComparison.Ordinal)
        || string.Equals(message?.Trim(), "账号不存在", StringComparison.Ordinal);

    /// <summary>
    /// The email goes through the same first-line and invisible-mark cleanup as the username. The
    /// real name is only trimmed, and both passwords only lose line breaks, so their surrounding
    /// spaces stay as typed.
    /// </summary>
    public static RegistrationInput CleanRegistration(
        string? username,
        string? email,
        string? realName,
        string? password,
        string? confirmPassword) =>
        new(
            NormalizeUsername(username),
            NormalizeUsername(email),
            realName?.Trim() ?? string.Empty,
            StripLineBreaks(password),
            StripLineBreaks(confirmPassword));

    private static string StripInvisible(string text) =>
        text.Any(IsInvisible) ? string.Concat(text.Where(c => !IsInvisible(c))) : text;

    /// <summary>
    /// Zero-width space, zero-width non-joiner, zero-width joiner, word joiner and BOM.
    /// </summary>
    private static bool IsInvisible(char c) =>
        c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';
}
