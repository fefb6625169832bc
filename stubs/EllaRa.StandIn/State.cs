// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：它在内存里持有的全部东西（账号、令牌、设备、智能体、聊天记录、群、附件、偏好、
// 共享空间、事件日志）和读写 JSON 的小工具。所有回答都从这里的状态算出来，没有写死的回包。
// 一把锁（StandInState.Gate）管住全部状态；发帧只往各连接的发件队列里放，不在锁里等网络。

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EllaRa.StandIn;

/// <summary>可在启动前调整的行为（默认值对测试和手动联调都合适）。</summary>
public sealed class StandInOptions
{
    /// <summary>登录回包里给客户端的 REST 源：客户端只信 app.example。</summary>
    public string PublicOrigin { get; set; } = "https://app.example";

    /// <summary>登录回包里的 client.url：客户端要求 wss、受信主机、路径 /client。</summary>
    public string PublicClientSocket { get; set; } = "wss://app.example/client";

    /// <summary>工作区浏览（workspace_list / workspace_read）读的目录；null = 没有工作区。</summary>
    public string? WorkspaceFolder { get; set; }

    public int HeartbeatIntervalMs { get; set; } = 15_000;

    /// <summary>智能体开始回答前的停顿（测 abort / 断线续传时调大）。</summary>
    public TimeSpan FirstTokenDelay { get; set; } = TimeSpan.Zero;

    /// <summary>两个 delta 之间的停顿。</summary>
    public TimeSpan StepDelay { get; set; } = TimeSpan.FromMilliseconds(15);

    public int MaxAgents { get; set; } = 20;

    /// <summary>更新源里“最新发布”的版本号（如 1.2.3）；null = 更新源里没有版本。</summary>
    public string? ReleaseVersion { get; set; }
    public bool InviteRequired { get; set; }
    public int PasswordMinLength { get; set; } = 10;

    /// <summary>hello_ok.features：客户端只打开这里列出的功能。</summary>
    public HashSet<string> Features { get; } = new(StringComparer.Ordinal)
    {
        "heartbeat_v1", "focus_v1", "session_status_v1", "terminal_reason_v1", "stop_text_plain_v1",
        "reliable_send_v1", "attachments", "send_attachments_v1", "message_delete_v1", "read_state_v1",
        "local_ack_v1", "model_control_v1", "agent_management_v1", "agent_persona_v1", "agent_avatar_preset_v1",
        "agent_interop_v1", "groups_v1", "group_attachments_v1", "agent_workspace_v1", "agent_workspace_read_v1",
        "devices_v1", "capability_management_v1", "capability_catalog_v1", "bot_templates_v1", "bot_templates_v2",
        "conversation_prefs_v1", "main_bot_v1", "sidebar_group_reorder_v1", "shared_space_v1",
        "shared_space_api_v1", "voice_input_v1", "voice_call_v1", "device_agent_share_v1", "group_humans_v1",
        "routines_v1", "bot_templates_v3", "capability_public_catalog_v1", "capability_search_v1",
        "agent_exchange_history_v1",
    };
}

internal sealed class Account
{
    public required long Id { get; init; }
    public required string Username { get; init; }
    public required string Password { get; set; }
    public string Email { get; set; } = "";
    public string Nickname { get; set; } = "";
    public readonly List<AgentRow> Agents = [];
    public readonly Dictionary<string, Chat> Chats = new(StringComparer.Ordinal);
    public readonly List<GroupRow> Groups = [];
    public readonly Dictionary<string, DeviceRow> Devices = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Reads = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonObject> Prefs = new(StringComparer.Ordinal);
    public readonly List<JsonObject> SidebarGroups = [];
    public JsonObject MainBot = new() { ["daily_report"] = true, ["daily_time"] = "09:00", ["intro_seen"] = false };
    public string? PrimaryKey;
    public readonly Dictionary<string, Installation> Capabilities = new(StringComparer.Ordinal);
    public readonly List<SpaceRow> Spaces = [];
    /// <summary>智能体之间的协作（agent_relay）记录，agent_exchange_list 从这里答。</summary>
    public readonly List<JsonObject> Relays = [];
    /// <summary>问过用户、还没答的问题（question_id → 问它的智能体）。</summary>
    public readonly Dictionary<string, string> Questions = new(StringComparer.Ordinal);
    /// <summary>向用户要凭据的卡片（request_id → 智能体、能力 key）。</summary>
    public readonly Dictionary<string, (string AgentId, string Key)> Credentials = new(StringComparer.Ordinal);
    /// <summary>耐久事件日志：每条带 event_seq；重连的 hello.event_cursor 之后的部分会补发。</summary>
    public readonly List<JsonObject> Events = [];
    public long EventSeq;

