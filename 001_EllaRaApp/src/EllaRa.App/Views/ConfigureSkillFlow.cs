/*
 * Holds small types for the skill flow. SkillReadme.Parse turns a JSON reply into markdown text
 * plus a list of SkillFile entries. SkillFile formats its byte size, and SkillCategoryOption
 * provides the "all" filter entry. The file also has two WPF binding converters.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>技能说明里列出的一个文件。</summary>
public sealed record SkillFile(string Path, long Size)
{
    /// <summary>
    /// Uses 1024-based units with at most one decimal. For example, 1023 gives "1023 B", 1536 gives
    /// "1.5 KB", and 1048576 gives "1 MB".
    /// </summary>
    public string SizeText => Size >= 1024
        ? Size >= 1024 * 1024
            ? $"{Size / (1024.0 * 1024):0.#} MB"
            : $"{Size / 1024.0:0.#} KB"
        : $"{Size} B";
}

public sealed record SkillReadme(string Markdown, IReadOnlyList<SkillFile> Files)
{
    public static SkillReadme Parse(string json)
    {
        // Throws if the reply is not a JSON object or has no readme string. The files array is
        // optional.
        var node = Json.Dictionary(json) ?? throw new InvalidOperationException("readme 回包不是 JSON 对象");
        var markdown = Json.String(node["readme"]) ?? throw new InvalidOperationException("readme 回包没有正文");
        var files = new List<SkillFile>();
        var array = Json.Array(node["files"]);
        if (array is not null)
        {
            foreach (var item in array)
            {
                // Skips entries that are not objects or have blank paths. A missing or negative
                // size becomes 0.
                if (item is not JsonObject fileNode) continue;
                var path = Json.String(fileNode["path"])?.Trim();
                if (string.IsNullOrEmpty(path)) continue;
                var size = Json.Long(fileNode["size"]);
                files.Add(new SkillFile(path, Math.Max(0, size ?? 0)));
            }
        }
        return new SkillReadme(markdown, files);
    }
}

/// <summary>技能分类下拉选项。</summary>
public sealed record SkillCategoryOption(string Key, string Label)
{
    /// <summary>
    /// A fixed "all" entry for the category filter.
    /// </summary>
    public static readonly SkillCategoryOption All = new("all", "全部分类");
    /// <summary>
    /// Returning Label lets a drop-down show the text without a template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>全部为 true 时可见，否则折叠。</summary>
public sealed class AllTrueToVisibilityConverter : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// A null or non-bool value collapses the element. An empty values array yields Visible,
    /// because All is true on an empty sequence.
    /// </summary>
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.All(value => value is true) ? Visibility.Visible : Visibility.Collapsed;

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>取反布尔转换器。</summary>
public sealed class NotConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Anything other than true, including null, converts to true. ConvertBack applies the same
    /// negation.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? false : true;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? false : true;
}
