/*
 * Closes open tooltips by checking every HwndSource in the process and looking a few levels below
 * its root for a ToolTip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace EllaRa.App.Views;

/// <summary>关闭各窗口中仍然打开的 WPF ToolTip。</summary>
public static class OpenToolTips
{
    public static void Close()
    {
        // Takes a snapshot first, because closing a tooltip can change the list of current
        // sources.
        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>().ToList())
        {
            if (source.RootVisual is not Visual root) continue;
            var tip = Find(root);
            if (tip is not null && tip.IsOpen)
                tip.IsOpen = false;
        }
    }

    private static ToolTip? Find(Visual root)
    {
        DependencyObject? node = root;
        // Checks the root and at most three levels below it, following only the first child at
        // each level.
        for (var d = 0; d <= 3 && node is not null; d++)
        {
            if (node is ToolTip tip) return tip;
            node = VisualTreeHelper.GetChildrenCount(node) > 0 ? VisualTreeHelper.GetChild(node, 0) : null;
        }
        return null;
    }
}