    public AgentRow? Agent(string? id) =>
        id is null ? null : Agents.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    public Chat ChatOf(string agentId)
    {
        if (!Chats.TryGetValue(agentId, out var chat))
            Chats[agentId] = chat = new Chat();
        return chat;
    }

    public GroupRow? Group(string? id) => Groups.FirstOrDefault(g => g.Id == id);
}

internal sealed class AgentRow
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public string Model { get; set; } = "standin/echo";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public JsonObject? Preset { get; set; }
    public byte[]? Avatar { get; set; }
    public int AvatarVersion { get; set; }
    public bool SelfCreated { get; set; }
    /// <summary>同一智能体一次只跑一个回合；后来的排队（accepted status:"queued"）。</summary>
    public readonly SemaphoreSlim Turns = new(1, 1);
    public readonly Dictionary<string, CancellationTokenSource> Runs = new(StringComparer.Ordinal);
    /// <summary>例行任务（routines 帧里的行：id、name、prompt、schedule_text、enabled……）和每条的运行记录。</summary>
    public readonly List<JsonObject> Routines = [];
    public readonly Dictionary<string, List<JsonObject>> RoutineRuns = new(StringComparer.Ordinal);

    public JsonObject ToJson(StandInState state)
    {
        var row = new JsonObject
        {
            ["id"] = Id, ["name"] = Name, ["model"] = Model,
            ["model_label"] = state.Models.FirstOrDefault(m => m.Ref == Model)?.Label ?? Model,
            ["title"] = Title, ["description"] = Description, ["tags"] = J.Arr(Tags),
            ["location"] = "cloud", ["avatar_style"] = "image", ["self_created"] = SelfCreated, ["can_delete"] = true,
        };
        if (Avatar is not null)
            row["avatar_url"] = $"/api/client/agents/{Uri.EscapeDataString(Id)}/avatar?v={AvatarVersion}";
        if (Preset is not null) row["avatar_preset"] = Preset.DeepClone();
        return row;
    }
}

/// <summary>一个智能体的对话：按时间顺序的消息行（就是 history 帧里的行）。</summary>
internal sealed class Chat
{
    public readonly List<JsonObject> Rows = [];
    public long Seq;
    public string SessionId = "s_1";
    public int Sessions = 1;
    /// <summary>幂等键 → 这次发送的 run_id（重发同一把键只回执，不再跑）。</summary>
    public readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal);
}

internal sealed class GroupRow
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public List<string> Members { get; set; } = [];
    public long CreatedMs { get; init; }
    public long UpdatedMs { get; set; }
    /// <summary>建群的账号；群里的其他人（user id → 显示名）和待接受的邀请（user id → 邀请人名字）。</summary>
    public Account? Owner { get; init; }
    public readonly Dictionary<long, string> Humans = [];
    public readonly Dictionary<long, string> Invited = [];
    public long? LastMessageMs { get; set; }
    public readonly List<JsonObject> Rows = [];
    public long Seq;
    public readonly Dictionary<string, JsonObject> Keys = new(StringComparer.Ordinal);

    public JsonObject ToJson(Account account)
    {
        var names = new JsonObject();
        foreach (var id in Members)
            names[id] = (Owner ?? account).Agent(id)?.Name ?? id;
        var owner = Owner ?? account;
        var humans = new JsonArray(new JsonObject { ["user_id"] = owner.Id.ToString(CultureInfo.InvariantCulture), ["role"] = "owner", ["state"] = "active" });
        var humanNames = new JsonObject { [owner.Id.ToString(CultureInfo.InvariantCulture)] = owner.Nickname };
        foreach (var (id, name) in Humans)
        {
            humans.Add(new JsonObject { ["user_id"] = id.ToString(CultureInfo.InvariantCulture), ["role"] = "member", ["state"] = "active" });
            humanNames[id.ToString(CultureInfo.InvariantCulture)] = name;
        }
        return new JsonObject
        {
            ["id"] = Id, ["name"] = Name, ["members"] = J.Arr(Members), ["member_names"] = names,
            ["created_by"] = "user", ["created_at"] = CreatedMs, ["updated_at"] = UpdatedMs,
            ["last_message_at"] = LastMessageMs, ["owner_user_id"] = owner.Id.ToString(CultureInfo.InvariantCulture),
            ["my_role"] = owner == account ? "owner" : "member", ["humans"] = humans, ["human_names"] = humanNames,
            ["can_add_people"] = owner == account,
        };
    }
}

