/*
 * Calls the account HTTP endpoints. Every call builds its request with Request, which sets the
 * user agent and the JSON accept header, attaches the bearer token only to URLs that NeedsAuth
 * approves, and encodes the body as UTF-8 JSON. SendAsync then reads the whole reply into a status
 * and an optional JSON object. Login and registration go through SendOrThrowAsync and surface
 * every failure as AuthException. The options, invite, password-change and deletion calls use
 * IsTransport to catch transport errors and return a fallback value, while a cancellation the
 * caller requested still propagates.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 账号相关的 HTTP 接口（<see cref="EllaRaApi"/> 里 /api/auth/* 那几个）：登录、退出、注册、邀请核验、
/// 改密、注销账号、打开网页控制台。登录和注册失败抛 <see cref="AuthException"/>，消息就是给用户看的那一句。
/// </summary>
public sealed class AuthClient
{
    private const string NetworkMessage = "网络连接失败，请检查网络后重试";
    private const string TimeoutMessage = "连接超时，请检查网络后重试";

    private readonly HttpClient _http;

    public AuthClient(HttpClient http) => _http = http;

    /// <summary>账号接口用的 HTTP 客户端：走系统代理（自家域名能直连时直连），30 秒超时。</summary>
    public static HttpClient CreateHttpClient() => SystemProxy.CreateHttpClient(TimeSpan.FromSeconds(30));

    /// <summary>桌面登录。成功返回登录结果；被拒、返回内容不可信或网络失败都抛 <see cref="AuthException"/>。</summary>
    public async Task<DesktopLoginSuccess> LoginAsync(
        string username, string password, string deviceName, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["username"] = username,
            ["password"] = password,
            ["platform"] = AppIdentity.Platform,
            ["version"] = AppIdentity.Version,
        };
        // A blank device name is left out of the body rather than sent empty.
        if (!string.IsNullOrWhiteSpace(deviceName)) body["device_name"] = deviceName;

        var (status, payload) = await SendOrThrowAsync(HttpMethod.Post, EllaRaApi.Login, body, null, cancellationToken);
        // Non-2xx replies pass the server's error text and code, taken through ErrorOf and CodeOf,
        // into AuthException; AuthFailure builds the message from the status and that text.
        if (status is < 200 or > 299)
            throw new AuthException(status, AuthFailure.Message(status, ErrorOf(payload)), CodeOf(payload));
        // A 2xx reply whose body is not a JSON object is rejected before the endpoint and
        // credential checks.
        if (payload is null)
            throw new AuthException(status, "登录失败：服务器返回的内容读不懂，请稍后重试");
        // 客户端地址不在受信任的主机上：不保存、不连接。
        if (!ServerEventParser.HasTrustedClientEndpoint(payload))
            throw new AuthException(status, EllaRaApi.UntrustedClientEndpoint);
        // A login is accepted only after both the trusted-endpoint check and a successful parse;
        // if either fails, AuthException is raised carrying the 2xx status.
        return ServerEventParser.ParseLoginSuccess(payload)
            ?? throw new AuthException(status, "登录失败：服务器没有返回有效的登录凭据，请稍后重试");
    }

    /// <summary>退出登录，吊销这台设备的令牌。尽力而为：服务端怎么回都不在意，网络异常照常抛出由调用方吞掉。</summary>
    public async Task LogoutAsync(string token, CancellationToken cancellationToken = default)
    {
        // An invalid token skips the call entirely, so nothing is sent.
        if (!TokenRules.IsValid(token)) return;
        using var request = Request(HttpMethod.Post, EllaRaApi.Logout, new JsonObject(), token);
        // The response is disposed unread; only transport errors reach the caller.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>注册页的配置（要不要邀请码、零售/企业名称）。拿不到时返回 <see cref="RegisterOptions.Unknown"/>，下次再取。</summary>
    public async Task<RegisterOptions> FetchRegisterOptionsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var (status, payload) = await SendAsync(HttpMethod.Get, EllaRaApi.RegisterOptions, null, null, cancellationToken);
            // Any non-2xx status yields Unknown, the same as a transport failure.
            return status is >= 200 and <= 299 ? RegisterOptions.Parse(payload) : RegisterOptions.Unknown;
        }
        catch (Exception ex) when (IsTransport(ex, cancellationToken))
        {
            return RegisterOptions.Unknown;
        }
    }

    /// <summary>
    /// 核验邀请码（原文或邀请链接都行）。有效时返回要加入的公司名（内部员工邀请返回
    /// <see cref="RegisterForm.InternalInviteLabel"/>）；无效、已停用或查不到时返回 null。
    /// </summary>
    public async Task<string?> CheckInviteAsync(string invite, CancellationToken cancellationToken = default)
    {
        var token = RegisterForm.InviteToken(invite);
        // An input from which no token can be extracted returns null without a request.
        if (token.Length == 0) return null;
        try
        {
            var (status, payload) = await SendAsync(HttpMethod.Get, EllaRaApi.Invite(token), null, null, cancellationToken);
            if (status is < 200 or > 299 || payload is null) return null;
            // valid counts only when it is present as a JSON value: an explicit false rejects,
            // while a missing valid leaves the decision to the company and internal fields.
            if (payload["valid"] is JsonValue && !Json.Bool(payload["valid"])) return null;
            // The company name is read from company.name when company is an object; otherwise the
            // code tries company, company_name, then name.
            var company = payload["company"] is JsonObject nested
                ? Json.String(nested["name"])
                : Json.String(payload["company"]) ?? Json.String(payload["company_name"]) ?? Json.String(payload["name"]);
            if (company is not null) return company;
            // Without a name, an internal flag or an explicit valid true still counts as valid and
            // returns the internal-invite label. Example: {"valid":true} returns that label.
            return Json.Bool(payload["internal"]) || Json.Bool(payload["valid"]) ? RegisterForm.InternalInviteLabel : null;
        }
        catch (Exception ex) when (IsTransport(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>提交注册。成功时返回服务端的完成提示（没有时为 null）；被拒或网络失败抛 <see cref="AuthException"/>。</summary>
    public async Task<string?> RegisterAsync(
        string invite, string username, string email, string realName, string password,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["username"] = username,
            ["email"] = email,
            ["real_name"] = realName,
            ["password"] = password,
        };
        var token = RegisterForm.InviteToken(invite);
        // The invite is sent only when RegisterForm.InviteToken extracts a non-empty token, so a
        // blank invite is omitted.
        if (token.Length > 0) body["invite"] = token;

        var (status, payload) = await SendOrThrowAsync(HttpMethod.Post, EllaRaApi.Register, body, null, cancellationToken);
        if (status is < 200 or > 299)
            throw new AuthException(status, ErrorOf(payload) ?? RegisterFailure(status), CodeOf(payload));
        return Json.String(payload?["message"]) ?? Json.String(payload?["notice"]);
    }

    /// <summary>已登录时改密。成功时带回轮换后的新设备令牌；网络失败返回 <see cref="PasswordChangeOutcome.Network"/>。</summary>
    public async Task<PasswordChangeOutcome> ChangePasswordAsync(
        string token, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        if (!TokenRules.IsValid(token)) return PasswordChangeOutcome.SignedOut;
        var body = new JsonObject
        {
            ["current_password"] = currentPassword,
            ["new_password"] = newPassword,
        };
        try
        {
            var (status, payload) = await SendAsync(HttpMethod.Post, EllaRaApi.ChangePassword, body, token, cancellationToken);
            return PasswordChangeOutcome.From(status, payload);
        }
        catch (Exception ex) when (IsTransport(ex, cancellationToken))
        {
            return PasswordChangeOutcome.Network;
        }
    }

    /// <summary>用当前密码确认后注销账号。网络失败返回 <see cref="AccountDeletionOutcome.Network"/>。</summary>
    public async Task<AccountDeletionOutcome> DeleteAccountAsync(
        string token, string password, CancellationToken cancellationToken = default)
    {
        // An invalid token is reported exactly like a 401 reply, so callers see Unauthorized
        // without any request being sent.
        if (!TokenRules.IsValid(token)) return AccountDeletionOutcome.From(401, null);
        try
        {
            var (status, payload) = await SendAsync(HttpMethod.Post, EllaRaApi.DeleteAccount,
                new JsonObject { ["password"] = password }, token, cancellationToken);
            return AccountDeletionOutcome.From(status, payload);
        }
        catch (Exception ex) when (IsTransport(ex, cancellationToken))
        {
            return AccountDeletionOutcome.Network;
        }
    }

    /// <summary>换一个免登录打开网页控制台的一次性地址；任何失败都退回控制台首页。</summary>
    public Task<Uri> WebHandoffAsync(string? token, CancellationToken cancellationToken = default) =>
        WebHandoffAsync(token, EllaRaApi.DashboardPath, cancellationToken);

    /// <summary>同上，但落到网页上的 <paramref name="path"/>；失败时退回这个页面本身。</summary>
    public Task<Uri> WebHandoffAsync(string? token, string path, CancellationToken cancellationToken = default) =>
        WebHandoff.ResolveAsync(_http, token ?? string.Empty, path, cancellationToken);

    // MARK: - HTTP

    private static HttpRequestMessage Request(HttpMethod method, Uri url, JsonObject? body, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.UserAgent.ParseAdd("EllaRa/" + AppIdentity.Version);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // 令牌只发给自家源站。
        if (token is not null && EllaRaApi.NeedsAuth(url))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Bodies are encoded by Json.Encode and labelled application/json with charset utf-8; a
        // null body, as in the GET calls, sends no content at all.
        if (body is not null)
        {
            request.Content = new ByteArrayContent(Json.Encode(body))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
            };
        }
        return request;
    }

    private async Task<(int Status, JsonObject? Payload)> SendAsync(
        HttpMethod method, Uri url, JsonObject? body, string? token, CancellationToken cancellationToken)
    {
        using var request = Request(method, url, body, token);
        // ResponseContentRead buffers the whole body before this returns, so the following byte
        // read works on data already received, and Json.Dictionary turns those bytes into the
        // payload.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        return ((int)response.StatusCode, Json.Dictionary(bytes));
    }

    /// <summary>同 <see cref="SendAsync"/>，但把断网、超时翻成 <see cref="AuthException"/>（状态 0）。</summary>
    private async Task<(int Status, JsonObject? Payload)> SendOrThrowAsync(
        HttpMethod method, Uri url, JsonObject? body, string? token, CancellationToken cancellationToken)
    {
        try
        {
            return await SendAsync(method, url, body, token, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the client's timeout and becomes status
            // 0 with the timeout message; the caller's own cancellation is rethrown as is.
            throw new AuthException(0, TimeoutMessage, null, ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new AuthException(0, NetworkMessage, null, ex);
        }
    }

    /// <summary>
    /// Transport errors are HTTP and IO failures plus timeouts; a cancellation the caller requested
    /// is not one, so it propagates out of the methods that catch.
    /// </summary>
    private static bool IsTransport(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException or IOException
        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Error text is looked up in order: a string error, then error.message when error is an
    /// object, then a top-level message. Example: {"error":{"message":"m"}} gives m.
    /// </summary>
    private static string? ErrorOf(JsonObject? payload) =>
        Json.String(payload?["error"]) is { } error ? error
        : payload?["error"] is JsonObject nested ? Json.String(nested["message"])
        : Json.String(payload?["message"]);

    /// <summary>
    /// The code is a top-level code string or, failing that, error.code when error is an object.
    /// </summary>
    private static string? CodeOf(JsonObject? payload) =>
        Json.String(payload?["code"]) ?? (payload?["error"] is JsonObject nested ? Json.String(nested["code"]) : null);

    /// <summary>
    /// Fallback messages for registration failures when the server sends no error text; any other
    /// status gets the generic one.
    /// </summary>
    private static string RegisterFailure(int status) => status switch
    {
        400 => "注册信息不完整或格式不对",
        403 => "邀请码无效或已停用",
        409 => "用户名或邮箱已经被注册",
        429 => "尝试过于频繁，请稍后再试",
        _ => "注册失败，请稍后重试",
    };
}
