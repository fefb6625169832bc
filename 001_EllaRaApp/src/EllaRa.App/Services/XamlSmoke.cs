using System.IO;
using System.Text;
using System.Windows;

namespace EllaRa.App.Services;

/// <summary>
/// Forces every keyed resource in the given dictionary to materialize.
/// Durable UI tests can look green even when a template or style is only
/// parsed at visual use time; this smoke turns those later failures into
/// one startup report.
/// </summary>
public static class XamlSmoke
{
    public const string Flag = "--smoke-xaml";

    public static int Run(ResourceDictionary root)
    {
        var report = new StringBuilder();
        var failures = 0;
        var visited = 0;
        Walk(root, "App", report, ref failures, ref visited);
        report.Insert(0, $"xaml smoke: {visited} 项，{failures} 项失败\n");
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "xaml-smoke.txt"), report.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Fault("smoke", ex);
        }
        DiagnosticLog.Write("smoke", $"XAML 冒烟：{visited} 项，{failures} 项失败");
        return failures == 0 ? 0 : 1;
    }

    private static void Walk(ResourceDictionary dictionary, string label, StringBuilder report, ref int failures, ref int visited)
    {
        foreach (var merged in dictionary.MergedDictionaries)
        {
            Walk(merged, merged.Source?.OriginalString ?? label, report, ref failures, ref visited);
        }

        foreach (var key in dictionary.Keys.Cast<object>().ToArray())
        {
            visited++;
            try
            {
                switch (dictionary[key])
                {
                    case Style style: style.Seal(); break;
                    case DataTemplate template: template.LoadContent(); break;
                    case FrameworkTemplate template: template.Seal(); break;
                }
            }
            catch (Exception ex)
            {
                failures++;
                var root = ex;
                while (root.InnerException is { } inner)
                {
                    root = inner;
                }

                report.AppendLine($"{label} · {key}: {ex.GetType().Name}: {ex.Message} <- {root.GetType().Name}: {root.Message}");
            }
        }
    }
}
