using System.Net.Http;

namespace EllaRa.Core.Net;

/// <summary>
/// Thrown by the attachment upload pipeline when an attachment could not be uploaded.
/// Carries the HTTP status (0 before any response) and whether retrying may help.
/// </summary>
public sealed class AttachmentUploadException : Exception
{
    public AttachmentUploadException(int status, string message, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        // Defaults to true; permanent rejections opt out with an initializer such as { Retryable =
        // false }.
        Retryable = true;
    }

    /// <summary>HTTP status, or 0 when the failure happened before any response (offline, timeout).</summary>
    public int Status { get; }

    /// <summary>True only for transport-level trouble — UI shows an offline hint rather than a server error.</summary>
    public bool Offline => Status == 0 && InnerException is HttpRequestException;

    /// <summary>False for permanent rejections where retrying won't help.</summary>
    public bool Retryable { get; init; }
}
