using EllaRa.Core.Protocol;
using System;
using System.Text.Json.Nodes;

namespace EllaRa.Core.LocalHost;

/// <summary>One thing a tool did inside this local turn.</summary>
public sealed record LocalStep(string Method, string Line, bool Ok, TimeSpan Elapsed, DateTimeOffset At)
{
    // Milliseconds, not seconds: the common case is a file read or a listing, and a tenth of a
    // second would read as though the work had been lost.
    public string ElapsedText => Elapsed < TimeSpan.FromSeconds(1) ? Math.Max(1, (int)Elapsed.TotalMilliseconds) + " ms" : Elapsed.TotalSeconds.ToString("0.0") + " s";
}

public static class LocalSteps
{
    /// <summary>What the status line says while the step is running, in the words a
    /// person would use. Unknown methods fall through to the raw name.</summary>
    public static string Line(string rawMethod, JsonObject? parameters)
    {
        // A missing parameters object reads like an empty one, so every lookup below yields null
        // and the line falls back to the bare verb.
        parameters ??= new JsonObject();
        return LocalMethods.Parse(rawMethod) switch
        {
            LocalMethod.HostInfo => "查看这台电脑的信息",
            LocalMethod.WorkspaceInfo => "查看工作区",
            LocalMethod.WorkspaceSet => Join("切换工作区到", Path(parameters)),
            LocalMethod.FilesList => Join("列出", Path(parameters) ?? "目录"),
            LocalMethod.FilesRead => Join("读取", Path(parameters)),
            LocalMethod.FilesWrite => Join("写入", Path(parameters)),
            LocalMethod.FilesEdit => Join("修改", Path(parameters)),
            LocalMethod.FilesGlob => Join("查找文件", Json.String(parameters["pattern"])),
            LocalMethod.FilesGrep => Join("搜索", Quote(Json.String(parameters["pattern"]) ?? Json.String(parameters["query"]))),
            LocalMethod.FilesSend => Join("发送", Path(parameters)),
            LocalMethod.ExecRun => Join("运行", Command(parameters)),
            LocalMethod.Notify => Join("弹出通知", Quote(Json.String(parameters["title"]) ?? Json.String(parameters["body"]))),
            LocalMethod.HttpRequest => "代发请求",
            _ => rawMethod,
        };
    }

    /// <summary>
    /// A null or blank object leaves the verb alone, with no trailing space.
    /// </summary>
    private static string Join(string verb, string? what)
        => string.IsNullOrWhiteSpace(what) ? verb : verb + " " + what;

    /// <summary>Text the tool affected, in the same 「」 the user sees for a reply.
    /// Clipped: this line is a status, and a whole grep query or notification body
    /// does not belong in one.</summary>
    private static string? Quote(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : "「" + Clip(text.Trim(), 40) + "」";

    /// <summary>The last path part rather than the whole path: «列出 D:\ixtetor» says
    /// the same thing to the user as the project and not as the machine.</summary>
    private static string? Path(JsonObject parameters)
    {
        var raw = Json.String(parameters["path"]);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Trailing separators go first, so «D:\ixtetor\» still yields «ixtetor» rather than an
        // empty leaf.
        var trimmed = raw.Trim().TrimEnd('\\', '/');
        var separator = trimmed.LastIndexOfAny(['\\', '/']);
        var leaf = separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
        // A path made only of separators, such as «/», trims to empty; Join then prints the verb
        // alone.
        return Clip(leaf.Length == 0 ? trimmed : leaf, 48);
    }

    private static string? Command(JsonObject parameters)
    {
        var text = Json.String(parameters["command"]);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // One line, and not the whole script: this is a sentence about what ran.
        return Clip(text.Trim().Split('\n')[0].TrimEnd('\r'), 60);
    }

    /// <summary>
    /// Keeps max - 1 characters plus the ellipsis, so a clipped result is exactly max long: a
    /// 50-character leaf clipped to 48 becomes 47 characters and «…». Needs max of at least 1.
    /// </summary>
    private static string Clip(string text, int max)
        => text.Length > max ? text[..(max - 1)] + "…" : text;
}
