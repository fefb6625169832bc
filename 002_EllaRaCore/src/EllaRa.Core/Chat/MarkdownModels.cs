namespace EllaRa.Core.Chat;

/// <summary>Block kinds produced by the markdown parser.</summary>
public enum MarkdownBlockKind
{
    Paragraph,
    Heading,
    Code,
    Quote,
    BulletItem,
    OrderedItem,
    Rule,
    Table,
}

/// <summary>Inline styles applied to a markdown run.</summary>
[Flags]
public enum MarkdownStyle
{
    /// <summary>
    /// Each style is its own bit and they combine with bitwise OR, so Bold | Link is 17.
    /// </summary>
    None = 0,
    Bold = 1,
    Italic = 2,
    Code = 4,
    Strike = 8,
    Link = 16,
    Mention = 32,
}

/// <summary>What a mention points at.</summary>
public enum MentionKind
{
    Agent,
    Human,
    Routine,
    Capability,
}
