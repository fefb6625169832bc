using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 已发消息里的一个 @ 胶囊：发送时在草稿里选中的那个对象（助手、同事、例行任务、技能）。
/// 气泡按 <see cref="Name"/> 在正文里找回原文片段，画成带图标的胶囊。
/// </summary>
/// <param name="Name">正文里的原文片段（含 @）。</param>
/// <param name="Kind">指向哪类对象。</param>
/// <param name="Icon">图标地址（技能的清单图标），没有为 null。</param>
/// <param name="Key">对象的 id。</param>
/// <param name="DisplayName">胶囊上显示的名字；空时用去掉 @ 的原文。</param>
public sealed record CapsuleChip(string Name, MentionKind Kind, string? Icon, string Key, string DisplayName);
