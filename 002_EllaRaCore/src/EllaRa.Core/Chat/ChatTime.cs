using System;
using System.Globalization;

namespace EllaRa.Core.Chat;

/// <summary>
/// How a message timestamp reads.
/// 
/// Pure formatting so it lives in Core and the tests can pin today / last
/// night / this year without a clock mock on the Unity side.
/// 
/// The clock is injectable for the Unity app, but defaults deliberately to the
/// device's normal local time.
/// </summary>
public static class ChatTime
{
    /// <summary>
    /// Tests can swap this. Each formatter reads it once, so one label sees a single instant.
    /// </summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>The local calendar day of <paramref name="value"/>, as yyyy-MM-dd.</summary>
    public static string DayKey(DateTimeOffset value) =>
        value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// This compares local calendar days, so two instants with different offsets match when they
    /// fall on the same day here.
    /// </summary>
    public static bool SameDay(DateTimeOffset left, DateTimeOffset right) =>
        string.Equals(DayKey(left), DayKey(right), StringComparison.Ordinal);

    /// <summary>Short label: the clock for today, 昨天, the weekday within
    /// the last week, otherwise the date.</summary>
    public static string Compact(DateTimeOffset value)
    {
        var now = Now().ToLocalTime();
        var nowDay = now.Date;
        var local = value.ToLocalTime();
        var valueDay = local.Date;
        // This counts calendar days, not 24-hour spans: 23:59 yesterday against now at 00:01 gives
        // 1. A timestamp ahead of the clock gives a negative count.
        var days = (nowDay - valueDay).Days;

        // Invariant culture keeps the same 24-hour digits whatever the device locale.
        var clock = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        // 0 or a future day shows the clock, 1 shows 昨天, 2 to 6 show the weekday, and 7 or more
        // show the date.
        return days switch
        {
            <= 0 => clock,
            1 => "昨天",
            >= 7 => valueDay.Year == nowDay.Year
                ? $"{valueDay.Month}月{valueDay.Day}日"
                : $"{valueDay.Year}/{valueDay.Month}/{valueDay.Day}",
            _ => Weekday(local)
        };
    }

    /// <summary>Conversation rows in the sidebar.</summary>
    public static string Sidebar(DateTimeOffset value) =>
        CollaborationTimeline.ListTime(
            value.ToUnixTimeMilliseconds(),
            Now().ToUnixTimeMilliseconds(),
            null);

    /// <summary>Detailed long-press hint.</summary>
    public static string Detailed(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        return $"{local.Year}年{local.Month}月{local.Day}日 " +
               local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The day a run of messages belongs to, for the chip between one
    /// day's thread and the next: 今天 / 昨天 / M月d日 / y年M月d日.
    /// </summary>
    public static string DayChip(DateTimeOffset value)
    {
        var now = Now().ToLocalTime();
        var nowDay = now.Date;
        var local = value.ToLocalTime();
        var valueDay = local.Date;
        var days = (nowDay - valueDay).Days;

        // Only exactly 0 reads 今天. A future day falls through to the date branch.
        return days switch
        {
            0 => "今天",
            1 => "昨天",
            _ => valueDay.Year == nowDay.Year
                ? $"{valueDay.Month}月{valueDay.Day}日"
                : $"{valueDay.Year}年{valueDay.Month}月{valueDay.Day}日"
        };
    }

    /// <summary>
    /// Time separator between messages: the clock, preceded by 昨天, the
    /// weekday or the date when the message is from an earlier day.
    /// </summary>
    public static string Separator(DateTimeOffset value)
    {
        var now = Now().ToLocalTime();
        var nowDay = now.Date;
        var local = value.ToLocalTime();
        var valueDay = local.Date;
        var days = (nowDay - valueDay).Days;

        var clock = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        return days switch
        {
            <= 0 => clock,
            1 => "昨天 " + clock,
            >= 7 => valueDay.Year == nowDay.Year
                ? $"{valueDay.Month}月{valueDay.Day}日 {clock}"
                : $"{valueDay.Year}年{valueDay.Month}月{valueDay.Day}日 {clock}",
            _ => Weekday(local) + " " + clock
        };
    }

    public static readonly TimeSpan SeparatorGap = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Sunday comes through the default arm.
    /// </summary>
    private static string Weekday(DateTimeOffset local) => local.DayOfWeek switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        _ => "周日"
    };
}