internal sealed class DeviceRow
{
    public required string Id { get; init; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public long LastSeenMs { get; set; }
    public List<string> Methods { get; set; } = [];
    public JsonObject? Host { get; set; }
    public HashSet<string> SharedAgents { get; } = new(StringComparer.Ordinal);
}

internal sealed record TokenRow(string Token, long AccountId, string DeviceId, string DeviceName);

internal sealed record Attachment(string Id, long OwnerId, string Name, string ContentType, byte[] Data, long CreatedMs)
{
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["attachment_id"] = Id, ["url"] = "/api/client/attachments/" + Id,
        ["name"] = Name, ["content_type"] = ContentType, ["bytes"] = Data.LongLength,
    };
}

internal sealed class ChunkedUpload
{
    public required string Id { get; init; }
    public required long OwnerId { get; init; }
    public string Name { get; init; } = "file";
    public string ContentType { get; init; } = "application/octet-stream";
    public long? DeclaredBytes { get; init; }
    public readonly SortedDictionary<int, byte[]> Parts = [];
}

internal sealed record Installation(bool Enabled, List<string> InputsSet);

internal sealed class SpaceRow
{
    public required long Id { get; init; }
    public required string Name { get; set; }
    public string Purpose { get; set; } = "";
    public List<string> AgentIds { get; set; } = [];
    public long CreatedMs { get; init; }
    /// <summary>建空间的账号；别人的智能体接受邀请后也进 AgentIds。待定的邀请：邀请号 → 行。</summary>
    public Account? Owner { get; init; }
    public readonly Dictionary<long, JsonObject> Invites = [];
}

internal sealed record ModelRow(string Ref, string Label, string Provider);

internal sealed record CatalogItem(string Key, string Name, string Summary, string Kind = "mcp", string Auth = "none");

/// <summary>整个假服务器的内存状态。</summary>
internal sealed class StandInState(StandInOptions options)
{
    public readonly object Gate = new();
    public StandInOptions Options { get; } = options;
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, TokenRow> Tokens = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Attachment> Attachments = new(StringComparer.Ordinal);
    public readonly Dictionary<string, ChunkedUpload> Uploads = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Invites = new(StringComparer.Ordinal);        // 邀请码 → 公司名
    public readonly Dictionary<string, (long AccountId, string Redirect)> Handoffs = new(StringComparer.Ordinal);
    public readonly List<JsonObject> Notices = [];
    public readonly List<ModelRow> Models =
    [
        new("standin/echo", "Echo（原样回声）", "stand-in"),
        new("standin/reverse", "Reverse（倒序回声）", "stand-in"),
    ];
    public readonly List<CatalogItem> Catalog =
    [
        new("web_search", "网页搜索", "让智能体查网页"),
        new("calendar", "日历", "读写日程", "mcp", "token"),
    ];
    public readonly List<JsonObject> BotTemplates =
    [
        new()
        {
            ["id"] = "tpl_writer", ["name"] = "写作助手", ["category"] = "写作", ["summary"] = "帮你改文章",
            ["instructions"] = "把用户的文字改通顺。", ["memory"] = "", ["skills"] = new JsonArray(),
            ["integrations"] = new JsonArray(), ["routines"] = new JsonArray(), ["version"] = 1, ["official"] = true,
        },
        new()
        {
            ["id"] = "tpl_daily", ["name"] = "日报整理", ["category"] = "办公", ["summary"] = "把零散记录整理成日报",
            ["instructions"] = "整理成日报。", ["memory"] = "", ["skills"] = new JsonArray(),
            ["integrations"] = new JsonArray(),
            ["routines"] = new JsonArray(new JsonObject { ["name"] = "每日汇总", ["cron"] = "0 18 * * *" }),
            ["version"] = 2, ["official"] = true,
        },
    ];
    /// <summary>公共技能目录（capability_catalog / capability_search 从这里答）。</summary>
    public readonly List<CatalogItem> PublicCatalog =
    [
        new("web_search", "网页搜索", "让智能体查网页"),
        new("pdf_reader", "PDF 阅读", "读出 PDF 里的文字和表格", "skill"),
        new("translator", "翻译", "中英日互译", "skill"),
        new("calendar", "日历", "读写日程", "mcp", "token"),
    ];
    private long _next;
    private long _accountIds = 1000;
    public long SpaceIds;

    public string NewId(string prefix) => $"{prefix}_{Interlocked.Increment(ref _next)}";

