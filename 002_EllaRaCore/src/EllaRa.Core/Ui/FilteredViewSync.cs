/*
 * Returns true when the current items differ from the filtered source items, compared in order by
 * reference, or when either sequence has items left over.
 */
using System.Collections;
using System.Linq;

namespace EllaRa.Core.Ui;

public static class FilteredViewSync
{
    public static bool NeedsRefresh(IEnumerable current, IEnumerable source,
        Predicate<object>? filter)
    {
        var expected = current.Cast<object>().GetEnumerator();
        foreach (var item in source)
        {
            if (filter is null || filter(item))
            {
                if (!expected.MoveNext() || expected.Current != item) return true;
            }
        }
        return expected.MoveNext();
    }
}
