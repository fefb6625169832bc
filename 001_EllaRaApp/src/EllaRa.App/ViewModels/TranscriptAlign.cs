/*
 * Reconciles the displayed rows with a freshly built list, in place. First, rows whose id is gone
 * are removed. Then the new list is walked so that position i ends up holding incoming[i],
 * inserting or moving rows as needed. Finally, leftover rows are trimmed. Existing row objects are
 * kept where possible: text rows are replaced when their source changed, and other rows are handed
 * to absorb.
 */
using System.Collections.ObjectModel;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 把新排出来的 <see cref="ChatRow"/> 合进正在显示的行列表：同一 id 的行保留原对象（绑定、展开态、
/// 输入都挂在它上面），只让它吸收新内容；新 id 的行就地插入，消失的行移走，次序按新的来。
/// </summary>
public static class TranscriptAlign
{
    /// <summary>
    /// 对齐 <paramref name="rows"/> 到 <paramref name="incoming"/>。<paramref name="absorb"/> 让已有行吸收同 id 的新行，
    /// 返回可见内容是否变了；<paramref name="create"/> 为新 id 造行。返回列表有没有任何变化（增删、挪动或内容变化）。
    /// </summary>
    public static bool Apply(
        ObservableCollection<TranscriptRow> rows,
        IReadOnlyList<ChatRow> incoming,
        Func<TranscriptRow, ChatRow, bool> absorb,
        Func<ChatRow, TranscriptRow> create)
    {
        var changed = false;

        // 先移走新列表里没有的行，剩下的再按新次序排。
        var wanted = new HashSet<string>(incoming.Select(row => row.Id), StringComparer.Ordinal);
        // Removing from the end keeps the indices of rows not yet visited valid.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(rows[i].Id))
            {
                rows.RemoveAt(i);
                changed = true;
            }
        }

        for (var i = 0; i < incoming.Count; i++)
        {
            var next = incoming[i];
            // The search starts at i because every position before i already matches the new
            // order.
            var at = IndexOf(rows, next.Id, i);
            if (at < 0)
            {
                rows.Insert(i, create(next));
                changed = true;
                continue;
            }

            if (at != i)
            {
                // Example: rows [a,b,c] with incoming [c,a]. The first pass removes b. Then c
                // moves from index 1 to 0, and a is already at index 1.
                rows.Move(at, i);
                changed = true;
            }

            var row = rows[i];
            // 只有一行字的行没有可吸收的状态：来源变了就整行换新的。
            if (row is TextRow text)
            {
                if (!Equals(text.Source, next))
                {
                    rows[i] = create(next);
                    changed = true;
                }
                continue;
            }

            changed |= absorb(row, next);
        }

        // 新列表里重复的 id 只认第一次，多出来的旧行移走。
        while (rows.Count > incoming.Count)
        {
            rows.RemoveAt(rows.Count - 1);
            changed = true;
        }

        return changed;
    }

    private static int IndexOf(ObservableCollection<TranscriptRow> rows, string id, int from)
    {
        for (var i = from; i < rows.Count; i++)
        {
            if (string.Equals(rows[i].Id, id, StringComparison.Ordinal)) return i;
        }
        return -1;
    }
}
