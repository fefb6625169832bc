/*
 * Placeholder notifier whose Post ignores its arguments and always throws an Unsupported local-op
 * error; share the single Instance.
 */
namespace EllaRa.Core.LocalHost;

/// <summary>没有配置通知器时的占位：notify 不对外宣告，真被调到就如实回答“本平台不支持”。</summary>
public sealed class UnsupportedNotifier : INotifier
{
    public static readonly UnsupportedNotifier Instance = new();

    private UnsupportedNotifier() { }

    public void Post(string title, string body, string agentId)
        => throw LocalOpException.Unsupported("这个平台不支持本机通知");
}
