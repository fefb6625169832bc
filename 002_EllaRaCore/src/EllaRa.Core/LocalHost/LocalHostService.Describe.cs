/*
 * Builds the LocalConsentRequest shown in a consent dialog: the method, a human-readable detail
 * and a sensitive flag. Paths are expanded through HomePathResolver for display, and spellings
 * that fail to expand are shown raw. Only the file and workspace methods consult SensitivePaths,
 * and the check runs on the expanded path.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.LocalHost;

public sealed partial class LocalHostService
{
    /// <summary>
    /// 把一次本机调用写成确认弹窗上给人看的样子：做什么（方法）、对什么（路径、命令、通知…），
    /// 以及是否碰到凭据这类敏感位置。只描述，不解析失败也不抛——真正的检查在执行时。
    /// </summary>
    public static LocalConsentRequest Describe(LocalMethod method, JsonObject parameters, HomePathResolver resolver)
    {
        var rawPath = Json.String(parameters["path"]);
        // The path is expanded once and used both for display and for the sensitivity check.
        var path = rawPath is null ? null : Displayed(rawPath, resolver);
        switch (method)
        {
            case LocalMethod.HostInfo:
                return new(method, "电脑名、用户名、系统版本、家目录和桌面位置", false);
            case LocalMethod.WorkspaceInfo:
                return new(method, resolver.Workspace, false);
            case LocalMethod.WorkspaceSet:
            case LocalMethod.FilesList:
                // Without a path the workspace is shown, and IsSensitive(null) is false.
                return new(method, path ?? resolver.Workspace, IsSensitive(path, resolver));
            case LocalMethod.FilesRead:
            case LocalMethod.FilesSend:
                // Reads and sends are also flagged when the path is read-denied.
                return new(method, path ?? string.Empty,
                    path is not null && (IsSensitive(path, resolver) || SensitivePaths.IsReadDenied(path, resolver)));
            case LocalMethod.FilesWrite:
            case LocalMethod.FilesEdit:
                return new(method, path ?? string.Empty, IsSensitive(path, resolver));
            case LocalMethod.FilesGlob:
            case LocalMethod.FilesGrep:
            {
                // The pattern comes from "pattern", else "query". A search without a path is
                // checked against the workspace itself.
                var pattern = Json.String(parameters["pattern"]) ?? Json.String(parameters["query"]) ?? string.Empty;
                var where = path ?? resolver.Workspace;
                return new(method, $"在 {where} 中找「{pattern}」", IsSensitive(where, resolver));
            }
            case LocalMethod.ExecRun:
            {
                var command = Json.RawString(parameters["command"]) ?? string.Empty;
                var cwd = Json.String(parameters["cwd"]);
                // A working directory, if given, is shown expanded on a second line.
                var detail = cwd is null ? command : $"{command}\n（在 {Displayed(cwd, resolver)} 中运行）";
                return new(method, detail, false);
            }
            case LocalMethod.Notify:
            {
                var title = Json.String(parameters["title"]) ?? string.Empty;
                var body = Json.String(parameters["body"]);
                return new(method, body is null ? title : title + "\n" + body, false);
            }
            case LocalMethod.HttpRequest:
            {
                // The verb defaults to GET. Trim drops the trailing space when no url is given.
                var verb = (Json.String(parameters["method"]) ?? "GET").ToUpperInvariant();
                return new(method, $"{verb} {Json.String(parameters["url"]) ?? string.Empty}".Trim(), false);
            }
            // The first present of message, question, title or text is shown.
            default:
                // 确认请求、画布提问：把助手给的说明原样给人看
                var text = Json.String(parameters["message"]) ?? Json.String(parameters["question"])
                    ?? Json.String(parameters["title"]) ?? Json.String(parameters["text"]) ?? string.Empty;
                return new(method, text, false);
        }
    }

    // 弹窗上显示展开后的绝对路径；写法不合法时照原样显示
    private static string Displayed(string raw, HomePathResolver resolver)
    {
        // Only these exception types are swallowed; anything else from Expand propagates.
        try { return resolver.Expand(raw); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or LocalOpException or PathTooLongException)
        {
            return raw;
        }
    }

    // 家目录下存凭据、私人应用配置的位置
    private static bool IsSensitive(string? path, HomePathResolver resolver)
        => path is not null && Path.IsPathFullyQualified(path) && SensitivePaths.IsSensitiveForDirectAccess(path, resolver);
}
