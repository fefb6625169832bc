/*
 * Describes one shareable bot template as an immutable record. The constructor stores the content
 * fields, and optional init properties carry server metadata. Computed properties derive the
 * official flag, the scope label and the byline from these values together with the
 * BotTemplateCatalog constants.
 */
namespace EllaRa.Core.App;

/// <summary>
/// 一份可分享的 Bot 模板（模板市场里的一张卡片）：身份、出处、分类、简介，
/// 以及导入后要装进 Bot 的指令、记忆、技能、定时任务和集成。
/// 内置模板和服务端模板行都由 <see cref="BotTemplateCatalog"/> 构造。
/// </summary>
public sealed record BotTemplate
{
    /// <summary>
    /// All ten content fields are stored exactly as given. The init-only properties keep their
    /// defaults unless an object initializer sets them: Visibility stays "public", Listed stays
    /// true and MemoryItems stays empty.
    /// </summary>
    public BotTemplate(string id, string name, string publisher, string category, string summary,
        string instructions, string memory, IReadOnlyList<string> skills,
        IReadOnlyList<BotRoutine> routines, IReadOnlyList<string> integrations)
    {
        Id = id;
        Name = name;
        Publisher = publisher;
        Category = category;
        Summary = summary;
        Instructions = instructions;
        Memory = memory;
        Skills = skills;
        Routines = routines;
        Integrations = integrations;
    }

    /// <summary>
    /// Besides identifying the template, an Id starting with "builtin:" makes IsOfficial true
    /// whenever Official is null.
    /// </summary>
    public string Id { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Publisher feeds IsOfficial, where it is compared exactly against the current and legacy
    /// official names. It also feeds Byline through DisplayPublisher.
    /// </summary>
    public string Publisher { get; init; }
    public string Category { get; init; }
    public string Summary { get; init; }
    public string Instructions { get; init; }
    public string Memory { get; init; }
    public IReadOnlyList<string> Skills { get; init; }
    public IReadOnlyList<BotRoutine> Routines { get; init; }
    public IReadOnlyList<string> Integrations { get; init; }

    /// <summary>服务端明说的「官方」标记；null = 没说，按出处判断。</summary>
    public bool? Official { get; init; }
    /// <summary>模板版本号；0 = 不带版本。</summary>
    public int Version { get; init; }
    /// <summary>"public" 或 "team"。</summary>
    public string Visibility { get; init; } = "public";
    /// <summary>当前登录用户发布的模板。</summary>
    public bool Mine { get; init; }
    /// <summary>在市场货架上展示（下架的只能靠链接打开）。</summary>
    public bool Listed { get; init; } = true;
    /// <summary>记忆拆成的条目（可逐条勾选导入）；为空时只有整段 Memory。</summary>
    public IReadOnlyList<string> MemoryItems { get; init; } = [];
    public string? ShareUrl { get; init; }
    public bool Featured { get; init; }
    /// <summary>由哪只 Bot 整理出来的（自己发布的模板才有）。</summary>
    public string? SourceAgentId { get; init; }
    /// <summary>只接受 https 的头像地址。</summary>
    public string? AvatarUrl { get; init; }

    // 没有明确标记时：内置模板和官方出处都算官方。
    public bool IsOfficial => Official
        ?? (Id.StartsWith("builtin:", StringComparison.Ordinal)
            || string.Equals(Publisher, BotTemplateCatalog.OfficialPublisher, StringComparison.Ordinal)
            || string.Equals(Publisher, BotTemplateCatalog.LegacyOfficialPublisher, StringComparison.Ordinal));

    /// <summary>
    /// The comparison with TeamChip is ordinal. Any other Visibility value, including a differently
    /// cased one, is labelled public by ScopeLabel.
    /// </summary>
    public bool IsTeamVisible => string.Equals(Visibility, BotTemplateCatalog.TeamChip, StringComparison.Ordinal);

    /// <summary>可见范围的展示文案。</summary>
    public string ScopeLabel => IsTeamVisible ? "团队" : "公开";

    /// <summary>卡片上的出处一行：品牌化后的发布者（旧官方名改成现在的品牌）。</summary>
    public string Byline => BotTemplateCatalog.DisplayPublisher(Publisher) ?? string.Empty;
}
