/*
 * Waiting rules and window bookkeeping for an agent's cloud computer view. It provides a static
 * hint after 20 seconds and the page address for each agent. Case-insensitive sets track which
 * agents have a window requested and which have one open, and Changed clears the pending request
 * whether the window opened or closed.
 */
using EllaRa.Core.Protocol;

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

    /// <summary>网关报了这个能力，助手才有云电脑。</summary>
    public const string Feature = "agent_computer_v1";

    // 哪几只助手的画面窗开着、各自是什么时候请开的（主窗口这一侧的记账）。
    readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTimeOffset> _requested = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>这只助手的画面页：平台上它的「电脑」页，画面窗和浏览器兜底都开这个地址。</summary>
    public Uri PageFor(string agentId)
        => new(EllaRaApi.Origin, "/app/computer/" + Uri.EscapeDataString(agentId));

    /// <summary>记下：已经请 App 开这只助手的画面窗了。</summary>
    public void Requested(string agentId) => _requested[agentId] = DateTimeOffset.Now;

    /// <summary>画面窗开了 / 关了。</summary>
    public void Changed(string agentId, bool open)
    {
        _requested.Remove(agentId);
        if (open) _open.Add(agentId);
        else _open.Remove(agentId);
    }

    /// <summary>主窗口这一侧记得它的画面窗开着。</summary>
    public bool IsOpen(string agentId) => _open.Contains(agentId);

    /// <summary>电脑页上那一行状态字。</summary>
    public static string StatusText(EllaRa.App.ViewModels.ComputerStatus status) => status switch
    {
        EllaRa.App.ViewModels.ComputerStatus.Opening => "正在打开云电脑…",
        EllaRa.App.ViewModels.ComputerStatus.Open => "画面窗已打开",
        EllaRa.App.ViewModels.ComputerStatus.Unavailable => "这只助手暂时没有可用的云电脑",
        _ => "点「打开画面」看看助手的电脑",
    };
}
