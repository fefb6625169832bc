using System.Windows;

namespace EllaRa.App.Views;

/// <summary>小团子动画共用的节拍：BloubView、DouAvatarPreview、AgentAvatarView 的计时器都按这一个间隔走。</summary>
public static class BloubMotionClock
{
    /// <summary>每帧间隔，约 30 帧/秒，和 GrokAvatarClock 同一节奏。</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(33);

    /// <summary>系统「显示动画」关掉时（减少动态效果）一律静止，每次现读，不缓存。</summary>
    public static bool MotionAllowed => SystemParameters.ClientAreaAnimation;
}
