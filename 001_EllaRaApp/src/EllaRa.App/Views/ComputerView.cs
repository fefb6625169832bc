namespace EllaRa.App.Views;

// 云电脑窗口的等待规则：页面迟迟没出来时，过多久给用户一句提示和“重试”。
public sealed class ComputerView
{
    /// <summary>等了这么久页面还没出来，就出提示。</summary>
    public static readonly TimeSpan HintAfter = TimeSpan.FromSeconds(20);

    /// <summary>已经等了 <paramref name="waited"/>：还没到时候返回 null，到了给出提示文案。</summary>
    public static string? WindowWaitHint(TimeSpan waited) => waited < HintAfter
        ? null
        : $"云电脑已经准备了 {(int)waited.TotalSeconds} 秒还没打开，可能网络较慢；可以再等等，或点「重试」。";
}
