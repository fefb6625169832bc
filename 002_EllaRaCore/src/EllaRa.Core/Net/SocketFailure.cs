using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 判断一条 WebSocket 是否因为凭据失效而断开，让这个判断只在一处进行。
///
/// <c>Fault</c> 有值说明是传输层的问题，跟凭据无关，应该重连。
/// 服务器以 4003 关闭连接，或者发来 unauthorized 帧，说明凭据被拒，再重连也只会再次被拒。
/// </summary>
public static class SocketFailure
{
    /// <summary>凭据失效时显示给用户的提示。</summary>
    public const string SignInMessage = "登录已失效，请重新登录";

    /// <summary>凭据被拒：服务器以 4003 关闭了连接。</summary>
    public static bool RequiresSignIn(SocketClosed? closed) =>
        closed?.Code == 4003;

    /// <summary>服务器发来 unauthorized 帧，或 code 为 unauthorized 的 error 帧。</summary>
    public static bool RequiresSignIn(ServerEvent serverEvent) =>
        serverEvent.Type == "unauthorized" || (serverEvent.Type == "error" && serverEvent.Code == "unauthorized");
}
