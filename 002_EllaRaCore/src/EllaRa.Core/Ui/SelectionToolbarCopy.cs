/*
 * Shared strings for the selection toolbar plus three small helpers. The prompt builders prefix
 * the selection, Clean turns a selection into trimmed plain text or null, and AskBlockedReason
 * returns the first reason asking the bot is blocked.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 选区工具条的文案。各平台共用这份字符串。
/// prompt 写法为 "翻译：…" / "解释一下：…"；选区文字先用
/// <see cref="InlineCode.Strip"/> 清理。
/// </summary>
public static class SelectionToolbarCopy
{
    public const string CopyLabel = "复制";
    public const string QuoteLabel = "引用";
    public const string TranslateLabel = "翻译";
    public const string ExplainLabel = "解释";
    public const string CopyTip = "复制选中的文字";
    public const string QuoteTip = "引用到输入框，接着问";

    public const string TranslateTip =
        "让 Bot 翻译这段：中文译成英文，其他语言译成中文";

    public const string ExplainTip = "让 Bot 解释这段";

    public const string Copied = "已复制";
    public const string SendFailed = "没发出去，稍后再试";

    public static string TranslatePrompt(string selection) => $"翻译：{selection}";

    public static string ExplainPrompt(string selection) => $"解释一下：{selection}";

    /// <summary>
    /// 选区 → 一段可读的纯文本；清理后为空时返回 null。
    /// </summary>
    public static string? Clean(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Strip runs before Trim. Text that is only inline-code markup and whitespace therefore
        // ends up empty and returns null.
        var value = InlineCode.Strip(text).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// 工具条"给 Bot 发消息"这条通道被挡住的原因；可用时返回 null。
    /// 平台 UI 只提供自己这一侧的状态，判定收在这一处。
    /// </summary>
    public static string? AskBlockedReason(
        bool isLive,
        bool hasTarget,
        bool isConnected,
        bool isBusy)
    {
        // The checks run in a fixed priority and the first failing one wins. For example, a
        // history view that is also busy reports the history message.
        if (!isLive)
        {
            return "这是历史记录，不能再给 Bot 发消息";
        }

        if (!hasTarget)
        {
            return "还没选中 Bot";
        }

        if (!isConnected)
        {
            return "还没连上服务，连上后再试";
        }

        // Busy is only looked at once the other three checks pass.
        return isBusy ? "Bot 正在回复，等它说完再试" : null;
    }
}
