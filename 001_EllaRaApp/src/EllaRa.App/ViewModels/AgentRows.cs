/*
 * Small display records whose visible text or flags are derived from their own fields: routine run
 * rows, main-bot candidates and voice picker rows, plus the group busy state.
 */
namespace EllaRa.App.ViewModels;

/// <summary>定时任务的一条运行记录：显示一行文字，出错的那条带上错误说明。</summary>
public sealed record RoutineRunRow(string Text, bool IsError, string? ErrorText)
{
    /// <summary>
    /// Error text is shown only on error rows whose text is not blank.
    /// </summary>
    public bool HasErrorText => IsError && !string.IsNullOrWhiteSpace(ErrorText);
}

/// <summary>「选主助手」列表里的一个候选：隐藏了的助手也列出来，选中时会顺手取消隐藏。</summary>
public sealed record MainBotChoice(string AgentId, string Name, Uri? AvatarUrl, bool IsHidden)
{
    /// <summary>隐藏的助手在名字后面标一下，免得用户以为列错了。</summary>
    public string Label => IsHidden ? Name + "（已隐藏）" : Name;
}

/// <summary>通话音色下拉里的一行：要么是分组标题（女声 / 男声 …），要么是一个可选、可试听的音色。</summary>
public sealed record VoicePickerRow(
    string Id,
    string Label,
    string? Style,
    bool IsHeader,
    bool IsCurrent = false,
    bool IsLoading = false,
    bool IsPlaying = false)
{
    public bool IsVoice => !IsHeader;
    /// <summary>
    /// Header rows never show a style, even if one is set.
    /// </summary>
    public bool HasStyle => !IsHeader && !string.IsNullOrWhiteSpace(Style);

    /// <summary>试听按钮上的字：加载中 / 停止 / 试听。</summary>
    public string PreviewText => IsLoading ? "加载中…" : IsPlaying ? "停止" : "试听";
}

/// <summary>群聊操作进行中的是哪一件：没有，或正在建群（建群期间「新建群聊」按钮不可点）。</summary>
public enum GroupBusyAction
{
    None,
    Create,
}
