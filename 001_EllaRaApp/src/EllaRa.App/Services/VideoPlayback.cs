/*
 * Holds pure rules for the video player window: which containers to skip by extension, how to
 * clamp seek position and volume, how to write progress text, and how to spot an open that gave no
 * picture. FormatProgress reuses ClampSeek, so the shown position never runs past the duration.
 */
using EllaRa.Core.Chat;

namespace EllaRa.App.Services;

/// <summary>
/// 播放器窗口里和控件无关的那几条规矩：哪些格式不用试、拖动和音量怎么钳位、时间怎么写、
/// 「打开了却没有画面」怎么认。
/// </summary>
public static class VideoPlayback
{
    /// <summary>系统自带的解码器放不了的容器：不启动播放器，直接给「打开方式」和保存。</summary>
    private static readonly HashSet<string> Unsupported = new(StringComparer.OrdinalIgnoreCase)
    {
        "webm", "mkv", "flv", "f4v", "ogv", "ogg", "rm", "rmvb", "vob", "swf",
    };

    /// <summary>按文件名 / 路径的扩展名认出已知放不了的格式；没有扩展名的不算。</summary>
    public static bool IsKnownUnsupported(string? nameOrPath) =>
        !string.IsNullOrWhiteSpace(nameOrPath) && Unsupported.Contains(ChatMedia.ExtensionOf(nameOrPath));

    /// <summary>跳转位置钳在 0 到时长之间；时长未知时只保证不为负。</summary>
    public static TimeSpan ClampSeek(TimeSpan target, TimeSpan? duration)
    {
        if (target < TimeSpan.Zero) return TimeSpan.Zero;
        // Example: a target of 5:00 with a duration of 3:20 returns 3:20. With no known duration,
        // 5:00 comes back unchanged.
        return duration is { } total && target > total ? total : target;
    }

    /// <summary>音量钳在 0–1；读不出来的值当静音。</summary>
    public static double ClampVolume(double value) =>
        double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    /// <summary>「当前 / 总长」，如 1:05 / 3:20；时长未知时只写当前。</summary>
    public static string FormatProgress(TimeSpan position, TimeSpan? duration)
    {
        // When Label gives null for the position, "0:00" is used. When the duration has no label,
        // only the current position is shown.
        var now = VideoDuration.Label(ClampSeek(position, duration)) ?? "0:00";
        return VideoDuration.Label(duration) is { } total ? $"{now} / {total}" : now;
    }

    /// <summary>打开成功但没有视频流或画面尺寸为零：多半是解码器不认这路视频，只剩声音。</summary>
    public static bool OpenedWithoutPicture(bool hasVideo, int width, int height) =>
        !hasVideo || width <= 0 || height <= 0;
}
