/*
 * Filtering, ordering and number formatting shared by the skill-shelf tabs. InTab narrows only the
 * featured tab, Order sorts within a tab, and the two formatters turn download counts and update
 * times into short labels. All of them are pure static functions over caller-supplied rows, and
 * hubOf pulls each row's shelf info.
 */
using System.Globalization;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Services;

/// <summary>技能货架（ClawHub）的排序分栏和数字写法：精选 / 最热 / 最新 三个分栏共用这一处规则。</summary>
public static class SkillHub
{
    public const string Home = "https://clawhub.ai/";

    /// <summary>货架上找不到时去 ClawHub 搜：有关键词带上关键词，没有就到首页。</summary>
    public static string SearchUrl(string? query) =>
        string.IsNullOrWhiteSpace(query) ? Home : Home + "search?q=" + Uri.EscapeDataString(query.Trim());

    /// <summary>
    /// 哪些行属于这个分栏。「精选」只要平台挑过的（服务器明确标了不是精选的剔掉；
    /// 整张货架都没标过时全算精选）；平台自己的技能（没有货架信息）一律在。最热 / 最新不挑行。
    /// </summary>
    public static IEnumerable<T> InTab<T>(IEnumerable<T> rows, SkillHubSort sort, Func<T, SkillHubInfo?> hubOf)
    {
        if (sort != SkillHubSort.Featured) return rows;
        // Materialized because the rows are scanned twice, once to check for any marks and once to
        // filter.
        var list = rows.ToList();
        var anyMarked = list.Any(row => hubOf(row)?.Featured is not null);
        // Example: marks true, null and false keep the true and the null rows; rows with no hub
        // info pass too, since null is not equal to false; with no marks anywhere, every row
        // stays.
        return anyMarked ? list.Where(row => hubOf(row)?.Featured != false) : list;
    }

    /// <summary>分栏内的顺序：精选保持服务器给的顺序；最热按下载量、再按星数；最新按更新时间，没时间的排最后。</summary>
    public static IEnumerable<T> Order<T>(IEnumerable<T> rows, SkillHubSort sort, Func<T, SkillHubInfo?> hubOf) => sort switch
    {
        SkillHubSort.Popular => rows
            .OrderByDescending(row => hubOf(row)?.Downloads ?? -1)
            .ThenByDescending(row => hubOf(row)?.Stars ?? -1),
        SkillHubSort.Newest => rows
            .OrderByDescending(row => hubOf(row)?.Updated ?? DateTimeOffset.MinValue),
        _ => rows,
    };

    /// <summary>下载量：一万以下写全数，往上用「万」「亿」，保留一位小数。</summary>
    public static string FormatDownloads(long downloads)
    {
        // Negatives count as zero. Examples: 9999 prints "9,999", 123456 becomes 12.3456 and
        // prints "12.3 万", and 250000000 prints "2.5 亿".
        if (downloads < 0) downloads = 0;
        if (downloads < 10_000) return downloads.ToString("N0", CultureInfo.InvariantCulture);
        if (downloads < 100_000_000) return Short(downloads / 10_000d) + " 万";
        return Short(downloads / 100_000_000d) + " 亿";
    }

    /// <summary>上次更新距今：今天 / N 天前 / N 个月前 / N 年前；没有时间返回空串。</summary>
    public static string FormatUpdated(DateTimeOffset? updated, DateTimeOffset now)
    {
        if (updated is not { } when) return string.Empty;
        // Examples: 45 days gives "1 个月前", 364 days gives "12 个月前", and 400 days gives "1 年前"; a
        // time in the future floors to a negative day count and reads "今天".
        var days = (int)Math.Floor((now - when).TotalDays);
        if (days < 1) return "今天";
        if (days < 30) return $"{days} 天前";
        if (days < 365) return $"{days / 30} 个月前";
        return $"{days / 365} 年前";
    }

    /// <summary>
    /// Floors to one decimal instead of rounding, so 99999999 gives 9999.9 and never shows as
    /// "10000 万".
    /// </summary>
    private static string Short(double value) =>
        (Math.Floor(value * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture);
}
