/*
 * Maps the local-host method enum to and from its wire names and supplies the wording for the
 * consent prompt. The single Names table drives both directions. All and Parse consider only
 * entries that IsServed accepts, so the two request-only methods keep a wire name for Wire and
 * Title but are never advertised or parsed into a call. Title and DetailLabel are plain switches;
 * for values they do not list, they fall back to the wire name or a generic label.
 */
namespace EllaRa.Core.LocalHost;

/// <summary>本机方法的线上名称与给人看的说法。</summary>
public static class LocalMethods
{
    // 枚举值 ↔ 线上名称；ConsentRequest / CanvasAsk 不由本机执行，只有名称
    private static readonly (LocalMethod Method, string Wire)[] Names =
    [
        (LocalMethod.HostInfo, "host.info"),
        (LocalMethod.WorkspaceInfo, "workspace.info"),
        (LocalMethod.WorkspaceSet, "workspace.set"),
        (LocalMethod.FilesList, "files.list"),
        (LocalMethod.FilesRead, "files.read"),
        (LocalMethod.FilesWrite, "files.write"),
        (LocalMethod.FilesEdit, "files.edit"),
        (LocalMethod.FilesGlob, "files.glob"),
        (LocalMethod.FilesGrep, "files.grep"),
        (LocalMethod.FilesSend, "files.send"),
        (LocalMethod.ExecRun, "exec.run"),
        (LocalMethod.Notify, "notify"),
        (LocalMethod.HttpRequest, "http.request"),
        (LocalMethod.ConsentRequest, "consent.request"),
        (LocalMethod.CanvasAsk, "canvas.ask"),
    ];

    /// <summary>本机服务能执行的全部方法（线上名称），hello 与 local.caps 据此宣告。</summary>
    public static IReadOnlyList<string> All { get; } = Names
        .Where(entry => IsServed(entry.Method))
        .Select(entry => entry.Wire)
        .ToArray();

    // 只有本机服务真正执行的方法才能被解析成调用
    private static bool IsServed(LocalMethod method) => method is not (LocalMethod.ConsentRequest or LocalMethod.CanvasAsk);

    /// <summary>线上名称 → 枚举；未知或本机不执行的名称返回 null。大小写、首尾空白不计。</summary>
    public static LocalMethod? Parse(string? wire)
    {
        // Null, empty or all-whitespace input returns null before any lookup, so the Trim below
        // never sees null.
        if (string.IsNullOrWhiteSpace(wire)) return null;
        var key = wire.Trim();
        // Linear scan of the fixed table; if names repeated, the first served entry would win.
        // Example: " Files.Read " trims to "Files.Read", matches "files.read" ignoring case, and
        // yields FilesRead; "canvas.ask" matches a name but IsServed rejects it, so the result is
        // null.
        foreach (var (method, name) in Names)
        {
            if (IsServed(method) && string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) return method;
        }
        return null;
    }

    /// <summary>枚举 → 线上名称。</summary>
    public static string Wire(LocalMethod method)
    {
        foreach (var (candidate, name) in Names)
        {
            if (candidate == method) return name;
        }
        // An enum value absent from the table, such as a cast integer, falls back to its enum name
        // or number text rather than throwing.
        return method.ToString();
    }

    /// <summary>
    /// 不受“允许助手使用本机工具”总开关约束的方法：代发网络请求不碰本机文件，
    /// 在同意闸门之前就执行。
    /// </summary>
    public static bool IsSwitchExempt(LocalMethod method) => method == LocalMethod.HttpRequest;

    /// <summary>确认弹窗标题里的动作，接在“助手想在这台电脑上”之后。</summary>
    public static string Title(LocalMethod method) => method switch
    {
        LocalMethod.HostInfo => "查看本机信息",
        LocalMethod.WorkspaceInfo => "查看工作区",
        LocalMethod.WorkspaceSet => "切换工作区",
        LocalMethod.FilesList => "列出文件夹内容",
        LocalMethod.FilesRead => "读取文件",
        LocalMethod.FilesWrite => "写入文件",
        LocalMethod.FilesEdit => "修改文件",
        LocalMethod.FilesGlob => "查找文件",
        LocalMethod.FilesGrep => "搜索文件内容",
        LocalMethod.FilesSend => "发送文件",
        LocalMethod.ExecRun => "运行命令",
        LocalMethod.Notify => "弹出通知",
        LocalMethod.HttpRequest => "代发网络请求",
        LocalMethod.ConsentRequest => "请你确认一件事",
        LocalMethod.CanvasAsk => "在画布上向你提问",
        _ => Wire(method),
    };

    /// <summary>确认弹窗里详情框上方的标签。</summary>
    public static string DetailLabel(LocalMethod method) => method switch
    {
        LocalMethod.HostInfo => "将读取",
        LocalMethod.WorkspaceInfo or LocalMethod.WorkspaceSet => "工作区",
        LocalMethod.FilesList => "文件夹",
        LocalMethod.FilesRead or LocalMethod.FilesWrite or LocalMethod.FilesEdit or LocalMethod.FilesSend => "文件",
        LocalMethod.FilesGlob or LocalMethod.FilesGrep => "搜索",
        LocalMethod.ExecRun => "命令",
        LocalMethod.Notify => "通知内容",
        LocalMethod.HttpRequest => "请求",
        LocalMethod.ConsentRequest => "说明",
        LocalMethod.CanvasAsk => "问题",
        _ => "详情",
    };
}
