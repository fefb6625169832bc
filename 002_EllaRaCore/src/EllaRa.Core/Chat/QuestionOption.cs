/*
 * An answer choice: a label with an optional description.
 */
namespace EllaRa.Core.Chat;

public sealed record QuestionOption(
    string Label,
    string? Description = null);
