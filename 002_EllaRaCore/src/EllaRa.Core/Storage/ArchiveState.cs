/*
 * Immutable archive of threads, composer drafts keyed by string, conversation groups and cached
 * server groups with their messages.
 */
namespace EllaRa.Core.Storage;
using System;
using System.Collections.Generic;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
public sealed record ArchiveState(IReadOnlyList<ArchivedThread> Threads, IReadOnlyDictionary<string, ComposerDraft> Drafts, IReadOnlyList<ConversationGroup> Groups)
{
    /// <summary>
    /// Shared empty instance, whose draft dictionary compares keys ordinally.
    /// </summary>
    public static ArchiveState Empty { get; } = new(Array.Empty<ArchivedThread>(), new Dictionary<string, ComposerDraft>(StringComparer.Ordinal), Array.Empty<ConversationGroup>());
    public IReadOnlyList<CachedServerGroup> ServerGroups { get; init; } = Array.Empty<CachedServerGroup>();
    /// <summary>
    /// False unless set at creation.
    /// </summary>
    public bool GroupsMigratedV1 { get; init; }
}
public sealed record CachedServerGroup(ServerGroup Group, IReadOnlyList<ChatMessage> Messages)
{
    public const int MessageLimit = 400;
}