    public static string NewToken() => "edc_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    public Account? AccountById(long id) => Accounts.Values.FirstOrDefault(a => a.Id == id);

    public Account? ByToken(string? token) =>
        token is not null && Tokens.TryGetValue(token, out var row) ? AccountById(row.AccountId) : null;

    public Account CreateAccount(string username, string password)
    {
        var account = new Account { Id = ++_accountIds, Username = username, Password = password, Nickname = username };
        Accounts[username] = account;
        return account;
    }

    public AgentRow CreateAgent(Account account, string name, string? id = null)
    {
        var agent = new AgentRow { Id = id ?? NewId("agent"), Name = name };
        account.Agents.Add(agent);
        return agent;
    }

    public TokenRow IssueToken(Account account, string deviceId, string deviceName)
    {
        var row = new TokenRow(NewToken(), account.Id, deviceId, deviceName);
        Tokens[row.Token] = row;
        if (!account.Devices.TryGetValue(deviceId, out var device))
            account.Devices[deviceId] = device = new DeviceRow { Id = deviceId };
        device.Name = deviceName;
        device.LastSeenMs = J.NowMs;
        return row;
    }

    public void RevokeTokens(long accountId, Func<TokenRow, bool>? which = null)
    {
        foreach (var key in Tokens.Where(p => p.Value.AccountId == accountId && (which?.Invoke(p.Value) ?? true))
                     .Select(p => p.Key).ToList())
            Tokens.Remove(key);
    }

    public JsonArray Roster(Account account) => new(account.Agents.Select(a => (JsonNode?)a.ToJson(this)).ToArray());

    public JsonObject Entitlement(Account account) => new()
    {
        ["max_agents"] = Options.MaxAgents, ["agent_count"] = account.Agents.Count,
        ["can_create_agent"] = account.Agents.Count < Options.MaxAgents, ["storage_gb"] = 5,
        ["storage_used_mb"] = Attachments.Values.Where(a => a.OwnerId == account.Id).Sum(a => a.Data.LongLength) / (1024 * 1024),
        ["storage_state"] = "ok", ["can_upload"] = true, ["interop_enabled"] = true,
        ["quota_usd"] = null, ["quota_used_usd"] = 0, ["quota_state"] = "ok",
    };

    public JsonObject UserJson(Account account) => new()
    {
        ["id"] = account.Id.ToString(CultureInfo.InvariantCulture), ["username"] = account.Username,
        ["email"] = account.Email, ["nickname"] = account.Nickname, ["role"] = "user", ["avatar"] = null,
    };
}

/// <summary>宽容地读 JSON（字段可能是字符串、数字或布尔），以及几个小工具。</summary>
internal static class J
{
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string? S(JsonNode? node) => node is not JsonValue v ? null : v.GetValueKind() switch
    {
        JsonValueKind.String => v.GetValue<string>(),
        JsonValueKind.Number => v.ToJsonString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null,
    };

    public static long? L(JsonNode? node)
    {
        var s = S(node);
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : null;
    }

    public static bool? B(JsonNode? node) => S(node) switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => null,
    };

    public static List<string> Strs(JsonNode? node) =>
        node is JsonArray a ? a.Select(S).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList() : [];

    public static JsonArray Arr(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)v).ToArray());

    public static JsonArray Arr(IEnumerable<JsonNode> values) => new(values.Select(v => (JsonNode?)v).ToArray());

    public static JsonObject? Parse(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>按“从最新往回数”的 offset 取一页（与客户端的 next_history_offset 约定一致）。</summary>
    public static (List<JsonObject> Page, int Next, bool HasMore) Page(IReadOnlyList<JsonObject> rows, int offset, int limit)
    {
        offset = Math.Clamp(offset, 0, rows.Count);
        limit = Math.Clamp(limit <= 0 ? 100 : limit, 1, 500);
        var end = rows.Count - offset;
        var start = Math.Max(0, end - limit);
        var page = rows.Skip(start).Take(end - start).Select(r => (JsonObject)r.DeepClone()).ToList();
        return (page, offset + page.Count, start > 0);
    }

    /// <summary>头像要像一张图：PNG / JPEG / GIF / WebP 的文件头。</summary>
    public static string? ImageType(ReadOnlySpan<byte> data) =>
        data.Length >= 8 && data[..8].SequenceEqual<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) ? "image/png"
        : data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF ? "image/jpeg"
        : data.Length >= 6 && (data[..6].SequenceEqual("GIF87a"u8) || data[..6].SequenceEqual("GIF89a"u8)) ? "image/gif"
        : data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8) ? "image/webp"
        : null;
}
