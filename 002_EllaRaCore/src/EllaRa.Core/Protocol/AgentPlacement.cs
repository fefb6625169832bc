namespace EllaRa.Core.Protocol;

/// <summary>A deliberately small agent entry for list views.
/// <see cref="ModelLine"/> holds newline-separated model labels that come with the list entry.</summary>
public sealed record AgentPlacement(int Id, string Name, bool Online, string ModelLine = "")
{
    public const char ModelSeparator = '\n';

    public IReadOnlyList<string> Models =>
        ModelLine.Length == 0
            ? Array.Empty<string>()
            : ModelLine.Split(ModelSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string JoinModels(IEnumerable<string> labels) =>
        string.Join(ModelSeparator, labels.Where(label => !string.IsNullOrWhiteSpace(label)).Select(label => label.Trim()));
}
