/*
 * Turns a workspace_file payload into a WorkspaceFile and accepts several alternative field names
 * for each value. Base64 content is decoded to bytes. The kind comes from an explicit kind/status
 * string, or else is inferred from error, ok flag, content and MIME type, then adjusted for decode
 * failures and truncation. Text sent as base64 becomes a UTF-8 string, a missing size is measured
 * from the content, and a default note fills in when none came.
 */
using System.Text;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Workspace;

/// <summary>
/// workspace_file 回帧的解析：<c>agent_id, path, kind, content|text|data, encoding ("utf8"|"base64"),
/// size|bytes, modified, mime|content_type, truncated, error|note</c>。字段都是可选的，缺了就按内容推断种类。
/// </summary>
public static class WorkspaceFiles
{
    public static WorkspaceFile? Parse(JsonObject? payload)
    {
        if (payload is null) return null;
        var agentId = Json.String(payload["agent_id"]) ?? Json.String(payload["agentId"]);
        if (agentId is null) return null;
        var path = WorkspacePaths.Normalize(Json.String(payload["path"]));

        var error = Json.String(payload["error"]) ?? Json.String((payload["error"] as JsonObject)?["message"]);
        var note = Json.String(payload["note"]) ?? Json.String(payload["reason"]);
        // The first present size field wins. A negative value becomes 0, which later means measure
        // from the content.
        var size = Math.Max(0, Json.Long(payload["size"]) ?? Json.Long(payload["bytes"]) ?? Json.Long(payload["total_bytes"]) ?? 0);
        var modified = WorkspaceListings.ParseStamp(payload["modified"] ?? payload["mtime"] ?? payload["modified_at"]);
        var mime = Json.String(payload["mime"]) ?? Json.String(payload["content_type"]) ?? Json.String(payload["mime_type"]);
        var truncated = Json.Bool(payload["truncated"]);
        var raw = Json.RawString(payload["content"]) ?? Json.RawString(payload["text"]) ?? Json.RawString(payload["data"]);
        // Only an encoding of base64, in any case, triggers decoding; anything else treats the
        // content as text.
        var base64 = string.Equals(Json.String(payload["encoding"]), "base64", StringComparison.OrdinalIgnoreCase);

        byte[]? bytes = null;
        string? text = null;
        var undecodable = false;
        // Bad base64 is recorded rather than thrown.
        if (raw is not null && base64)
        {
            try { bytes = Convert.FromBase64String(raw); }
            catch (FormatException) { undecodable = true; }
        }
        else
        {
            text = raw;
        }

        // "type" 是帧类型 workspace_file，种类只看 kind / status。
        var kind = KindOf(Json.String(payload["kind"]) ?? Json.String(payload["status"]))
            ?? Infer(error, payload["ok"] is JsonValue && !Json.Bool(payload["ok"]), bytes, text, mime, undecodable);
        // Undecodable data overrides even an explicit kind such as text. Failed and TooLarge are
        // kept because they already say why nothing is shown.
        if (undecodable && kind is not (WorkspaceFileKind.Failed or WorkspaceFileKind.TooLarge)) kind = WorkspaceFileKind.Unreadable;
        if (kind == WorkspaceFileKind.Text && truncated) kind = WorkspaceFileKind.Truncated;

        // 文本按 base64 发来的，解回 UTF-8。
        if (kind is WorkspaceFileKind.Text or WorkspaceFileKind.Truncated && text is null && bytes is not null)
        {
            // Bytes are dropped after decoding so a text file never also reports image data.
            text = Encoding.UTF8.GetString(bytes);
            bytes = null;
        }
        text ??= string.Empty;
        // Measured from content: the byte length, or the UTF-8 byte count of the text, so "héllo"
        // counts 6.
        if (size == 0) size = bytes?.LongLength ?? Encoding.UTF8.GetByteCount(text);

        // A received note beats the error message, which beats the default note for the kind.
        return new WorkspaceFile(agentId, path, kind, text, bytes, size, modified, mime,
            note ?? error ?? DefaultNote(kind, text, size));
    }

    private static WorkspaceFileKind? KindOf(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "text" or "utf8" or "ok" => WorkspaceFileKind.Text,
        "image" => WorkspaceFileKind.Image,
        "binary" => WorkspaceFileKind.Binary,
        "too_large" or "toolarge" or "too-large" or "large" => WorkspaceFileKind.TooLarge,
        "truncated" => WorkspaceFileKind.Truncated,
        "unreadable" or "denied" or "forbidden" or "permission_denied" => WorkspaceFileKind.Unreadable,
        "failed" or "error" or "missing" or "not_found" => WorkspaceFileKind.Failed,
        _ => null,
    };

    private static WorkspaceFileKind Infer(
        string? error, bool refused, byte[]? bytes, string? text, string? mime, bool undecodable)
    {
        // An error, or an ok value that reads as false, wins over any content. Decoded bytes are
        // then typed by MIME prefix, and no content at all counts as failed.
        if (error is not null || refused) return WorkspaceFileKind.Failed;
        if (undecodable) return WorkspaceFileKind.Unreadable;
        if (bytes is not null)
            return mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
                ? WorkspaceFileKind.Image
                : mime?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) == true
                    ? WorkspaceFileKind.Text : WorkspaceFileKind.Binary;
        return text is not null ? WorkspaceFileKind.Text : WorkspaceFileKind.Failed;
    }

    /// <summary>
    /// The truncated note reports the UTF-8 size of the text received, not the file's size. Text
    /// and Image get no note.
    /// </summary>
    private static string DefaultNote(WorkspaceFileKind kind, string text, long size) => kind switch
    {
        WorkspaceFileKind.Truncated => $"文件较长，这里只显示了前 {WorkspaceSize.Label(Encoding.UTF8.GetByteCount(text))}。",
        WorkspaceFileKind.Binary => "这是二进制文件，没法预览。",
        WorkspaceFileKind.TooLarge => size > 0 ? $"文件太大（{WorkspaceSize.Label(size)}），没法预览。" : "文件太大，没法预览。",
        WorkspaceFileKind.Unreadable => "这个文件读不出来。",
        WorkspaceFileKind.Failed => "没能读取这个文件。",
        _ => string.Empty,
    };
}
