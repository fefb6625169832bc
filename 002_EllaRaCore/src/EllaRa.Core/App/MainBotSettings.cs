using System.Globalization;

namespace EllaRa.Core.App;

/// <summary>主 Bot 设置：是否每天发日报、日报时间（HH:mm）、是否看过引导。</summary>
public sealed record MainBotSettings(bool DailyReport, string DailyTime, bool IntroSeen)
{
    // 日报时间只接受 24 小时制的 HH:mm。
    public static bool IsValidTime(string? time) =>
        time is { Length: 5 }
        && DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
