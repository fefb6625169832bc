using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 会话列表里一行的视图模型底座：消息、凭据卡、模板分享卡、时间分隔、未读分隔、等待占位都从它派生。
/// <see cref="Id"/> 就是 <see cref="ChatRow.RowId"/>，重建之间不变，列表按它对齐已有的行。
/// </summary>
public abstract class TranscriptRow : Observable
{
    protected TranscriptRow(string id)
    {
        Id = id;
    }

    /// <summary>稳定的行 id（同 <see cref="ChatRow.Id"/>）。</summary>
    public string Id { get; }

    /// <summary>
    /// 这一行展示的消息 id，已读判定按它认；分隔条、占位行不对应任何消息，是 null。
    /// </summary>
    public virtual string? ReadMessageId => null;

    /// <summary>列表里最后一个展示 <paramref name="messageId"/> 那条消息的行；没有就是 null。</summary>
    public static TranscriptRow? LastWithMessage(IReadOnlyList<TranscriptRow> rows, string? messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return null;
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (string.Equals(rows[i].ReadMessageId, messageId, StringComparison.Ordinal)) return rows[i];
        }
        return null;
    }
}

/// <summary>
/// 只有一行字的行（时间分隔、未读分隔、等待占位）。<see cref="Source"/> 记着它从哪条
/// <see cref="ChatRow"/> 来；同一 id 的来源变了（比如分隔文字从「今天」变「昨天」），对齐时整行换掉。
/// </summary>
public abstract class TextRow : TranscriptRow
{
    protected TextRow(ChatRow source, string text) : base(source.RowId)
    {
        Source = source;
        Text = text;
    }

    public ChatRow Source { get; }

    public string Text { get; }
}

/// <summary>时间分隔条。</summary>
public sealed class DayRow(ChatRow.Day row) : TextRow(row, row.Text);

/// <summary>「以下为新消息」分隔条。</summary>
public sealed class UnreadRow(ChatRow.Unread row) : TextRow(row, row.Text);

/// <summary>还没有消息的等待行（如「正在开始新对话…」）。</summary>
public sealed class PendingRow(ChatRow.Pending row) : TextRow(row, row.Text);
