// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：客户端会调用的 REST 接口（EllaRaApi 里的路径）——桌面登录/登出、注册配置、邀请码、注册、
// 改密（换发令牌）、注销账号、网页接力、客户端通知、附件上传（整传与分片）和下载、智能体头像；
// 更新源（/app/win/… 的 appcast、预发布名单和安装包）；以及给测试用的几个钩子（/standin/…）。请求体的形状客户端里没有定论，这里 JSON、表单都收、字段名也宽容。
// 不管请求的 Host 是什么（测试把 app.example 指到 127.0.0.1），一律照常应答。

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace EllaRa.StandIn;

internal static class RestEndpoints
{
    const long AvatarMaxBytes = 4 * 1024 * 1024;

    public static void Map(WebApplication app, Hub hub)
    {
        var state = hub.State;

        // ---- 登录与账号 ----------------------------------------------------------

        app.MapPost("/api/auth/desktop/login", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            var username = Field(body, "username", "login", "account", "email")?.Trim();
            var password = Field(body, "password")?.Replace("\r", "").Replace("\n", "");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return Error(400, "请填写完整登录信息", "bad_request");
            lock (state.Gate)
            {
                var account = state.Accounts.GetValueOrDefault(username)
                    ?? state.Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, username, StringComparison.OrdinalIgnoreCase) && a.Email.Length > 0);
                if (account is null) return Error(401, "账号不存在", "user_not_found");
                if (account.Password != password) return Error(401, "用户名或密码错误", "bad_credentials");
                var deviceName = Field(body, "device_name", "deviceName", "device") ?? "desktop";
                var token = state.IssueToken(account, state.NewId("dev"), deviceName);
                return Results.Json(new JsonObject
                {
                    ["token"] = token.Token, ["device_id"] = token.DeviceId, ["user"] = state.UserJson(account),
                    ["agents"] = state.Roster(account),
                    ["client"] = new JsonObject { ["url"] = state.Options.PublicClientSocket, ["protocol"] = "ellara-client/1" },
                });
            }
        });

        app.MapPost("/api/auth/desktop/logout", (HttpContext ctx) =>
        {
            lock (state.Gate)
                if (Bearer(ctx) is { } token) state.Tokens.Remove(token);
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/api/auth/register-options", () => Results.Json(new JsonObject
        {
            ["inviteRequired"] = state.Options.InviteRequired,
            ["retail"] = new JsonObject { ["name"] = "EllaRa 个人版", ["requireApproval"] = false },
            ["domainCompany"] = null,
        }));

        app.MapGet("/api/auth/invite", (string? token) =>
        {
            lock (state.Gate)
                return InviteCode(token) is { } code && state.Invites.TryGetValue(code, out var company)
                    ? Results.Json(new JsonObject
                    {
                        ["ok"] = true, ["valid"] = true, ["company_name"] = company,
                        ["company"] = new JsonObject { ["name"] = company },
                    })
                    : Error(404, "邀请码无效或已过期", "invalid_invite");
        });

        app.MapPost("/api/auth/register", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            var username = Field(body, "username", "login")?.Trim();
            var password = Field(body, "password");
            var invite = InviteCode(Field(body, "invite", "invite_token", "inviteToken", "token", "code"));
            lock (state.Gate)
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    return Error(400, "请填写用户名和密码", "bad_request");
                if (password.Length < state.Options.PasswordMinLength)
                    return Error(400, $"密码至少 {state.Options.PasswordMinLength} 个字符", "weak_password");
                if (state.Accounts.ContainsKey(username)) return Error(409, "用户名已被占用", "username_taken");
                string? company = null;
                if (invite is not null && !state.Invites.TryGetValue(invite, out company))
                    return Error(400, "邀请码无效或已过期", "invalid_invite");
                if (state.Options.InviteRequired && company is null) return Error(400, "注册需要邀请码", "invite_required");
                var account = state.CreateAccount(username, password);
                account.Email = Field(body, "email")?.Trim() ?? "";
                account.Nickname = Field(body, "real_name", "realName", "name", "nickname")?.Trim() is { Length: > 0 } n ? n : username;
                state.CreateAgent(account, "助手");
                return Results.Json(new JsonObject
                {
                    ["ok"] = true, ["user"] = state.UserJson(account),
                    ["message"] = company is null ? "注册成功，现在可以登录了" : $"注册成功，已加入 {company}",
                });
            }
        });

        app.MapPost("/api/auth/change-password", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            TokenRow? issued;
            Account? account;
            lock (state.Gate)
            {
                var token = Bearer(ctx);
                account = state.ByToken(token);
                if (account is null) return Error(401, "登录已失效，请重新登录", "unauthorized");
                var current = Field(body, "current_password", "currentPassword", "old_password", "oldPassword", "password");
                var next = Field(body, "new_password", "newPassword");
                if (current != account.Password) return Error(400, "当前密码不正确", "bad_password", ok: false);
                if (string.IsNullOrEmpty(next) || next.Length < state.Options.PasswordMinLength)
                    return Error(400, $"新密码至少 {state.Options.PasswordMinLength} 个字符", "weak_password", ok: false);
                var old = state.Tokens[token!];
                account.Password = next;
                state.RevokeTokens(account.Id);   // 所有旧令牌作废；这台设备换发新令牌
                issued = state.IssueToken(account, old.DeviceId, old.DeviceName);
            }
            // 别的设备得用新密码重新登录；这台设备的连接留着，客户端会拿新令牌自己重连。
            hub.Kick(account, "密码已修改，请重新登录", c => !string.Equals(c.DeviceId, issued.DeviceId, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new JsonObject { ["ok"] = true, ["token"] = issued.Token, ["device_id"] = issued.DeviceId });
        });

        app.MapPost("/api/auth/delete-account", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            Account? account;
            lock (state.Gate)
            {
                account = state.ByToken(Bearer(ctx));
                if (account is null) return Error(401, "登录已失效，请重新登录", "unauthorized");
                if (Field(body, "password") is { } password && password != account.Password)
                    return Error(403, "密码不正确", "bad_password", ok: false);
                state.Accounts.Remove(account.Username);
                state.RevokeTokens(account.Id);
                foreach (var id in state.Attachments.Values.Where(x => x.OwnerId == account.Id).Select(x => x.Id).ToList())
                    state.Attachments.Remove(id);
            }
            hub.Kick(account, "账号已注销");
            return Results.Json(new JsonObject { ["ok"] = true, ["deleted"] = true });
        });

        app.MapPost("/api/auth/desktop/web-handoff", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            var redirect = Field(body, "redirect") ?? "/dashboard";
            lock (state.Gate)
            {
                if (state.ByToken(Bearer(ctx)) is not { } account) return Error(401, "登录已失效，请重新登录", "unauthorized");
                if (!redirect.StartsWith('/') || redirect.StartsWith("//", StringComparison.Ordinal))
                    return Error(400, "redirect 必须是站内路径", "bad_request");
                var code = StandInState.NewToken()[4..];
                state.Handoffs[code] = (account.Id, redirect);
                return Results.Json(new JsonObject
                {
                    ["url"] = state.Options.PublicOrigin.TrimEnd('/') + "/api/auth/web-handoff?code=" + code,
                });
            }
        });

        app.MapGet("/api/auth/web-handoff", (string? code) =>
        {
            lock (state.Gate)
                return code is not null && state.Handoffs.Remove(code, out var handoff)
                    ? Results.Redirect(handoff.Redirect)
                    : Error(400, "接力码无效或已用过", "bad_code");
        });

        // ---- 客户端通知 ----------------------------------------------------------

        app.MapGet("/api/client/notices", (HttpContext ctx, long? after) =>
        {
            lock (state.Gate)
            {
                if (state.ByToken(Bearer(ctx)) is null) return Error(401, "登录已失效，请重新登录", "unauthorized");
                var rows = state.Notices.Where(n => (J.L(n["id"]) ?? 0) > (after ?? 0)).Select(n => (JsonNode)n.DeepClone()).ToList();
                return Results.Json(new JsonObject
                {
                    ["notices"] = J.Arr(rows), ["cursor"] = state.Notices.Count == 0 ? after ?? 0 : state.Notices.Max(n => J.L(n["id"]) ?? 0),
                });
            }
        });

        // ---- 附件 ----------------------------------------------------------------

        app.MapPost("/api/client/attachments", async (HttpContext ctx) =>
        {
            if (Owner(ctx) is not { } owner) return Error(401, "登录已失效，请重新登录", "unauthorized");
            var files = new List<(string Name, string Type, byte[] Data)>();
            if (IsMultipart(ctx.Request))
            {
                var form = await ctx.Request.ReadFormAsync();
                foreach (var file in form.Files)
                {
                    using var buffer = new MemoryStream();
                    await file.CopyToAsync(buffer);
                    files.Add((file.FileName is { Length: > 0 } fn ? fn : file.Name, file.ContentType ?? "application/octet-stream", buffer.ToArray()));
                }
            }
            else
            {
                using var buffer = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(buffer);
                files.Add((FileNameOf(ctx.Request) ?? "file", ctx.Request.ContentType ?? "application/octet-stream", buffer.ToArray()));
            }
            if (files.Count == 0 || files.All(f => f.Data.Length == 0)) return Error(400, "没有收到文件内容", "empty");
            var saved = files.Select(f => Store(state, owner, f.Name, f.Type, f.Data)).ToList();
            var reply = saved[0].ToJson();
            reply["ok"] = true;
            reply["ids"] = J.Arr(saved.Select(s => s.Id));
            reply["attachments"] = J.Arr(saved.Select(s => (JsonNode)s.ToJson()));
            return Results.Json(reply);
        });

        app.MapPost("/api/client/attachments/chunked/init", async (HttpContext ctx) =>
        {
            if (Owner(ctx) is not { } owner) return Error(401, "登录已失效，请重新登录", "unauthorized");
            var body = await BodyAsync(ctx.Request);
            var upload = new ChunkedUpload
            {
                Id = state.NewId("up"), OwnerId = owner,
                Name = Field(body, "name", "filename", "file_name") ?? "file",
                ContentType = Field(body, "content_type", "contentType", "mime") ?? "application/octet-stream",
                DeclaredBytes = J.L(body["bytes"] ?? body["size"] ?? body["total_bytes"]),
            };
            lock (state.Gate) state.Uploads[upload.Id] = upload;
            return Results.Json(new JsonObject
            {
                ["upload_id"] = upload.Id, ["uploadId"] = upload.Id, ["chunk_size"] = 4 * 1024 * 1024,
            });
        });

        app.MapMethods("/api/client/attachments/chunked/{uploadId}/{index:int}", ["PUT", "POST"], async (HttpContext ctx, string uploadId, int index) =>
        {
            if (Owner(ctx) is not { } owner) return Error(401, "登录已失效，请重新登录", "unauthorized");
            byte[] data;
            if (IsMultipart(ctx.Request))
            {
                var form = await ctx.Request.ReadFormAsync();
                using var buffer = new MemoryStream();
                if (form.Files.Count > 0) await form.Files[0].CopyToAsync(buffer);
                data = buffer.ToArray();
            }
            else
            {
                using var buffer = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(buffer);
                data = buffer.ToArray();
            }
            lock (state.Gate)
            {
                if (!state.Uploads.TryGetValue(uploadId, out var upload) || upload.OwnerId != owner)
                    return Error(404, "没有这次上传", "not_found");
                upload.Parts[index] = data;
                return Results.Json(new JsonObject
                {
                    ["ok"] = true, ["index"] = index, ["bytes"] = data.Length,
                    ["received"] = upload.Parts.Values.Sum(p => (long)p.Length),
                });
            }
        });

        app.MapPost("/api/client/attachments/chunked/{uploadId}/complete", (HttpContext ctx, string uploadId) =>
        {
            if (Owner(ctx) is not { } owner) return Error(401, "登录已失效，请重新登录", "unauthorized");
            ChunkedUpload? upload;
            lock (state.Gate)
            {
                if (!state.Uploads.TryGetValue(uploadId, out upload) || upload.OwnerId != owner)
                    return Error(404, "没有这次上传", "not_found");
                var indexes = upload.Parts.Keys.ToList();
                var first = indexes.Count == 0 ? 0 : indexes[0];
                if (indexes.Count == 0 || indexes.Where((k, i) => k != first + i).Any())
                    return Error(400, "分片不连续", "missing_parts");
                var total = upload.Parts.Values.Sum(p => (long)p.Length);
                if (upload.DeclaredBytes is { } declared && declared != total)
                    return Error(400, $"收到 {total} 字节，声明的是 {declared} 字节", "size_mismatch");
                state.Uploads.Remove(uploadId);
            }
            var saved = Store(state, owner, upload.Name, upload.ContentType, upload.Parts.Values.SelectMany(p => p).ToArray());
            var reply = saved.ToJson();
            reply["ok"] = true;
            return Results.Json(reply);
        });

        app.MapGet("/api/client/attachments/{id}", (HttpContext ctx, string id) =>
        {
            if (Owner(ctx) is not { } owner) return Error(401, "登录已失效，请重新登录", "unauthorized");
            lock (state.Gate)
            {
                if (!state.Attachments.TryGetValue(id, out var file)) return Error(404, "附件不存在", "not_found");
                if (file.OwnerId != owner) return Error(403, "无权读取这个附件", "forbidden");
                return Results.File(file.Data, file.ContentType, file.Name);
            }
        });

        // ---- 智能体头像 ------------------------------------------------------------

        app.MapPut("/api/client/agents/{id}/avatar", async (HttpContext ctx, string id) =>
        {
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            var data = buffer.ToArray();
            Account? account;
            lock (state.Gate)
            {
                account = state.ByToken(Bearer(ctx));
                if (account is null) return Error(401, "登录已失效，请重新登录", "unauthorized");
                if (account.Agent(id) is not { } agent) return Error(404, "没有这个智能体", "not_found");
                if (data.LongLength > AvatarMaxBytes) return Error(413, "头像不能超过 4 MB", "too_large");
                if (J.ImageType(data) is null) return Error(415, "头像必须是 PNG、JPEG、GIF 或 WebP 图片", "not_image");
                agent.Avatar = data;
                agent.AvatarVersion++;
            }
            hub.Publish(account, AgentsOf(state, account));
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapDelete("/api/client/agents/{id}/avatar", (HttpContext ctx, string id) =>
        {
            Account? account;
            lock (state.Gate)
            {
                account = state.ByToken(Bearer(ctx));
                if (account is null) return Error(401, "登录已失效，请重新登录", "unauthorized");
                if (account.Agent(id) is not { } agent) return Error(404, "没有这个智能体", "not_found");
                agent.Avatar = null;
                agent.AvatarVersion++;
            }
            hub.Publish(account, AgentsOf(state, account));
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/api/client/agents/{id}/avatar", (HttpContext ctx, string id) =>
        {
            lock (state.Gate)
            {
                if (state.ByToken(Bearer(ctx)) is not { } account) return Error(401, "登录已失效，请重新登录", "unauthorized");
                return account.Agent(id)?.Avatar is { } image
                    ? Results.File(image, J.ImageType(image) ?? "application/octet-stream")
                    : Error(404, "没有自定义头像", "not_found");
            }
        });

        // ---- 更新源：updates.example 上的 appcast 和预发布名单，app.example 上的安装包 --------------

        // 替身没有产品的签名私钥，用自己临时生成的一把签：长度、SHA-256 都对，UpdateVerifier 在签名这一步拒收。
        var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        static byte[] Package(string version, bool preview) =>
            Encoding.UTF8.GetBytes($"EllaRa stand-in {(preview ? "preview " : "")}installer {version}\n");
        static string PackageName(string version, bool preview) => (preview ? "EllaRa-Preview-Setup-" : "EllaRa-Setup-") + version + ".exe";
        IResult Appcast(bool preview)
        {
            var channel = new XElement("channel", new XElement("title", preview ? "EllaRa Preview" : "EllaRa"));
            if (state.Options.ReleaseVersion is { Length: > 0 } version)
            {
                var data = Package(version, preview);
                var hash = SHA256.HashData(data);
                channel.Add(new XElement("item",
                    new XElement("title", version), new XElement("version", version), new XElement("build", BuildOf(version)),
                    new XElement("pubDate", DateTimeOffset.UtcNow.ToString("R")), new XElement("description", $"替身服务器发布的 {version}"),
                    new XElement("enclosure",
                        new XAttribute("url", $"{state.Options.PublicOrigin}/app/win/{(preview ? "preview/" : "")}{PackageName(version, preview)}"),
                        new XAttribute("length", data.Length), new XAttribute("sha256", Convert.ToHexStringLower(hash)),
                        new XAttribute("signature", Convert.ToBase64String(signer.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence))),
                        new XAttribute("type", "application/octet-stream"))));
            }
            return Results.Text(new XDocument(new XElement("rss", new XAttribute("version", "2.0"), channel)).ToString(), "application/xml");
        }
        IResult Installer(string file, bool preview) =>
            state.Options.ReleaseVersion is { Length: > 0 } version && file == PackageName(version, preview)
                ? Results.File(Package(version, preview), "application/octet-stream", file)
                : Error(404, "没有这个安装包", "not_found");

        app.MapGet("/app/win/appcast-win.xml", () => Appcast(preview: false));
        app.MapGet("/app/win/preview/appcast-win.xml", () => Appcast(preview: true));
        app.MapGet("/app/win/{file}", (string file) => Installer(file, preview: false));
        app.MapGet("/app/win/preview/{file}", (string file) => Installer(file, preview: true));
        // 预发布名单：替身上的每个账号和它登记过的设备都在名单里（存的是 SHA-256，和 PrereleaseChannel.Hash 一样）。
        app.MapGet("/app/win/preview/allow.json", () =>
        {
            static string Hash(string id) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())));
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["version"] = 1,
                    ["devices"] = J.Arr(state.Accounts.Values.SelectMany(a => a.Devices.Keys).Select(Hash)),
                    ["accounts"] = J.Arr(state.Accounts.Values.Select(a => Hash(a.Id.ToString(CultureInfo.InvariantCulture)))),
                });
        });

        // ---- 测试钩子（真服务器没有）---------------------------------------------------

        app.MapPost("/standin/local-request", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            var username = Field(body, "username");
            var method = Field(body, "method");
            if (username is null || method is null) return Error(400, "需要 username 和 method", "bad_request");
            try
            {
                var result = await hub.RequestLocalAsync(username, method, body["params"] as JsonObject, Field(body, "agent_id"),
                    Field(body, "device_id"), TimeSpan.FromMilliseconds(J.L(body["timeout_ms"]) ?? 30_000), ctx.RequestAborted);
                return Results.Json(LocalJson(result));
            }
            catch (InvalidOperationException error) { return Error(409, error.Message, "no_connection"); }
            catch (TimeoutException) { return Error(504, "客户端没有在时限内回 local.result", "timeout"); }
        });

        app.MapGet("/standin/local-results", () => Results.Json(J.Arr(hub.LocalResults.Select(r => (JsonNode)LocalJson(r)))));

        app.MapPost("/standin/drop", (string? username) => Results.Json(new JsonObject { ["dropped"] = hub.Drop(username) }));

        app.MapPost("/standin/accounts", async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx.Request);
            var username = Field(body, "username");
            var password = Field(body, "password");
            if (username is null || password is null) return Error(400, "需要 username 和 password", "bad_request");
            lock (state.Gate)
            {
                if (state.Accounts.ContainsKey(username)) return Error(409, "用户名已被占用", "username_taken");
                var account = state.CreateAccount(username, password);
                state.CreateAgent(account, "助手");
                return Results.Json(new JsonObject { ["user"] = state.UserJson(account), ["agents"] = state.Roster(account) });
            }
        });
    }

    // ---- 小工具 -------------------------------------------------------------------

    /// <summary>appcast 的 build 号从版本号算：1.2.3 → 1002003（主版本 × 1000000 + 次版本 × 1000 + 修订号）。</summary>
    static int BuildOf(string version)
    {
        var parts = version.Split('.', '-', '+').Take(3).Select(p => int.TryParse(p, out var n) ? n : 0).ToList();
        while (parts.Count < 3) parts.Add(0);
        return Math.Max(1, parts[0] * 1_000_000 + parts[1] * 1_000 + parts[2]);
    }

    static JsonObject AgentsOf(StandInState state, Account account)
    {
        lock (state.Gate)
            return new JsonObject { ["type"] = "agents", ["agents"] = state.Roster(account), ["entitlement"] = state.Entitlement(account) };
    }

    static JsonObject LocalJson(LocalResult r) => new()
    {
        ["id"] = r.Id, ["username"] = r.Username, ["device_id"] = r.DeviceId, ["method"] = r.Method,
        ["accepted"] = r.Accepted, ["ok"] = r.Ok, ["result"] = r.Result?.DeepClone(), ["code"] = r.Code, ["error"] = r.Error,
    };

    static Attachment Store(StandInState state, long owner, string name, string type, byte[] data)
    {
        lock (state.Gate)
        {
            var file = new Attachment("att_" + StandInState.NewToken()[4..20], owner, Path.GetFileName(name), type, data, J.NowMs);
            state.Attachments[file.Id] = file;
            return file;
        }
    }

    static string? FileNameOf(HttpRequest request) =>
        request.Headers["X-File-Name"].FirstOrDefault() is { Length: > 0 } header ? Uri.UnescapeDataString(header)
        : request.Query["name"].FirstOrDefault() ?? request.Query["filename"].FirstOrDefault()
        ?? (Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(request.Headers.ContentDisposition.ToString(), out var cd)
            ? (cd.FileNameStar.Value ?? cd.FileName.Value)?.Trim('"') : null);

    static bool IsMultipart(HttpRequest request) =>
        request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true;

    static string? Bearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.FirstOrDefault() is { } header
        && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;

    static long? Owner(HttpContext ctx)
    {
        var state = ctx.RequestServices.GetRequiredService<StandInState>();
        lock (state.Gate) return state.ByToken(Bearer(ctx))?.Id;
    }

    /// <summary>邀请：原样的邀请码，或带 invite= / token= 的链接，或 …/ai/&lt;码&gt;。</summary>
    static string? InviteCode(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https")) return text;
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(url.Query);
        if (query.TryGetValue("invite", out var invite) && invite.Count > 0) return invite[0];
        if (query.TryGetValue("token", out var token) && token.Count > 0) return token[0];
        var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var ai = Array.IndexOf(segments, "ai");
        return ai >= 0 && ai + 1 < segments.Length ? segments[ai + 1] : text;
    }

    static IResult Error(int status, string message, string code, bool? ok = null)
    {
        var body = new JsonObject { ["error"] = message, ["code"] = code };
        if (ok is not null) body["ok"] = ok;
        return Results.Json(body, statusCode: status);
    }

    /// <summary>请求体读成一个对象：JSON，或表单（x-www-form-urlencoded / multipart 的文字字段）。</summary>
    static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            var result = new JsonObject();
            foreach (var (key, value) in form) result[key] = value.ToString();
            return result;
        }
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? [] : J.Parse(text) ?? [];
    }

    static string? Field(JsonObject body, params string[] names) =>
        names.Select(n => J.S(body[n])).FirstOrDefault(v => !string.IsNullOrEmpty(v));
}
