/*
 * Fixed display labels for where a capability comes from, with helpers that choose a label and
 * join it with a publisher name or a summary for list rows.
 */
using EllaRa.Core.App;

namespace EllaRa.Core.Capabilities;

/// <summary>
/// 前台把一条能力介绍给人看时用的出处/简介口径。用户心智里只有两类：
/// 公司精选 vs 第三方插件。
/// </summary>
public static class CapabilitySourceCopy
{
    public const string Curated = "公司精选";
    public const string CuratedSkill = "技能 · 公司精选";
    public const string ThirdParty = "第三方插件";
    public const string MineSkill = "私有技能 · 你写的";
    public const string AddedSkill = "私有技能 · 已添加";

    /// <summary>公司精选的标签；技能再分你写的和已添加的。</summary>
    public static string ForCurated(bool isSkill, bool mine)
    {
        // Curated non-skill items always get the plain curated label, whatever mine says.
        if (!isSkill) return Curated;
        return mine ? MineSkill : AddedSkill;
    }

    /// <summary>公共市场一律是「第三方插件」。</summary>
    public static string ForPublic(bool isCursorBundle) => ThirdParty;

    /// <summary>出处 + 「· …」分隔。publisher 为空只剩来源词本身。</summary>
    public static string Byline(string publisher, string source)
    {
        // The publisher is first turned into its display name; only a non-blank result gets the "
        // · " prefix.
        var name = BotTemplateCatalog.DisplayPublisher(publisher);
        if (!string.IsNullOrWhiteSpace(name)) return $"{name} · {source}";
        return source;
    }

    /// <summary>列表一行的第二行：有简介用简介，简介空了才退回出处。</summary>
    public static string RowLine(string summary, string source)
        => string.IsNullOrWhiteSpace(summary) ? source : summary.Trim();
}
