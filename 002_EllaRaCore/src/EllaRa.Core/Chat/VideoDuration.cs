/*
 * Formats an optional video duration as m:ss or h:mm:ss, returning null when there is none.
 */
using System.Globalization;

namespace EllaRa.Core.Chat;

/// <summary>视频附件角标上的时长文字：不足一小时「m:ss」，否则「h:mm:ss」。</summary>
public static class VideoDuration
{
    /// <summary>没有时长（探测不到 / 服务端没给）时返回 null。</summary>
    public static string? Label(TimeSpan? duration)
    {
        if (duration is not { } value) return null;
        // A negative duration clamps to zero and shows as "0:00".
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        // 不足一秒的零头向下取整，与播放器的读秒一致。
        var total = (long)Math.Floor(value.TotalSeconds);
        // Example: 3725.9 s floors to 3725, which is 1 h, 2 min, 5 s and shows as "1:02:05".
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var seconds = total % 60;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes}:{seconds:00}");
    }
}
