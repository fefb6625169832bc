using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 一条消息行（<see cref="MessageItem"/>）够到外面的回调。缺哪个，对应的动作就不可用，但不会出错。
/// </summary>
/// <param name="NameOf">按 Bot / 成员 id 取当前显示名，认不出返回 null。</param>
/// <param name="AnswerQuestion">回答问题卡：问题 id 和所选答案。</param>
/// <param name="CancelQuestion">跳过问题卡：问题 id。</param>
/// <param name="OpenGroup">打开群组详情。</param>
/// <param name="OpenAgent">打开某个 Bot 的会话。</param>
/// <param name="Mentions">会话成员，用来把正文里的 @ 名字标出来。</param>
/// <param name="OpenConfirmLink">打开 Bot 请求确认的连接。</param>
/// <param name="CanDeleteMessage">这条能不能删（本地历史清理）。</param>
/// <param name="DeleteMessage">删除这条（会先确认）。</param>
/// <param name="CapsuleNames">按已发文字找回发送时选中的 @ 胶囊。</param>
public sealed record MessageHooks(
    Func<string, string?>? NameOf = null,
    Action<string, IReadOnlyList<string>>? AnswerQuestion = null,
    Action<string>? CancelQuestion = null,
    Action<string>? OpenGroup = null,
    Action<string>? OpenAgent = null,
    Func<IReadOnlyList<MentionName>>? Mentions = null,
    Action<ConfirmLink>? OpenConfirmLink = null,
    Func<MessageItem, bool>? CanDeleteMessage = null,
    Action<MessageItem>? DeleteMessage = null,
    Func<string, IReadOnlyList<CapsuleChip>>? CapsuleNames = null)
{
    /// <summary>一个回调都没有：行照样显示，只是什么也不做。</summary>
    public static readonly MessageHooks None = new();
}
