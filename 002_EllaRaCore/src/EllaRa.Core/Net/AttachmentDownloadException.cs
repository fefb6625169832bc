namespace EllaRa.Core.Net;

/// <summary>
/// 附件下载失败，且有一句能直接给用户看的原因。
/// 与 <see cref="AttachmentUploadException"/> 相对：带上 HTTP 状态（响应之前就失败时为 0）。
/// </summary>
public sealed class AttachmentDownloadException : Exception
{
    public AttachmentDownloadException(int status, string message, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
    }

    /// <summary>HTTP 状态；还没拿到响应（断网、超时）时为 0。</summary>
    public int Status { get; }
}
