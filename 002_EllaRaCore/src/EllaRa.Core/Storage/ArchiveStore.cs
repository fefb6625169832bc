/*
 * Holds archived threads, local and server group chats, composer drafts and a migration flag in
 * one immutable ArchiveState, loaded lazily from SnapshotStore and cached. Every read and write
 * takes the _gate lock. Each write builds a new state with a with-copy, replaces the cache and
 * then persists it. Changed is raised after the lock is released, following thread, group and
 * agent changes and Forget. Server groups, the migration flag and drafts are saved without raising
 * it.
 */
namespace EllaRa.Core.Storage;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

/// Thread-safe, disk-backed façade over SnapshotStore's private archive document.
public sealed class ArchiveStore
{
    private SnapshotStore _store;
    private readonly Lock _gate;
    /// <summary>
    /// Null until the first Load. Forget resets it so that the next access reads storage again.
    /// </summary>
    private ArchiveState? _cache;
    public ArchiveStore(SnapshotStore store) { _store = store; _gate = new Lock(); }
    public event Action? Changed;

    public IReadOnlyList<ArchivedThread> Threads(string? agentId = null)
    {
        // A null agentId returns every thread. The ToList copy lets the caller use the result
        // after the lock is released.
        lock (_gate) return Load().Threads.Where(thread => agentId is null || thread.AgentId == agentId).ToList();
    }

    public ArchivedThread? Thread(string id)
    {
        lock (_gate) return Load().Threads.FirstOrDefault(thread => thread.Id == id);
    }

