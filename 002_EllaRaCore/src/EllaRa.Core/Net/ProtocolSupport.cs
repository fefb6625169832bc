using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// 客户端一侧的协议版本判断。
///
/// 本机当前的协议版本就是 <see cref="ClientVersion"/>。
///
/// 收到以下任一种形状，就判定为“协议过旧”并停止重试，以免版本不兼容时无限重连：
/// <list type="bullet">
/// <item><c>{"type":"error","code":"protocol_unsupported"}</c></item>
/// <item><c>{"type":"protocol_unsupported"}</c>（兼容形状）</item>
/// <item>WebSocket 关闭码 <c>4010</c></item>
/// <item><c>hello_ok</c> 声明的 protocol_min 高于本机版本</item>
/// </list>
/// </summary>
public static class ProtocolSupport
{
    /// <summary>本机支持的协议版本。</summary>
    public const int ClientVersion = 1;

    /// <summary>服务器判定协议过旧时使用的 WebSocket 关闭码。</summary>
    public const int UnsupportedCloseCode = 4010;

    /// <summary>服务器在 error 帧里带的 code 值。</summary>
    public const string UnsupportedCode = "protocol_unsupported";

    /// <summary>没有拿到可用的 update_url 时使用它。</summary>
    public const string DefaultUpdateUrl = "https://app.example/download";

    /// <summary>弹窗正文。</summary>
    public const string NeedsUpdateText = "需要更新 DOU";

    /// <summary>原生顶条正文。</summary>
    public const string BannerText = "这个版本太旧，连不上服务器了。更新后就能继续用。";

    /// <summary>原生动作按钮文案。</summary>
    public const string ActionText = "去更新";

    /// <summary>
    /// 本机版本是否不低于 <c>protocol_min</c>；缺少该字段时一律视为兼容。
    /// </summary>
    public static bool IsCompatible(int? min, int? max, int version = ClientVersion)
    {
        // Only the lower bound decides; max never affects the result. With min=2 and version 1
        // this returns false; with min null any version passes.
        if (min.HasValue && version < min.Value) return false;
        return true;
    }

    /// <summary>错误帧（type=error 且 code=协议过旧）、兼容形状 type=protocol_unsupported，或不兼容的 hello_ok。</summary>
    public static bool IsUnsupported(ServerEvent serverEvent) =>
        (serverEvent.Type == "error" && serverEvent.Code == UnsupportedCode)
        || serverEvent.Type == UnsupportedCode
        || (serverEvent.Type == "hello_ok" && !IsCompatible(serverEvent.ProtocolMin, serverEvent.ProtocolMax));

    /// <summary>按 WebSocket 关闭码判断。</summary>
    public static bool IsUnsupported(SocketClosed? closed) =>
        closed?.Code == UnsupportedCloseCode;

    /// <summary>只接受 http/https 的绝对地址，其它一律退回默认值，以免被带去打开任意协议。</summary>
    public static string UpdateUrlOf(ServerEvent? serverEvent)
    {
        var raw = serverEvent?.UpdateUrl;
        // A null event or a blank url skips parsing and goes straight to the default.
        if (string.IsNullOrWhiteSpace(raw)) return DefaultUpdateUrl;
        // A relative path fails the absolute parse, and schemes like ftp or file are rejected, so
        // both fall back to the default. On success the server's original string is returned as
        // sent, not Uri's normalized form.
        return Uri.TryCreate(raw, UriKind.Absolute, out var abs)
               && (abs.Scheme == Uri.UriSchemeHttps || abs.Scheme == Uri.UriSchemeHttp)
            ? raw
            : DefaultUpdateUrl;
    }
}
