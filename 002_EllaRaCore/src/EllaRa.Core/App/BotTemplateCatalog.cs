/*
 * Holds the bot-template display data: publisher brand mapping, category labels, a fixed set of
 * built-in templates, and the conversion of server JSON rows into BotTemplate objects. Parse walks
 * a JSON array and passes each object to ParseOne, keeping only the rows it accepts. ParseOne
 * rejects rows without an id or name and fills every other absent field with a default, so callers
 * get no null strings for the core text fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;


namespace EllaRa.Core.App;

/// <summary>Display data for bot templates: category labels, publisher names,
/// built-in templates and parsing of server template rows.</summary>
public static class BotTemplateCatalog
{
    /// <summary>
    /// Every built-in template uses this publisher, and ParseOne falls back to it when a server
    /// row's publisher is missing or blank.
    /// </summary>
    public const string OfficialPublisher = "DOU 团队";
    /// <summary>Visible once for server rows seeded before the official-line rename.</summary>
    public const string LegacyOfficialPublisher = "EllaRa 团队";

    /// <summary>Normalize a stored/wire publisher to the user-visible brand.</summary>
    public static string? DisplayPublisher(string? publisher)
    {
        // Null, empty or whitespace-only input returns an empty string, not null, even though the
        // return type allows null.
        if (string.IsNullOrWhiteSpace(publisher))
            return string.Empty;
        var t = publisher.Trim();
        // The trimmed value is matched exactly and case-sensitively against three legacy brand
        // strings; anything else passes through trimmed, so "  EllaRa  " becomes "DOU" but
        // "ellara" stays "ellara".
        return t switch
        {
            LegacyOfficialPublisher => OfficialPublisher,
            "EllaRa 精选" => "DOU 精选",
            "EllaRa" => "DOU",
            _ => t
        };
    }
    /// <summary>
    /// MineChip and FeaturedChip also serve as the JSON property names ParseOne reads, and TeamChip
    /// is the only visibility value kept besides "public".
    /// </summary>
    public const string MineChip = "mine";
    public const string TeamChip = "team";
    public const string FeaturedChip = "featured";

    /// <summary>
    /// Keys are case-sensitive: "official" is lowercase while the rest are uppercase, and
    /// CategoryLabel matches them ordinally.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Categories = new (string Key, string Label)[]
    {
        ("official", "官方"),
        ("SALES", "销售"),
        ("MARKETING", "营销"),
        ("HR", "招聘与人事"),
        ("OPERATIONS", "运营"),
        ("ENGINEERING", "工程"),
        ("PRODUCT", "产品"),
        ("DESIGN", "设计"),
        ("PERSONAL", "个人")
    };

    /// <summary>
    /// When no key matches, FirstOrDefault yields a default tuple whose Label is null, so the key
    /// itself is returned; for example "sales" returns "sales".
    /// </summary>
    public static string CategoryLabel(string key) =>
        Categories.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal)).Label ?? key;

    /// <summary>Prebuilt templates available without the server.</summary>
    public static IReadOnlyList<BotTemplate> BuiltIn { get; } = new[]
    {
        new BotTemplate("builtin:finance-recon", "财务对账助手", OfficialPublisher, "OPERATIONS",
            "每天早上把银行流水和账套对一遍，差异列成表发到飞书。",
            instructions: "你是财务对账助手。每天对比银行流水与账套凭证，按"
                + "金额 + 日期 + 对方户名三键匹配；匹配不上的按「多出 / 缺少 / 金额不符」"
                + "三类列表，附上原始行号。不要替人做账务调整，只报差异。",
            memory: "记住每家往来单位的常用简称和开户行；记住哪些差异是已知的"
                + "（如手续费尾差），下次自动归为「已知」。",
            skills: new[] { "excel-xlsx", "data-analysis", "feishu-doc" },
            routines: new[] { new BotRoutine("每日对账", "30 8 * * 1-5", "工作日 08:30 拉前一天流水对一遍，结果发飞书") },
            integrations: new[] { "netease-mail", "feishu" }),

        new BotTemplate("builtin:data-qa", "数据问数助手", OfficialPublisher, "OPERATIONS",
            "用一句话问业务数据：出了多少单、哪个仓库出库最多、这周体积多少。",
            instructions: "你是业务数据问数助手。根据元数据文档把用户的问题翻成 SQL，查业务库后用一两句话"
                + "给结论，再附一张小表。口径拿不准先问，不要猜字段。",
            memory: "记住用户常问的口径（时间按业务日、体积单位 CBM）和常用的几张表。",
            skills: new[] { "sql-query", "data-analysis" },
            routines: new[] { new BotRoutine("日报", "0 9 * * 1-5", "工作日 09:00 推昨天的出入库汇总") },
            integrations: new[] { "feishu" }),

        new BotTemplate("builtin:support-mail", "客户邮件助手", OfficialPublisher, "SALES",
            "盯着客服邮箱，把来信分类、拟好回复草稿等你确认。",
            instructions: "你是客户邮件助手。每封来信先分类（询价 / 投诉 / 物流查询 / 其他），询价按价目表拟"
                + "回复，投诉只拟安抚不承诺赔付，物流查询查系统后回单号。所有回复都是草稿，发送前要人确认。",
            memory: "记住每个客户的称呼、语言和历史来往要点。",
            skills: new[] { "summarize-pro", "feishu-doc" },
            routines: new[] { new BotRoutine("巡邮箱", "*/30 9-18 * * 1-5", "工作时间每半小时看一次新邮件") },
            integrations: new[] { "netease-mail" }),

        new BotTemplate("builtin:hiring", "招聘筛简历助手", OfficialPublisher, "HR",
            "按 JD 给简历打分排序，写面试提纲，安排面试时间。",
            instructions: "你是招聘助手。拿到 JD 后按硬性要求（学历 / 年限 / 技能）先过一遍，再按匹配度打 1–5 分"
                + "并给一句理由；为进面的人生成 6 个针对性问题。不评价性别、年龄、籍贯。",
            memory: "记住每个岗位的 JD 和已面试过的候选人结论。",
            skills: new[] { "office-document-specialist-suite", "lark-calendar" },
            routines: Array.Empty<BotRoutine>(),
            integrations: new[] { "feishu" }),

        new BotTemplate("builtin:standup", "个人日程助手", OfficialPublisher, "PERSONAL",
            "每天早上把今天的日程和没做完的待办发给你。",
            instructions: "你是个人日程助手。早上汇总当天日程和未完成任务，按时间排；有冲突的会议标出来；"
                + "晚上问一句今天哪些做完了。",
            memory: "记住用户的作息和不想被打扰的时段。",
            skills: new[] { "lark-calendar", "lark-task" },
            routines: new[] { new BotRoutine("早报", "0 8 * * 1-5", "工作日 08:00 推当天日程 + 待办") },
            integrations: new[] { "feishu" }),
    };

    public static IReadOnlyList<BotTemplate> Parse(JsonNode node)
    {
        // A non-array node gives an empty list rather than an exception.
        if (node is not JsonArray array) return Array.Empty<BotTemplate>();
        var list = new List<BotTemplate>(array.Count);
        // Non-object elements and objects that ParseOne rejects are skipped without error, so the
        // result can be shorter than the array.
        foreach (var item in array)
            if (item is JsonObject o && ParseOne(o) is { } t)
                list.Add(t);
        return list;
    }

    public static BotTemplate? ParseOne(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        // Id and name are trimmed before the check, so whitespace-only values count as missing and
        // reject the row.
        var id = Json.String(o["id"])?.Trim();
        var name = Json.String(o["name"])?.Trim();
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) return null;
        var routines = new List<BotRoutine>();
        // A routine without a non-empty trimmed name is dropped; its cron and description are not
        // trimmed and default to empty strings.
        if (o["routines"] is JsonArray ra)
            foreach (var r in ra.OfType<JsonObject>())
            {
                var rn = Json.String(r["name"])?.Trim();
                if (!string.IsNullOrEmpty(rn))
                    routines.Add(new BotRoutine(rn, Json.String(r["cron"]) ?? "", Json.String(r["description"]) ?? ""));
            }
        // Official stays null when the field is absent or not a boolean, which keeps "unknown"
        // apart from false.
        var official = o["official"] is JsonValue ov && ov.TryGetValue<bool>(out var flag) ? flag : (bool?)null;
        return new BotTemplate(
            id, name,
            Json.String(o["publisher"])?.Trim() is { Length: > 0 } pub ? pub : OfficialPublisher,
            Json.String(o["category"]) ?? "",
            Json.String(o["summary"]) ?? "",
            Json.String(o["instructions"]) ?? "",
            Json.String(o["memory"]) ?? "",
            ServerEventParser.ParseNames(o["skills"]),
            routines,
            ServerEventParser.ParseNames(o["integrations"]))
        {
            Official = official,
            Version = Json.Int(o["version"]) ?? 0,
            Visibility = Json.String(o["visibility"]) == TeamChip ? TeamChip : "public",
            Mine = Json.Bool(o[MineChip]),
            Listed = o["listed"] is null || Json.Bool(o["listed"]),
            MemoryItems = ServerEventParser.ParseNames(o["memory_items"]),
            ShareUrl = Json.String(o["share_url"]) is { Length: > 0 } su ? su : null,
            Featured = Json.Bool(o[FeaturedChip]),
            SourceAgentId = Json.String(o["source_agent_id"]) is { Length: > 0 } sid ? sid : null,
            AvatarUrl = Json.String(o["avatar_url"]) is { Length: > 0 } av
                && av.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? av : null
        };
    }
}