    public ArchivedThread? Capture(
        string agentId, IReadOnlyList<ChatMessage> messages, DateTimeOffset closedAt, string? title = null)
    {
        // The thread is built outside the lock. When ConversationArchive.Capture returns null,
        // nothing is stored and no event fires.
        var thread = ConversationArchive.Capture(agentId, messages, closedAt, title);
        if (thread is null) return null;
        lock (_gate)
        {
            var state = Load();
            // Where the thread lands in the list is left to ConversationArchive.Insert.
            Save(state with { Threads = ConversationArchive.Insert(state.Threads, thread) });
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
        return thread;
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            var state = Load();
            var remaining = state.Threads.Where(thread => thread.Id != id).ToList();
            // Nothing matched the id, so the document is left untouched and no event fires.
            if (remaining.Count == state.Threads.Count) return false;
            Save(state with { Threads = remaining });
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<ConversationGroup> Groups()
    {
        // Newest activity comes first, and groups with equal UpdatedAt are ordered by the newer
        // CreatedAt.
        lock (_gate) return Load().Groups.OrderByDescending(g => g.UpdatedAt).ThenByDescending(g => g.CreatedAt).ToList();
    }

    public ConversationGroup? Group(string id)
    {
        lock (_gate) return Load().Groups.FirstOrDefault(group => group.Id == id);
    }

    public void SaveGroup(ConversationGroup group)
    {
        lock (_gate)
        {
            var state = Load();
            // Only the last 400 messages are kept, so a group with 450 messages is saved with
            // messages 51 to 450.
            var bounded = group.Messages.Count <= 400 ? group
                : group with { Messages = group.Messages.Skip(group.Messages.Count - 400).ToList() };
            // Any stored copy with the same id is replaced, and the saved group moves to the end
            // of the list. Groups() reorders by time in any case.
            var groups = state.Groups.Where(item => item.Id != group.Id).ToList();
            groups.Add(bounded);
            Save(state with { Groups = groups });
        }
        Changed?.Invoke();
    }

    public bool DeleteGroup(string id)
    {
        lock (_gate)
        {
            var state = Load();
            var groups = state.Groups.Where(group => group.Id != id).ToList();
            if (groups.Count == state.Groups.Count) return false;
            var drafts = new Dictionary<string, ComposerDraft>(state.Drafts, StringComparer.Ordinal);
            // The group's draft is stored under GroupChat.DraftKey(id), so it is dropped along
            // with the group.
            drafts.Remove(GroupChat.DraftKey(id));
            Save(state with { Groups = groups, Drafts = drafts });
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyList<CachedServerGroup> ServerGroups() { lock (_gate) return Load().ServerGroups.ToList(); }
    public void SaveServerGroups(IReadOnlyList<CachedServerGroup> groups)
    {
        lock (_gate) { var state = Load(); Save(state with { ServerGroups = groups.ToList() }); }
    }
    public bool GroupsMigrated { get { lock (_gate) return Load().GroupsMigratedV1; } }
    /// <summary>
    /// Writes only while the flag is still unset, so repeated calls leave the disk alone.
    /// </summary>
    public void MarkGroupsMigrated()
    { lock (_gate) { var state = Load(); if (!state.GroupsMigratedV1) Save(state with { GroupsMigratedV1 = true }); } }

    /// Reconciles the local groups with the current agents; drafts of removed groups are dropped as well.
    public bool ReconcileGroups(IReadOnlyList<AgentSummary> agents)
    {
        lock (_gate)
        {
            var state = Load();
            // With no local groups there is nothing to reconcile.
            if (state.Groups.Count == 0) return false;
            var groups = GroupChat.Reconcile(state.Groups, agents, out var removedGroups);
            // The state is kept when nothing was removed and Reconcile returned the very same
            // group objects in the same order. A replaced object counts as a change even if its
            // values are equal.
            if (removedGroups.Count == 0 && groups.Count == state.Groups.Count
                && groups.Zip(state.Groups).All(pair => ReferenceEquals(pair.First, pair.Second))) return false;
            var drafts = new Dictionary<string, ComposerDraft>(state.Drafts, StringComparer.Ordinal);
            // Drafts are tied to groups through DraftKey, so each removed group's draft goes too.
            foreach (var removedId in removedGroups) drafts.Remove(GroupChat.DraftKey(removedId));
            Save(state with { Groups = groups, Drafts = drafts });
        }
        Changed?.Invoke();
        return true;
    }

    public ComposerDraft Draft(string agentId)
    {
        // A null or empty id never has a draft.
        if (string.IsNullOrEmpty(agentId)) return ComposerDraft.Empty;
        lock (_gate) return Load().Drafts.TryGetValue(agentId, out var draft) ? draft : ComposerDraft.Empty;
    }

    /// Returns whether the effective draft actually changed; identical silent refreshes therefore skip disk.
    public bool SaveDraft(string agentId, ComposerDraft draft)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        lock (_gate)
        {
            var state = Load();
            var current = state.Drafts.TryGetValue(agentId, out var saved) ? saved : ComposerDraft.Empty;
            // Nothing is written when the new draft matches the saved one by SameAs, or when both
            // are empty. Returning false lets callers skip further work.
            if (current.SameAs(draft) || (current.IsEmpty && draft.IsEmpty)) return false;
            var drafts = new Dictionary<string, ComposerDraft>(state.Drafts, StringComparer.Ordinal);
            // Empty drafts are removed rather than stored, so Draft returns ComposerDraft.Empty
            // for them.
            if (draft.IsEmpty) drafts.Remove(agentId);
            else drafts[agentId] = draft;
            Save(state with { Drafts = drafts });
        }
        return true;
    }

    public bool ClearDraft(string agentId) => SaveDraft(agentId, ComposerDraft.Empty);

    /// Clears the cached document so the next read comes from storage.
    public void Forget() { lock (_gate) _cache = null; Changed?.Invoke(); }

    /// Removes an agent's archived threads and its draft.
    public void ForgetAgent(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        lock (_gate)
        {
            var state = Load();
            var threads = state.Threads.Where(thread => thread.AgentId != agentId).ToList();
            var drafts = new Dictionary<string, ComposerDraft>(state.Drafts, StringComparer.Ordinal);
            var draftRemoved = drafts.Remove(agentId);
            // Returns without saving or raising Changed when the agent had neither threads nor a
            // draft.
            if (threads.Count == state.Threads.Count && !draftRemoved) return;
            Save(state with { Threads = threads, Drafts = drafts });
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Storage is read only while the cache is empty. A null result from LoadArchive becomes
    /// ArchiveState.Empty, and that value is cached.
    /// </summary>
    private ArchiveState Load() => _cache ??= _store.LoadArchive() ?? ArchiveState.Empty;
    private void Save(ArchiveState state)
    {
        // The cache is set before the write, so a failed write still leaves the change visible in
        // this instance until Forget reloads from storage.
        _cache = state;
        try { _store.SaveArchive(state); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
