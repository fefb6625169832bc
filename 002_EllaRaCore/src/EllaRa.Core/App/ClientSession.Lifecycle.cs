using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.Core.App;

/// <summary>
/// The top-level state owner: one authenticated server session, held independently of any
/// platform UI.
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    // MARK: - Mutation entry points

    /// <summary>
    /// Stops the agent's streaming run, drops its queued sends that never left the device,
    /// and asks the server to abort the run.
    /// </summary>
    public async Task<bool> AbortAgentAsync(string agentId, CancellationToken cancellationToken = default)
    {
        // A null id returns false before the lock is taken, so no state changes and no abort frame
        // is sent.
        if (agentId is null) return false;

        string? runId;

        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            var streaming = state.Messages.Where(message => message.IsStreaming).ToList();
            // Prefers the run id of the last streaming message and falls back to the latest
            // streaming one that carries an id. With nothing streaming it stays null and the abort
            // frame goes out without a run.
            runId = streaming.LastOrDefault()?.RunId
                ?? streaming.LastOrDefault(message => !string.IsNullOrEmpty(message.RunId))?.RunId;

            foreach (var message in streaming)
            {
                state.Settled.Stop(message.RunId);
            }

            ChatReducer.SettleAbort(state.Messages, null);

            // Only items that never left the device and are not currently in flight are dropped.
            // Transmitted or in-flight sends stay queued because the server may already hold them.
            var unsent = state.Pending
                .Where(item => !item.TransmittedAt.HasValue && !state.InFlightIds.Contains(item.Id))
                .Select(item => item.Id)
                .ToHashSet(StringComparer.Ordinal);
            if (unsent.Count > 0)
            {
                state.Pending.RemoveAll(item => unsent.Contains(item.Id));
                foreach (var id in unsent)
                {
                    state.ReservationTokens.Remove(id);
                }
            }

            ChatReducer.CancelQueuedUsers(state.Messages, unsent, null);
            state.Dirty = true;
        }

        // The event and the write happen outside the gate, after local state has settled.
        Raise(MessagesChanged, agentId);
        Persist(agentId);

        // Local state is already settled at this point, so false only means the abort frame did
        // not go out.
        return await _socket.SendAsync(ClientFrame.Abort(agentId, runId), cancellationToken)
            == SendOutcome.Sent;
    }

    public async Task SignOutAsync(AuthClient? auth = null, CancellationToken cancellationToken = default)
    {
        // Server logout revokes every pairing credential issued for this connection. Keep a copy
        // only for the explicit remote logout call after the retained socket has stopped.
        var token = Session?.Token;
        await _socket.StopAsync();

        if (auth is not null && token is not null)
        {
            // Best effort: do not block local cleanup on network failure.
            // The server-side credential may outlive a failed logout POST.
            try { await auth.LogoutAsync(token, cancellationToken); }
            catch (Exception) { /* network already down: not worth surfacing */ }
        }

        // Local state is cleared only after the socket has stopped and the logout attempt has
        // finished, successful or not.
        using (_gate.EnterScope())
        {
            _session = null;
            ClearReads();
            _stateEventSeq.Clear();
            _currentAgentId = null;
            _roster = [];
            _features.Clear();
            ClearDeletes();
            _entitlement = null;
            _lastRosterAt = DateTimeOffset.MinValue;
            _lastAgentsRequestAt = DateTimeOffset.MinValue;
            _modelOptions.Clear();
            _accountModelOptions = [];
            _newAgentDefaultModel = null;
            _awaitingAccountModels = false;
            _pendingRelays.Clear();
            _progress.Clear();
            _workspace.Clear();
            _workspaceFiles.Clear();
            _devices = [];
            _pendingShares.Clear();
            _agents.Clear();
            _droppedAgents.Clear();
            ServerAgentsListed = false;
            ResetGroupsForSignOut();
        }

        _newConversation.Clear();
        CancelOutboxRetry();
        _localHost.Consent.ResetSession();
        _localHost.State.Reset();
        _store.Clear();
        // Event ids are scoped to the signed-in user's service-side bus. Leaving
        // the last one behind would make the next phone identity skip its own
        // history and rely on `gap` recovery instead of an ordinary replay.
        _socket.EventCursor = null;
        _archive.Forget();
        Raise(ConversationReadsChanged);
        Raise(AgentsChanged);
    }

    /// <summary>Socket-only tear-down: keeps session, roster, and persistence intact.</summary>
    public Task StopAsync() => _socket.StopAsync();

    /// <summary>Skip the backoff and reconnect now.</summary>
    public void RetryNow() => _socket.RetryNow();

    /// <summary>
    /// Persist unsaved conversation state, then suspend the socket.
    /// </summary>
    public void Suspend() { Flush(); _socket.Suspend(); }

    public void Resume() => _socket.Resume();

    public bool IsHistoryInFlight(string agentId)
    {
        if (agentId is null) return false;
        using var scope = _gate.EnterScope();
        return _agents.TryGetValue(agentId, out var state) && state.HistoryInFlight;
    }

    /// <summary>
    /// A conversation panel holds no backing rows yet. Sidebar previews remain separate.
    /// </summary>
    public bool IsSyncingHistory(string agentId)
    {
        if (agentId is null) return false;
        using var scope = _gate.EnterScope();
        return _agents.TryGetValue(agentId, out var state)
            && state.HistoryInFlight
            && state.Messages.Count == 0
            && !state.HistorySettled;
    }

    /// <summary>
    /// Tri-state history cue for the roster row preview.
    /// </summary>
    public PreviewSync PreviewSyncOf(string agentId)
    {
        using var scope = _gate.EnterScope();
        // Once the panel has rows, the preview gets no cue.
        if (!_agents.TryGetValue(agentId, out var state) || state.Messages.Count > 0)
        {
            return PreviewSync.None;
        }

        if (state.HistoryInFlight)
        {
            // A fetch still marked in flight shows no cue once it has settled cleanly. Otherwise
            // it reads as syncing.
            return state.HistorySettled && !state.HistorySyncFailed
                ? PreviewSync.None
                : PreviewSync.Syncing;
        }

        // With nothing in flight, only a failed last sync produces a cue.
        return state.HistorySyncFailed ? PreviewSync.Failed : PreviewSync.None;
    }

    /// <summary>
    /// Did the server say this agent's history was clipped? Lock-taking like IsHistoryInFlight.
    /// </summary>
    public bool IsHistoryStale(string agentId)
    {
        if (agentId is null) return false;
        using var scope = _gate.EnterScope();
        return _agents.TryGetValue(agentId, out var state) && state.HistoryStale;
    }

    /// <summary>Persist every agent with unsaved changes.</summary>
    public void Flush()
    {
        string[] toWrite;
        using (_gate.EnterScope())
        {
            // Dirty ids are snapshotted under the gate so that each Persist call runs without
            // holding it.
            toWrite = [.. _agents.Where(pair => pair.Value.Dirty).Select(pair => pair.Key)];
        }

        foreach (var agentId in toWrite)
        {
            Persist(agentId);
        }
    }

    // MARK: - Socket callbacks

    private void OnStatusChanged(SocketStatus status)
    {
        // This runs on every status change, including the move to Ready.
        ResetReadConnection();
        Phase = status.State switch
        {
            SocketState.Connecting => status.Attempt > 0
                ? ConnectionPhase.Reconnecting
                : ConnectionPhase.Connecting,
            SocketState.Ready => ConnectionPhase.Ready,
            SocketState.Waiting => ConnectionPhase.Reconnecting,
            SocketState.Asleep => ConnectionPhase.Asleep,
            SocketState.NeedsUpdate => ConnectionPhase.NeedsUpdate,
            _ => ConnectionPhase.Idle,
        };
        StatusDetail = status.Detail;
        if (Phase == ConnectionPhase.Ready) _connectionWasReady = true;
        // The epoch rises once per drop from Ready. Repeated non-Ready statuses after that leave
        // it unchanged.
        if (Phase != ConnectionPhase.Ready)
        {
            if (_connectionWasReady)
            {
                _connectionEpoch++;
                _connectionWasReady = false;
            }
            ResetVoiceConnection();
            ResetCallConnection();
            ResetAttempts();
            CancelOutboxRetry();
            ResetGroupHistoryFlags();
            FailTurnRetryAborts();
            _newConversation.Suspend();
        }
        PhaseChanged?.Invoke(Phase, status.Detail);
    }
}
