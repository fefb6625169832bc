namespace EllaRa.Core.Net;

/// <summary>
/// 账号接口（/api/auth/*）没办成。<see cref="Exception.Message"/> 是给用户看的那一句：
/// 服务端自己的 error 文案优先，没有时按状态码给中文兜底。
/// </summary>
public sealed class AuthException : Exception
{
    public AuthException(int status, string message, string? code = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Code = code;
    }

    /// <summary>HTTP 状态；请求没发出去（断网、超时）时为 0。</summary>
    public int Status { get; }

    /// <summary>服务端给的机器可读错误码（如 user_not_found），没有时为 null。</summary>
    public string? Code { get; }
}
