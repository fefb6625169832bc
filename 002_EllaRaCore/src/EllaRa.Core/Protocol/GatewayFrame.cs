/*
 * Maps message roles to and from their wire strings, reading null or unrecognized text as
 * Assistant, so parsing never throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

public static class MessageRoles
{
    /// <summary>
    /// Case and surrounding whitespace are ignored, so " Human " gives User.
    /// </summary>
    public static MessageRole Parse(string? raw) =>
        (raw ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "user" or "human" => MessageRole.User,
            "system" => MessageRole.System,
            "local" => MessageRole.Local,
            _ => MessageRole.Assistant,
        };

    /// <summary>
    /// Any role besides User, System and Local is written as "assistant".
    /// </summary>
    public static string Wire(this MessageRole role) =>
        role switch
        {
            MessageRole.User => "user",
            MessageRole.System => "system",
            MessageRole.Local => "local",
            _ => "assistant",
        };
}
