namespace EllaRa.Core.Chat;

/// <summary>一个服务端引用名（首条消息 <c>media[i].name</c>）测得的字节数。</summary>
public sealed record ServerAlias(string Id, string Name, Uri RemoteUrl, long ByteCount);
