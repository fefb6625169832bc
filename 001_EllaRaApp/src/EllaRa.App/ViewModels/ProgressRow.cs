/*
 * Turns progress card entries into one flat list of rows for a single list control. Flatten walks
 * the entries in order. A subagent entry adds a header row at indent 12, then its steps at indent
 * 28, while other entries add only their steps at indent 0. Step keys join the session key and the
 * step index, so rows stay distinct within a session.
 */
using System.Windows;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>进度卡片里的一行，可以是子任务的标题，也可以是一条步骤。</summary>
public sealed record ProgressRow(
    string Key,
    string Text,
    string Glyph,
    bool IsHeader,
    bool IsRunning,
    bool IsDone,
    double Indent)
{
    /// <summary>按缩进算出的左边距。</summary>
    public Thickness Pad => new Thickness(Indent, 0, 0, 0);

    public static ProgressRow Header(ProgressCardEntry entry)
    {
        return new ProgressRow(
            entry.SessionKey,
            entry.Label.Length > 0 ? entry.Label : "子任务",
            "▸",
            true,
            entry.IsRunning,
            entry.IsFinished,
            12);
    }

    public static ProgressRow Step(string sessionKey, int index, ProgressStep step, double indent)
    {
        // Running gets the half circle, Done the check, and any other state the empty circle.
        var glyph = step.State switch
        { ProgressStepState.Running => "◐", ProgressStepState.Done => "✓", _ => "○" };
        return new ProgressRow(
            $"{sessionKey}#{index}",
            step.Text,
            glyph,
            false,
            step.State == ProgressStepState.Running,
            step.State == ProgressStepState.Done,
            indent);
    }

    /// <summary>把卡片实体压平成自适应列表的数据，并把子任务的步骤缩进一级。</summary>
    public static IReadOnlyList<ProgressRow> Flatten(IReadOnlyList<ProgressCardEntry> entries)
    {
        var rows = new List<ProgressRow>();
        foreach (var entry in entries)
        {
            if (entry.IsSubagent)
            {
                rows.Add(Header(entry));
            }

            var indent = entry.IsSubagent ? 28 : 0;
            for (var i = 0; i < entry.Steps.Count; i++)
            {
                rows.Add(Step(entry.SessionKey, i, entry.Steps[i], indent));
            }
        }

        return rows;
    }
}
