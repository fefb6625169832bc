/*
 * Formats byte counts and timestamps as short Chinese labels for workspace views. Both methods are
 * pure and keep no state.
 */
using System.Globalization;

namespace EllaRa.Core.Workspace;

/// <summary>工作区视图里的大小和时间写法。</summary>
public static class WorkspaceSize
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>字节数写成“512 B”“1.5 KB”“23 MB”：不到 10 保留一位小数。</summary>
    public static string Label(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        double value = bytes;
        var unit = -1;
        // unit starts at -1 so the first division lands on KB, and dividing stops at TB. 1536
        // gives 1.5 KB, and 25 × 1024 × 1024 gives 25 MB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        var number = value < 10
            ? value.ToString("0.#", CultureInfo.InvariantCulture)
            : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        return $"{number} {Units[unit]}";
    }

    /// <summary>
    /// 某个时刻相对 <paramref name="now"/> 的说法：一分钟内“刚刚”，一小时内“N 分钟前”，
    /// 当天“N 小时前”，昨天“昨天 HH:mm”，今年“M月d日”，更早“yyyy年M月d日”。
    /// 两个时间按传入的偏移比较日期，调用方负责先转成本地时间。
    /// </summary>
    public static string TimeLabel(DateTimeOffset at, DateTimeOffset now)
    {
        var span = now - at;
        // A future time makes span negative and also reads as just now. Example: at 10:00, a time
        // of 07:30 the same day gives the 2-hours-ago label.
        if (span < TimeSpan.FromMinutes(1)) return "刚刚";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} 分钟前";
        var day = at.Date;
        var today = now.Date;
        if (day == today) return $"{(int)span.TotalHours} 小时前";
        if (day == today.AddDays(-1)) return $"昨天 {at:HH:mm}";
        return at.Year == now.Year ? $"{at.Month}月{at.Day}日" : $"{at.Year}年{at.Month}月{at.Day}日";
    }
}
