/*
 * Init-only shapes for parsed markdown: a block holds a kind plus optional level, spans, text,
 * language, marker and rows, and each row holds one span list per cell and a header flag.
 */
using System;
using System.Collections.Generic;

namespace EllaRa.Core.Chat;

public sealed record MarkdownRow(IReadOnlyList<IReadOnlyList<MarkdownSpan>> Cells, bool IsHeader);

public sealed class MarkdownBlock
{
    public MarkdownBlockKind Kind { get; init; }
    public int Level { get; init; }
    public IReadOnlyList<MarkdownSpan> Spans { get; init; } = Array.Empty<MarkdownSpan>();
    public string Text { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a block counts as closed unless set otherwise.
    /// </summary>
    public bool Closed { get; init; } = true;
    public string Marker { get; init; } = string.Empty;
    public IReadOnlyList<MarkdownRow> Rows { get; init; } = Array.Empty<MarkdownRow>();
}
