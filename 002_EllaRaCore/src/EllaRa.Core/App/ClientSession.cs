using System.Text.Json;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    /// <summary>
    /// Defaults to the OutboxPolicy value and can only be set during object initialization.
    /// </summary>
    public bool LegacyTimeoutSettle { get; init; } = OutboxPolicy.LegacyTimeoutSettle;
    /// <summary>
    /// Guards the mutable session and call state. Events are raised after it is released.
    /// </summary>
    private readonly Lock _gate = new();

    private readonly SnapshotStore _store;
    private readonly ArchiveStore _archive;
    private readonly LocalHostService _localHost;
    private readonly ChatSocket _socket;
    private readonly IAttachmentUploader? _attachments;
    private readonly Func<DateTimeOffset> _clock;
    private readonly NewConversationTracker _newConversation;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private SessionSnapshot _session;
    private string? _currentAgentId;
    private CancellationTokenSource? _poll;
    private bool _historyPaused;
    private CancellationTokenSource? _outboxRetry;
    private bool _handshaked;
    private long _connectionEpoch;
    private long _reservationSeq;
    private bool _acceptingReplayedReceipts;
    private bool _connectionWasReady;
    private ClientEntitlement _entitlement;
    private List<PublicCapabilityItem>? _publicCatalogIncoming;
    private bool _publicCatalogLoading;
    private int _publicCatalogRequestSeq;
    private long _publicCatalogProgressAt;
    private readonly IPublicCatalogStore? _catalogStore;
    private string? _newAgentDefaultModel;
    private bool _awaitingAccountModels;

    // Server-owned truth. Ids are stable even if two bots
    // share a display name; the list is replaced wholesale so a reachability
    // flip or recreation updates the UI.
    private readonly Dictionary<string, AgentState> _agents = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue means no roster has been received yet, so any elapsed-time check against it counts
    /// as overdue.
    /// </summary>
    private DateTimeOffset _lastRosterAt = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue means no agents request has been sent yet, so the first request is never throttled.
    /// </summary>
    private DateTimeOffset _lastAgentsRequestAt = DateTimeOffset.MinValue;
    private List<AgentSummary> _roster = [];
    private readonly HashSet<string> _droppedAgents =
        new(StringComparer.Ordinal);
    private HashSet<string> _features =
        new(StringComparer.Ordinal);
    private IReadOnlyList<CapabilityItem> _catalog =
        Array.Empty<CapabilityItem>();
    private IReadOnlyList<PublicCapabilityItem> _publicCatalog =
        Array.Empty<PublicCapabilityItem>();
    private string _publicCatalogVersion = string.Empty;
    // Published Bots this client may use (GET /api/v1/models/favorites, backed
    // by the cached favorites follow list). Wholesale replacement on every
    // server frame, like the public catalog.
    private IReadOnlyList<BotTemplate> _botTemplates = Array.Empty<BotTemplate>();
    private string _botTemplatesVersion = string.Empty;
    private string _publicCatalogHint = string.Empty;
    // Exact-spec installed capabilities not in the visible catalog, keyed by key_sha.
    private readonly Dictionary<string, PublicCapabilityItem> _publicSearchExtras =
        new(StringComparer.Ordinal);
    private IReadOnlyList<string> _capabilityRequests =
        Array.Empty<string>();
    // Per-agent capability names the server reports installed; overrides the
    // phone's own enable set in the installed catalog view.
    private IReadOnlyList<(string Name, bool Enabled)> _installations =
        Array.Empty<(string, bool)>();
    // Per-agent per-install-id input bindings, from the server's `input_state`
    // frames. Event-driven: never requested by the mobile client, and silent
    // until an install actually has inputs.
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _installationInputs =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    // Per-agent per-install-id credential state, from the server's
    // `installed.auth` member. Only ever status words.
    private IReadOnlyDictionary<string, CapabilityAuthState> _installationAuth =
        new Dictionary<string, CapabilityAuthState>(StringComparer.Ordinal);
    /// <summary>
    /// Keys compare case-insensitively, so agent ids that differ only in case share one option
    /// list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ModelOption>> _modelOptions =
        new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<ModelOption> _accountModelOptions = Array.Empty<ModelOption>();
    /// <summary>
    /// At most 16 file bodies are held across all agents.
    /// </summary>
    private const int WorkspaceFileCacheCap = 16;
    public const string TemplateSharePrompt = "创建一个你自己的公开模板，让我可以分享给其他人";
    public const string TemplateUpdatePrompt = "更新你已分享的模板";
    // Cache keyed by "agent\0directory"; holds the last server listing per
    // directory (list_files / remote_list_files), never invented names.
    private readonly Dictionary<string, WorkspaceListing> _workspace =
        new(StringComparer.Ordinal);
    // Bounded list_file cache keyed by "agent\0exact path"; a cached entry
    // still shows immediately while a fresh read refreshes it in place.
    private readonly Dictionary<string, WorkspaceFile> _workspaceFiles =
        new(StringComparer.Ordinal);
    private IReadOnlyList<WorkspaceDevice> _devices =
        Array.Empty<WorkspaceDevice>();
    // 未决的设备共享请求（按 ShareKey）：设备、Agent、改动前的共享状态、目标状态；
    // 回帧确认或出错回滚时取出。
    private readonly Dictionary<string, (string DeviceId, string AgentId, bool Before, bool Shared)>
        _pendingShares =
            new(StringComparer.Ordinal);
    // Outstanding Bot extension calls to local tools: valid until the desktop
    // sends its one outcome or TTL/disconnect/non-reconnect closes it.
    private readonly Dictionary<string, PendingRelay> _pendingRelays =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<ProgressCardEntry>> _progress =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive keys, as with _work and _stateEventSeq below, so ids that differ only in
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _workingSince =
        new(StringComparer.OrdinalIgnoreCase);
    // Runless `working` ids (no usable run_context): the card survives a phone
    // reconnect but not a new connection — agent state is connection-scoped.
    private readonly HashSet<string> _runlessWorking = new(StringComparer.OrdinalIgnoreCase);
    // Conversations with an assistant turn on screen: durable `idle` must NOT
    // settle these through the unusable-run fallback, or a live Agent<->Agent
    // relay (logged with run_id:null) links as `quality: no_reply` next to a
    // bubble still generating — selected conversation included. The card
    // clears on `idle` for a conversation with no such turn.
    private readonly HashSet<string> _idleAgents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ConversationWork> _work =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _stateEventSeq = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AgentActivity> _activity =
        new(StringComparer.Ordinal);
    private IReadOnlyList<AgentPlacement> _placements =
        Array.Empty<AgentPlacement>();

    /// <summary>Auto-reply relay deadline (one race for async jobs). The
    /// expiry only stops waiting and sends relay_timeout — the job is never
    /// cancelled while the local host is still running. Per-link failures
    /// shorter than this recover by polling within the deadline after the
    /// host's honest terminal verdict and missed receipt replay.</summary>
    public TimeSpan RelayTimeout { get; set; } = TimeSpan.FromSeconds(660);
    // Routines are mobile-to-Bot management data (never Agent<->Agent relay):
    // a wholesale, version-free cache; routine_result is the only direct
    // response allowed outside the visible-dialog gate.
    private readonly Dictionary<string, IReadOnlyList<AgentRoutine>> _routinesByAgent =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Public-catalog load wait before erroring + clearing the
    /// loading flag. A catalog frame can be lost if the socket drops
    /// mid-response; without this, the Store page spins forever even though
    /// the user can already tap capabilities from the Local tab.</summary>
    public TimeSpan PublicCatalogTimeout { get; set; } = TimeSpan.FromSeconds(30);
    private readonly HashSet<string> _persistQueued = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by request id with ordinal comparison. One waiter per outstanding prefs confirmation.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<PrefsReply>> _replyWaiters =
        new(StringComparer.Ordinal);

    /// <summary>Reply-confirmation wait before prefs_invalid. If the confirm
    /// frame is lost (socket race), a manual avatar prefix keeps replying
    /// forever without this — the client must reset to auto and tell the
    /// user (the server never guesses either).</summary>
    public TimeSpan PrefsReplyTimeout { get; set; } = TimeSpan.FromSeconds(6);
    private readonly DeletedMessageLedger _deletedLedger = new();
    private readonly Dictionary<string, PendingDelete> _pendingDeletes =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, ExchangeQuery> _exchangeQueries =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _requestedRelayIds = new(StringComparer.Ordinal);

    /// <summary>A trailing <c>done</c> only seals a bubble when a final
    /// message arrived on this link; otherwise the same turn is treated as
    /// progress and keeps the working card alive for this window.</summary>
    public TimeSpan GroupDoneGrace { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>A waiting singleton goes quiet when refresh_in arrives; every
    /// legacy cadence frame (nested or top-level) renews its epoch's deadline
    /// so the working card survives a lost `working` frame during long
    /// progress. Past the budget the card also closes, except within
    /// <see cref="GroupDoneGrace"/> of a final message the agent already
    /// delivered.</summary>
    public TimeSpan GroupWorkingTimeout { get; set; } = TimeSpan.FromMinutes(10);

    // Groups (Realtime 7.1): display roster from the last server snapshot
    // (authoritative), mute set, per-group conversation id (ciphertext-only
    // from the server — decrypt keys come from the invite, never here), and
    // the group baton. A GroupState is in-memory turn barriers; only
    // completed messages persist.
    private readonly List<ServerGroup> _serverGroups = [];
    private readonly Dictionary<string, GroupState> _groupStates =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _pendingGroupSends =
        new(StringComparer.Ordinal);  // client_msg_id → group_id
    // Queued while offline: opaque ciphertext + tombstone ids, replayed with
    // fresh cmids on reconnect Ready (before history) and then REMOVED —
    // never delivered twice. Only flush send-failures drop the newest entry;
    // FIFO placeholders remain untouchable.
    private readonly List<QueuedGroupSend> _groupOutbox = [];
    private readonly List<GroupInvite> _groupInvites = [];
    private readonly Dictionary<string, ConversationRead> _reads =
        new(StringComparer.Ordinal); // newest dialog read horizon per conversation
    private readonly Dictionary<string, ConversationRead> _pendingReads =
        new(StringComparer.Ordinal); // locally visible until the server snapshot/event
    private readonly Dictionary<string, ConversationRead> _sentReads =
        new(StringComparer.Ordinal); // read frames in flight/confirmed
    private readonly Dictionary<string, long> _serverReadMs =
        new(StringComparer.Ordinal);  // accepted log row time; the receipt time domain
    private readonly Dictionary<string, long> _readEventSeq =
        new(StringComparer.Ordinal); // inline event and read-state snapshot ordering
    // Read state has one lifecycle, serialized regardless of which callback
    // discovers new work (an epoch-rejected send must let the next read retry
    // immediately instead of waiting for reconnect).
    private readonly SemaphoreSlim _readDispatch = new(1, 1);
    private readonly Dictionary<string, TaskCompletionSource<SpaceApiResponse>> _spaceApiPending =
        new(StringComparer.Ordinal);
    private readonly List<SharedSpace> _spaces = [];
    private readonly List<SharedSpaceAgent> _spaceAgents = [];
    private readonly List<SharedSpaceInvite> _spaceInvites = [];
    private readonly Dictionary<string, TaskCompletionSource<bool>> _turnRetryAborts =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _turnRetryAbortedFor =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Allows one voice-input send at a time, separate from the call send slot below.
    /// </summary>
    private readonly SemaphoreSlim _voiceSend = new(1, 1);
    // Coalesces the first-use catalog miss, cache-miss connect and missed push
    // into ONE web directory request per burst / 5 min; gated on Ready.
    private int _rosterBackfillGeneration;
    private MainBotSettings? _mainBot;
    // Bounded so a long-lived session retains the last 256 ids in one coherent
    // generation; a replayed (already-evicted) ack is treated unknown rather
    // than falsely delivered — see IdempotencyOutcome.Unknown.
    private const int SentRequestMemory = 256;
    /// <summary>
    /// 100 rows per group history page request.
    /// </summary>
    public const int GroupHistoryPageLimit = 100;
    private bool _groupFlushRunning;   // single-flight queue drain per connection
    private string? _selectedGroupId;  // UI-active group (edit_id → edited event)
    private bool _serverGroupsHydrated; // single-flight authoritative groups_request
    private bool _groupsOnline;   // groups create/leave/invites need the tunnel
    /// <summary>
    /// Volatile because it is read and swapped outside the gate.
    /// </summary>
    private volatile TaskCompletionSource<IReadOnlyList<WebDirectoryPerson>>? _colleaguesWaiter;
    // One-directional loss-safety marker, not dispatch state. While true, ALWAYS
    // wait until its owning colleagues_updated-only epoch has ended: a brief
    // disconnect clears this false, but the one-shot push stays consumed and no
    // later connect asks for it, so a read already in flight would otherwise
    // strand.
    private bool _readsInitialized;
    // Monotonic signed-in scope id; bumped only on a genuine account transition
    // (old nonzero scope -> different nonzero scope). Zero is "establish what is
    // stored" and never a sign-out: at startup there is no old scope to clear,
    // and a sign-out must not disable the next login's push. Captured when a
    // read starts and re-checked after every await (Rule 21: captures used after
    // an await must be restated against the new scope). Every epoch that can
    // consume the one-shot push — connection, colleagues_updated-only, status-
    // bound private/shared backstop, account reopen — OBSERVES this instead of
    // incrementing it, so a concurrent backstop that consumed the push cannot
    // turn the user's EnsureRuntime-only read into a silent no-reissue.
    private long _readGeneration;
    /// <summary>
    /// Volatile for the same reason as _colleaguesWaiter.
    /// </summary>
    private volatile TaskCompletionSource<IReadOnlyList<WebDirectoryPerson>>? _shareColleaguesWaiter;

    /// <summary>
    /// Feature name the server lists when the shared-space API is available.
    /// </summary>
    public const string SpaceApiFeature = "shared_space_api_v1";

    // Invitation notification is independent of mutation availability: count
    // invitations across every accepted epoch, never the last incremental delta.
    private int _spaceInvitesPending;
    /// <summary>
    /// Sequence number for spaces requests.
    /// </summary>
    private int _spacesRequest;
    private long _spacesCoalesceAt;
    private bool _spacesCoalesceQueued;
    // ---- Voice call (gpt-realtime, phone side) ----
    // One independent RPC slot (like legacy voice), its call correlation id,
    // whether the server has said live, and a cancellation the wait aborts on.
    private string? _voiceRequest;
    private bool _voiceReady;
    private bool _voiceStopped;
    private CancellationTokenSource? _voiceLife;
    // Bot call capability, from the hello `voice_call` grant intersected with
    // `voice_call_v1`, matching the server's own send gate. Null when either
    // is absent; refreshed on every signed-in connect.
    private VoiceCallInfo? _voiceCallInfo;
    // The one call this client owns. `StartCall` takes it, server acks confirm
    // it (live/audio/end), and a drop / failure / timeout releases it.
    private string? _callId;
    private bool _callLive;

    // One native outbound audio stream. The `started` ack and `end` are control
    // frames racing this stream; the long-lived MAUI send loop must not flow
    // another binary chunk in between or the server discards later audio after
    // that single stage's confirmation grace expires.
    private readonly SemaphoreSlim _callSend = new(1, 1);
    public bool SupportsVoiceCall
    {
        // Both the hello grant and the voice_call_v1 feature must be present. The grant alone is
        // not enough.
        get { lock (_gate) return _voiceCallInfo != null && _features.Contains("voice_call_v1"); }
    }

    /// <summary>The call session cap the server granted on this connection,
    /// or null without the server's own usability gate. The native client's
    /// deadline uses this exact value, so a self-ended call is distinguishable
    /// from server capacity revocation.</summary>
    public long? VoiceCallMaxMs
    {
        get { lock (_gate) return _voiceCallInfo?.MaxMs; }
    }

    public bool CanCallAgent(string agentId)
    {
        // Phase, the feature and the per-agent grant are read together under the gate, so they
        // come from one consistent state.
        lock (_gate)
            return Phase == ConnectionPhase.Ready && _features.Contains("voice_call_v1")
                   && _voiceCallInfo?.Allows(agentId) == true;
    }

    /// <summary>
    /// This reflects connection phase only. It says nothing about whether calls are granted on this
    /// connection.
    /// </summary>
    public bool IsCallConnected => Phase == ConnectionPhase.Ready;

    public event Action? VoiceCallAvailabilityChanged;
    public event Action<CallFrame>? CallChanged;
    public event Action? CallConnectionLost;

    public VoiceCallInfo? VoiceCallInfo
    {
        // The grant is withheld unless the feature is also listed. This matches the start gate in
        // SendCallAsync.
        get { lock (_gate) return _features.Contains("voice_call_v1") ? _voiceCallInfo : null; }
    }

    /// <summary>Start a voice call to a Bot (always by agent id). Refuses while
    /// another call is ours. Returns false when the call cannot be sent (not
    /// ready, or a call already active).</summary>
    public Task<bool> StartCallAsync(string callId, string agentId, CancellationToken token = default) =>
        StartCallAsync(callId, agentId, null, token);

    /// <summary>Start a call, optionally choosing a voice from the roster the
    /// server sent in this connection's hello. The wire omits
    /// <paramref name="voice"/> unless the roster advertises it.</summary>
    public Task<bool> StartCallAsync(string callId, string agentId, string? voice,
        CancellationToken token = default)
    {
        string? sendVoice;
        // The voice is resolved under the gate, and the frame builder only uses the captured
        // result.
        lock (_gate)
        {
            // Omit the field when the server sent no catalog, so it still gets
            // its own precise bad_voice rather than a client-guessed one.
            var info = _voiceCallInfo;
            // A voice is sent only when the catalog is enabled and lists the requested voice. A
            // missing grant, a null voice or an unknown voice all leave the field out.
            var advertised = info is { VoicesEnabled: true } ? info.FindVoice(voice)?.Id : null;
            sendVoice = advertised;
        }
        return SendCallAsync(callId, () => ClientFrame.CallStart(callId, agentId, sendVoice),
            "start", agentId, token);
    }

    /// <summary>Change voice mid / pre call: tear down the live session, respond
    /// as the new voice (head-audible interruption).</summary>
    public Task<bool> SendCallVoiceAsync(string callId, string voice, CancellationToken token = default) =>
        SendCallAsync(callId, () => ClientFrame.CallVoice(callId, voice), "voice", null, token);

    /// <summary>Dedicated, client-bound, non-persistent audition path: the only
    /// client frame without a call id, live gate, or call slot.</summary>
    public Task<bool> PreviewVoiceAsync(string voice, string requestId, CancellationToken token = default) =>
        SendCallAsync(requestId, () => ClientFrame.CallVoicePreview(voice, requestId),
            "preview", null, token);

    public Task<bool> SendCallAudioAsync(string callId, byte[] pcm, CancellationToken token = default) =>
        SendCallAsync(callId, () => ClientFrame.CallAudio(callId, pcm), "audio", null, token);

    public Task<bool> SendCallTextAsync(string callId, string text, CancellationToken token = default) =>
        SendCallAsync(callId, () => ClientFrame.CallText(callId, text), "text", null, token);

    public Task<bool> EndCallAsync(string callId, CancellationToken token = default) =>
        SendCallAsync(callId, () => ClientFrame.CallEnd(callId), "end", null, token);

    private async Task<bool> SendCallAsync(string callId, Func<byte[]> build, string operation,
        string? agentId, CancellationToken token)
    {
        // Rejecting a malformed id here costs nothing: the method returns false before it waits on
        // the send slot or looks at connection state. For previews the request id goes through
        // this same check.
        if (!ClientFrame.IsValidCallId(callId))
            return false;
        // The frame is built before the send slot is taken, so a builder that rejects its
        // arguments never blocks other call traffic. Only ArgumentException maps to false; any
        // other exception from the builder propagates.
        byte[] frame;
        try { frame = build(); }
        catch (ArgumentException) { return false; }

        // Tracks whether WaitAsync actually succeeded. A wait cancelled through the token throws
        // before this is set, so the finally block never releases a slot it does not hold.
        var acquired = false;
        try
        {
            // Every call frame (start, voice, preview, audio, text, end) goes through this one
            // slot. Control acks and audio chunks therefore leave strictly one after another and
            // never interleave on the socket.
            await _callSend.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            // State checks and slot changes happen under the gate while the send slot is already
            // held. A concurrent start and end therefore see each other's update before either
            // frame goes out.
            lock (_gate)
            {
                // Phase is re-read after the possibly long wait for the send slot, so a connection
                // that dropped during that wait refuses the frame.
                if (Phase != ConnectionPhase.Ready)
                    return false;
                switch (operation)
                {
                    case "start":
                        // This mirrors the server's send gate: one owned call at a time, a hello
                        // grant that allows this agent, and the voice_call_v1 feature. Missing any
                        // one of these refuses the start locally.
                        if (_callId != null
                            || _voiceCallInfo is not { } callInfo
                            || !callInfo.Allows(agentId)
                            || !_features.Contains("voice_call_v1"))
                            return false;
                        // The slot is claimed before the frame is sent, so a second start racing
                        // this one is refused. Live stays false until a call_state "live" event
                        // arrives.
                        _callId = callId;
                        _callLive = false;
                        break;
                    case "audio" or "text":
                        // Audio and text need both the owned call id and a live confirmation.
                        // Frames for an older or unconfirmed call are dropped and the method
                        // returns false.
                        if (_callId != callId || !_callLive)
                            return false;
                        break;
                    case "voice":
                        // Changing the voice needs only ownership, not live, so the voice can be
                        // changed before the call goes live. It also needs the server's voice
                        // catalog to be enabled.
                        if (_callId != callId || _voiceCallInfo?.VoicesEnabled != true)
                            return false;
                        break;
                    case "preview":
                        // A preview checks only the grant and the feature. It never reads or
                        // touches _callId, so an audition can run with or without an active call.
                        if (_voiceCallInfo is not { PreviewEnabled: true }
                            || !_features.Contains("voice_call_v1"))
                            return false;
                        break;
                    case "end":
                        // An end clears the slot before its frame is sent, so the client can start
                        // a new call at once whatever the send outcome.
                        if (_callId != callId) return false;
                        _callId = null;
                        _callLive = false;
                        break;
                }
            }
            // Only SendOutcome.Sent counts as success. Any slot change already made above stays in
            // place when the send reports anything else.
            return await _socket.SendAsync(frame, token).ConfigureAwait(false)
                   == SendOutcome.Sent;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            if (acquired)
                _callSend.Release();
        }
    }

    private void ApplyCallEvent(ServerEvent ev)
    {
        var call = ev.Call;
        if (call == null) return;

        // A listen preview is its own bounded client exchange: errors and sample
        // acks echo its request id and never share the single live-call slot.
        if (call.RequestId != null && call.Type is "call_voice_sample" or "call_error")
        {
            Raise(CallChanged, call);
            return;
        }

        lock (_gate)
        {
            // Without an owned call, every non-preview call event is dropped and CallChanged is
            // not raised.
            if (_callId == null) return;
            // Server/Bot-origin call_error legitimately has a null call id (e.g.
            // max_active_calls_reached); it applies to the call this client owns.
            if (call.CallId != _callId && !(call.CallId == null && call.Type == "call_error")) return;
            // This is the only place that marks the call live, which is what unlocks audio and
            // text sends.
            if (call.Type == "call_state" && call.State == "live") _callLive = true;
            // `&&` binds tighter than `||`. Any call_error except bad_voice, or a call_state of
            // "ended", releases the slot. A bad_voice error keeps the call so another voice can be
            // tried.
            if (call.Type == "call_error" && call.Code != "bad_voice" ||
                call.Type == "call_state" && call.State == "ended")
            {
                _callId = null;
                _callLive = false;
            }
        }
        // Raised after the gate is released, so a handler can call back into this session without
        // re-entering the lock.
        Raise(CallChanged, call);
    }

    private void ApplyVoiceCallHello(ServerEvent ev)
    {
        lock (_gate)
        {
            // The grant is kept only when the hello also lists voice_call_v1. Otherwise it is
            // cleared, so a reconnect without the feature removes a grant left from an earlier
            // hello.
            _voiceCallInfo = ev.Features.Contains("voice_call_v1") ? ev.VoiceCall : null;
        }
        Raise(VoiceCallAvailabilityChanged);
    }

    /// <summary>Transport loss aborts the single live call (server-side the bridge
    /// is discarded).</summary>
    private void ResetCallConnection()
    {
        bool had;
        lock (_gate)
        {
            // CallConnectionLost fires only when a call was actually held. The availability event
            // always fires, because the phase change alone can alter CanCallAgent.
            had = _callId != null;
            _callId = null;
            _callLive = false;
        }
        if (had)
            Raise(CallConnectionLost);
        Raise(VoiceCallAvailabilityChanged);
    }

    public ClientSession(SnapshotStore store, LocalHostService localHost, IClientSocketFactory socketFactory,
        ChatSocketOptions? options = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? clock = null, ArchiveStore? archive = null,
        IAttachmentUploader? attachments = null, IPublicCatalogStore? catalogStore = null)
    {
        _store = store;
        _catalogStore = catalogStore;
        _archive = archive ?? new ArchiveStore(store);
        _localHost = localHost;
        // _clock is assigned before the tracker below is created, because the tracker is handed
        // this clock.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _newConversation = new NewConversationTracker(_clock);
        _delay = delay ?? Task.Delay;
        // The socket receives the caller's delay as given. It does not receive the Task.Delay
        // default stored in _delay.
        _socket = new ChatSocket(socketFactory, options, delay, null);
        _attachments = attachments;
        // Handlers are attached last, after every field they read has been assigned.
        _socket.EventReceived += OnServerEvent;
        _socket.StatusChanged += OnStatusChanged;
        _socket.SignedOut += reason => Raise(SignedOut, reason);
        _socket.UpdateRequired += url =>
        {
            // UpdateUrl is set before the event is raised, so a handler can read the new value
            // from the property.
            UpdateUrl = url;
            Raise(UpdateRequired, url);
        };
        // The cached catalog loads on the thread pool. Without a store, the task is already
        // complete, so awaiting it never blocks.
        PublicCatalogCacheLoaded = catalogStore == null
            ? Task.CompletedTask
            : Task.Run(LoadCachedPublicCatalog);
    }

    public Task PublicCatalogCacheLoaded { get; }

    public event Action<string>? MessagesChanged;
    /// <summary>A pendingNewConversation mark's 8s client-side hold moved
    /// (set, or held-clamped past now for follow-up activity); the view
    /// re-reads TurnIsWorking, which folds the hold in.</summary>
    public event Action<string>? NewConversationPendingChanged;
    /// <summary>The pendingNewConversation mark's hold expired with no
    /// final/delivery evidence anywhere on this connection (incl. a reconnect
    /// while the mark was already waiting): the server's settlement that never
    /// arrived will not arrive, so the view explains the interruption.</summary>
    public event Action<string>? NewConversationTimedOut;

    /// <summary>The timed-out turn's final/delivery event arrived after all
    /// (origification on the server wire): undo the "try again" wording — no
    /// retry action is needed, the retained reply is the same content.</summary>
    public event Action<string>? NewConversationRecovered;
    public event Action<string, string?, string?>? GroupRelayFinished;
    public event Action? AgentsChanged;
    public event Action<ExchangeEntry>? ExchangeRecorded;
    public event Action<RelayRunObservation>? RelayRunObserved;
    public event Action<ServerEvent>? ControlChanged;

    /// <summary>The store catalog changed (config_catalog, config_catalogs, or
    /// public_catalog_info): the capability-sheet Store refetches from the web
    /// API, so the platform can surface new or disabled capabilities
    /// immediately — on any connected platform, seltavik's included.</summary>
    public event Action? CatalogChanged;
    public event Action<string, string, string>? CapabilityFailed;

    /// <summary>Published Bots changed (server favorites directory): wholesale
    /// replacement of BotTemplates. Bot creation itself is a web console job.</summary>
    public event Action? BotTemplatesChanged;
    public event Action<BotImportResult>? BotImported;
    /// <summary>Bot request failure (create/join): (action, message).</summary>
    public event Action<string, string>? BotFailed;

    /// <summary>Bot request failure with its protocol error code
    /// (bot_template_in_use: a well-formed id this client is not in the
    /// user's favorites directory — refetch, not "missing"). <c>ok:false</c>
    /// failures ride the SAME <c>bot_result</c> frame <c>code</c> member; the
    /// envelope reader never lists its keys, so the code survives exactly as
    /// WorkspaceMessage/OpenConversation codes do.</summary>
    public event Action<string, string, string>? BotFailedWithCode;

    /// <summary>Editable Bot draft from Bot Studio (create-by-talking).</summary>
    public event Action<BotTemplateDraft>? BotDraftReady;

    /// <summary>Template share/update finished: the Bot and its assigned
    /// prompt — the same Agent<->Agent prompt the web console shows.</summary>
    public event Action<BotPublishResult>? BotPublished;

    /// <summary>A shared Bot template was deleted by its owner.</summary>
    public event Action<string>? BotTemplateDeleted;

    /// <summary>The agent's local routines (mobile-to-Bot management data).</summary>
    public event Action<string, IReadOnlyList<AgentRoutine>>? RoutinesReceived;

    /// <summary>An agent's recent routine runs, keyed by automation_id.</summary>
    public event Action<string, string, IReadOnlyList<RoutineRun>>? RoutineRunsReceived;

    /// <summary>A routine create/update/delete/run-now result: the machine
    /// action ("create"/"run_now"/"update"/"delete", for local success
    /// handling — e.g. leaving a deleted automation's detail page), agent
    /// id, the server-authored detail verbatim (may be empty/null; never
    /// received as an error anywhere), and ok.</summary>
    public event Action<string, string, string?, bool, string?>? RoutineActionResult;

    /// <summary>Host-scoped batch result; partial success is structured data.</summary>
    public event Action<BotRoutinesResult>? BotRoutinesToggled;

    /// <summary>A public share page fetched by short id (deep-link import).</summary>
    public event Action<BotTemplate>? BotTemplateFetched;

    /// <summary>The server store catalog changed (new version, manifests, or
    /// installed state): seltavik's local Store refreshes from it.</summary>
    public event Action? PublicCatalogChanged;

    /// <summary>Local semantic results for the requested query; the total is
    /// reported but the server sends at most fifty rows.</summary>
    public event Action<string, IReadOnlyList<PublicCapabilityItem>, int>? PublicSearchResults;

    public event Action<string, string>? CredentialFailed;
    public event Action<string>? SessionStatusChanged;

    // ---- Activity state (meaningful runtime availability) ----------------

    public event Action<string>? ActivityChanged;

    /// <summary>Latest known activity for an agent; null until reported (reporting
    /// Agents only — legacy bots render as background).</summary>
    public AgentActivity? ActivityOf(string agentId)
    {
        // A null or empty id returns null without taking the gate.
        if (string.IsNullOrEmpty(agentId)) return null;
        lock (_gate) return _activity.TryGetValue(agentId, out var a) ? a : null;
    }

    /// <summary>Re-forge the shadow for a changed activity (or drop it when the
    /// event carries none). True when the stored value actually changed.</summary>
    private bool NoteActivity(string agentId, AgentActivity? activity)
    {
        lock (_gate)
        {
            // A null activity removes the entry. The method reports true only if an entry was
            // actually there.
            if (activity == null) return _activity.Remove(agentId);
            // The value is compared with ==. An equal report returns false, so callers can skip
            // raising ActivityChanged.
            if (_activity.TryGetValue(agentId, out var old) && old == activity) return false;
            _activity[agentId] = activity;
            return true;
        }
    }

    public event Action<string, string>? SendRejected;
    public event Action<string>? ConversationWorkChanged;

    /// <summary>Private-chat live prefs change (groupless conversation prefix:
    /// an attempt, a confirmed change, coalesced agent feedback, or a prefs_*
    /// failure). The view rebinds the one conversation from the frame.</summary>
    public event Action<ServerEvent>? ConversationPrefsChanged;
    public event Action<string>? ProgressChanged;
    public event Action<ConnectionPhase, string?>? PhaseChanged;
    public event Action<string>? SignedOut;
    public event Action<string>? AgentForbidden;
    public event Action<string>? UpdateRequired;
    public string? UpdateUrl { get; private set; }
    public event Action<string>? Diagnostic;
    public event Action<string, string>? RemoteLocalRequest;
}
