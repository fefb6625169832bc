using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>Role of a message in the conversation.</summary>
public enum MessageRole
{
    /// <summary>
    /// User is the default value of this enum.
    /// </summary>
    User,
    Assistant,
    System,
    Local,
}
