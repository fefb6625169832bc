using EllaRa.Core.Chat;

namespace EllaRa.Core.Net;

/// <summary>
/// 聊天附件的上传口，注入给 ClientSession。实现（AttachmentsApi）走
/// <c>/api/client/attachments</c>，大文件走分块接口（chunked init / part / complete）。
/// </summary>
public interface IAttachmentUploader
{
    /// <summary>
    /// 按顺序上传一条消息的全部附件，返回与 <paramref name="files"/> 一一对应的服务端附件 id（att_…）。
    /// 任何一个没传上去都抛 <see cref="AttachmentUploadException"/>：
    /// <see cref="AttachmentUploadException.Offline"/> 表示传输中途断网，<see cref="AttachmentUploadException.Retryable"/>
    /// 为 false 表示服务端明确拒收、重试也没用。
    /// </summary>
    /// <param name="token">设备令牌（Bearer）。</param>
    /// <param name="agentId">替这条消息接收附件的 Agent。</param>
    /// <param name="files">待上传的附件。</param>
    /// <param name="progress">整批的上传进度，可为 null。</param>
    /// <param name="cancellationToken">取消上传。</param>
    Task<IReadOnlyList<string>> UploadAsync(
        string token,
        string agentId,
        IReadOnlyList<DraftAttachment> files,
        IProgress<AttachmentUploadProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>一批附件的上传进度：已发出的字节数 / 总字节数，以及正在传第几个。</summary>
public readonly record struct AttachmentUploadProgress(long SentBytes, long TotalBytes, int FileIndex, int FileCount)
{
    /// <summary>0–100 的百分比；总量未知时为 0。</summary>
    public int Percent => TotalBytes <= 0 ? 0 : (int)Math.Clamp(SentBytes * 100 / TotalBytes, 0, 100);

    /// <summary>气泡上显示的那一行，例如“正在上传 2/3 · 45%”。</summary>
    public string Label => FileCount > 1
        ? $"正在上传 {FileIndex + 1}/{FileCount} · {Percent}%"
        : $"正在上传 {Percent}%";
}
