/*
 * Sizes and helpers for showing who an answered question was sent to: shown only when answered
 * with a non-blank name.
 */
namespace EllaRa.Core.Chat;

public static class QuestionAnswerTarget
{
    public const double AvatarSize = 16;
    public const double Spacing = 6;
    public const double FontSize = 11.5;
    public const double InitialFontSize = 7.5;

    public static bool Shows(bool answered, string? targetName) =>
        answered && !string.IsNullOrWhiteSpace(targetName);

    /// <summary>
    /// A blank name gives an empty label; otherwise the name is trimmed.
    /// </summary>
    public static string AccessibleName(string? targetName) =>
        string.IsNullOrWhiteSpace(targetName) ? string.Empty : $"已发消息给 {targetName!.Trim()}";
}
