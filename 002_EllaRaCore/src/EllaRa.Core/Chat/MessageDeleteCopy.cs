/*
 * Holds the fixed Chinese copy for deleting one chat message: its confirmation dialog, the
 * in-progress notice and the failure fallback.
 */
namespace EllaRa.Core.Chat;

/// <summary>Copy for deleting one message.</summary>
public static class MessageDeleteCopy
{
    public const string Delete = "删除";
    public const string Title = "删除这条消息？";
    public const string Body = "只从聊天记录里去掉，其他设备同步消失；agent 已经看过的内容不会撤回。";
    public const string Cancel = "取消";
    public const string InProgress = "这条回复还在生成，等它结束后再删";
    public const string FailedFallback = "删除失败，请稍后再试";
}
