/*
 * Immutable record pairing a numeric user id and username with a read-only list of WebFoundAgent
 * entries.
 */
using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

public sealed record WebFound(
    long UserId,
    string Username,
    IReadOnlyList<WebFoundAgent> Agents);

