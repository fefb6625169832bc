/*
 * Seeds, exposes and sends the client session's state: preview hooks write fields under `_gate`,
 * and getters read them under it. Most outbound methods check `Phase == Ready` and a server
 * feature flag, then send a `ClientFrame` through `_socket`, returning whether it went out. Server
 * catalog and routine events are folded into state by `ApplyCatalog` and `HandleRoutineFrame`,
 * which update fields inside the lock and raise change events after leaving it. Catalog items get
 * the user's installation, request, input and auth state stamped on by two static overlay helpers;
 * unchanged items are reused as the same instances.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    public event Action<string, EllaRa.Core.LocalHost.LocalStep>? LocalStepPerformed;
    /// <summary>
    /// Replaces the whole feature set with an ordinal, case-sensitive set, so `Supports` matches
    /// only the exact spellings passed here; duplicates collapse.
    /// </summary>
    public void AssumeFeaturesForPreview(params string[] features)
    {
        using (_gate.EnterScope())
            _features = new HashSet<string>(features, StringComparer.Ordinal);
    }
    /// <summary>
    /// Runs raw JSON through the same parser and dispatcher as live traffic; when the parser
    /// returns null the input is dropped with no error.
    /// </summary>
    public void ReceiveForPreview(string json)
    {
        if (ServerEventParser.Parse(json) is { } e)
            OnServerEvent(e);
    }
    public void AssumeCatalogForPreview(IReadOnlyList<CapabilityItem> catalog)
    {
        using (_gate.EnterScope())
            _catalog = catalog;
    }
    /// <summary>
    /// Keeps an existing snapshot and swaps only its `User` through a record `with` copy. With no
    /// snapshot yet, it builds a placeholder with an empty agent list and the current UTC time.
    /// </summary>
    public void AssumeUserForPreview(UserProfile user)
    {
        using (_gate.EnterScope())
            _session = _session is { } previous
                ? previous with { User = user }
                : new("preview", "preview", new ClientEndpoint(EllaRaApi.ClientSocket, "ellara-client/1"), user, Array.Empty<AgentSummary>(), DateTimeOffset.UtcNow);
    }
    public void AssumeEntitlementForPreview(ClientEntitlement entitlement)
    {
        using (_gate.EnterScope()) _entitlement = entitlement;
    }
    public void AssumePlacementsForPreview(params AgentPlacement[] placements)
    {
        using (_gate.EnterScope()) _placements = placements;
    }
    /// <summary>
    /// Keyed by agent id plus path, so a second listing for the same pair overwrites the first.
    /// </summary>
    public void AssumeWorkspaceForPreview(WorkspaceListing listing)
    {
        using (_gate.EnterScope()) _workspace[WorkspaceKey(listing.AgentId, listing.Path)] = listing;
    }
    public void AssumeWorkspaceFileForPreview(WorkspaceFile file)
    {
        using (_gate.EnterScope()) _workspaceFiles[WorkspaceKey(file.AgentId, file.Path)] = file;
    }
    public void AssumeDevicesForPreview(IReadOnlyList<EllaRa.Core.Workspace.WorkspaceDevice> devices)
    {
        // Stores the devices in the order `WorkspaceDevices.Sort` returns, not in the order given.
        using (_gate.EnterScope()) _devices = EllaRa.Core.Workspace.WorkspaceDevices.Sort(devices);
    }
    public void AssumeHistoryStaleForPreview(string agentId)
    {
        using (_gate.EnterScope()) Ensure(agentId).HistoryStale = true;
    }
    public ArchiveStore Archive => _archive;
    /// <summary>
    /// `Phase` and `StatusDetail` are read and written without `_gate`, unlike the state getters
    /// below.
    /// </summary>
    public ConnectionPhase Phase { get; private set; } = ConnectionPhase.Idle;
    public string? StatusDetail { get; private set; }
    /// <summary>
    /// Each getter reads its field under `_gate`. `Agents` copies the roster into a new list, so
    /// callers can enumerate it after the lock is released.
    /// </summary>
    public SessionSnapshot? Session { get { using (_gate.EnterScope()) return _session; } }
    public IReadOnlyList<AgentSummary> Agents { get { using (_gate.EnterScope()) return _roster.ToList(); } }
    public ClientEntitlement Entitlement { get { using (_gate.EnterScope()) return _entitlement; } }
    public IReadOnlyList<AgentPlacement> Placements { get { using (_gate.EnterScope()) return _placements; } }
    public bool SupportsAgentPlacement => Supports("agent_placement_v1");
    /// <summary>
    /// Trims the text and looks the target up case-insensitively in the roster. It refuses an
    /// unknown target, text that is empty after trimming, or a relay back to its source: source "A"
    /// with target "a" returns false. The pending entry is recorded before the send, so it already
    /// exists when anything keyed by `requestId` is processed. A failed send closes the entry
    /// through `FinishRelay` with a user-facing "not sent" message.
    /// </summary>
    public async Task<bool> SendGroupRelayAsync(string groupId, string requestId, string sourceAgentId,
        string targetAgentId, string text, CancellationToken cancellationToken = default)
    {
        var message = text.Trim();
        AgentSummary? target;
        using (_gate.EnterScope())
            target = _roster.FirstOrDefault(agent => agent.Id.Equals(targetAgentId, StringComparison.OrdinalIgnoreCase));
        if (target is null || message.Length == 0 || sourceAgentId.Equals(target.Id, StringComparison.OrdinalIgnoreCase))
            return false;
        using (_gate.EnterScope())
            _pendingRelays[requestId] = new PendingRelay(sourceAgentId, target.Id, target.DisplayName,
                string.Empty, groupId);
        var sent = await _socket.SendAsync(
            ClientFrame.Relay(sourceAgentId, target.Id, message, requestId), cancellationToken);
        if (sent != SendOutcome.Sent)
        { FinishRelay(requestId, null, "没连上服务器，这条没发出去", false); return false; }
        // Started without awaiting; the method returns true as soon as the frame is sent.
        _ = ExpireRelayAsync(requestId);
        return true;
    }
    public Func<bool>? TestSwallowSends { get; set; }
    public Action<ServerEvent>? TestObserveFinal { get; set; }
    public Func<ChatMessage, bool>? TestDropCachedRow { get; set; }
    /// <summary>
    /// When `TestDropCachedRow` is set and matches any cached message, returns a copy whose
    /// `Messages` list leaves those rows out. Otherwise it returns the same instance untouched.
    /// </summary>
    AgentSnapshot? WithoutTestRows(AgentSnapshot? cached)
    {
        if (cached is null || TestDropCachedRow is not { } drop
            || !cached.Messages.Any(drop)) return cached;
        return cached with { Messages = cached.Messages.Where(message => !drop(message)).ToList() };
    }
    public bool Supports(string feature) { using (_gate.EnterScope()) return _features.Contains(feature); }
    /// <summary>
    /// Returns the list stored by the most recent "routines" frame for that agent, or an empty
    /// array if none has arrived.
    /// </summary>
    public IReadOnlyList<AgentRoutine> RoutinesOf(string agentId)
    {
        using (_gate.EnterScope())
            return _routinesByAgent.TryGetValue(agentId, out var value) ? value : Array.Empty<AgentRoutine>();
    }
    public bool SupportsCapabilityCatalog => Supports("capability_catalog_v1");
    public IReadOnlyList<CapabilityItem> Catalog { get { using (_gate.EnterScope()) return _catalog; } }
    /// <summary>
    /// Under the lock, it replaces the requested keys and installations when present; missing
    /// inputs and auth maps become empty ordinal dictionaries. It then re-overlays the public
    /// catalog and search extras and, if the event has no catalog of its own, re-stamps auth on the
    /// current catalog. After the lock it raises `PublicCatalogChanged`. It then raises
    /// `CatalogChanged` either when that re-stamp produced a new list, or after replacing the
    /// catalog with the event's own.
    /// </summary>
    void ApplyCatalog(ServerEvent serverEvent)
    {
        bool changed = false, inventoryChanged = false;
        using (_gate.EnterScope())
        {
            if (serverEvent.CapabilityRequests is not null)
            { _capabilityRequests = serverEvent.CapabilityRequests; changed = true; }
            if (serverEvent.Installations is not null)
            {
                _installations = serverEvent.Installations;
                _installationInputs = serverEvent.InstallationInputs
                    ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
                _installationAuth = serverEvent.InstallationAuth
                    ?? new Dictionary<string, CapabilityAuthState>(StringComparer.Ordinal);
                changed = true;
            }
            // The version hint is taken only from events other than "capability_catalog";
            // `PublicCatalogStale` compares it with the loaded version.
            if (serverEvent.Type != "capability_catalog" && !string.IsNullOrEmpty(serverEvent.PublicCatalogVersion))
                _publicCatalogHint = serverEvent.PublicCatalogVersion;
            if (changed && _publicCatalog.Count > 0)
                _publicCatalog = OverlayPublicCatalog(
                    _publicCatalog, _installations, _capabilityRequests, _installationInputs, _installationAuth);
            if (changed && _publicSearchExtras.Count > 0) OverlaySearchExtras();
            // Skipped when the event carries its own catalog, because that catalog is overlaid
            // below with the same auth map.
            if (changed && !serverEvent.HasCatalog && _catalog.Count > 0)
            {
                var updated = OverlayCatalogAuth(_catalog, _installationAuth);
                // Reference comparison works because `OverlayCatalogAuth` returns the input
                // instance when no item's auth changed.
                inventoryChanged = !ReferenceEquals(updated, _catalog);
                _catalog = updated;
            }
        }
        // Events are raised after the gate is released.
        if (changed) Raise(PublicCatalogChanged);
        if (!serverEvent.HasCatalog)
        {
            if (inventoryChanged) Raise(CatalogChanged);
            return;
        }
        // The event's catalog replaces the old one entirely, stamped with the auth map that may
        // have just been updated above.
        using (_gate.EnterScope()) _catalog = OverlayCatalogAuth(serverEvent.Catalog, _installationAuth);
        Raise(CatalogChanged);
    }
    public bool SupportsPublicCatalog => Supports("capability_public_catalog_v1");
    public bool SupportsCapabilitySearch => Supports("capability_search_v1");
    public bool SupportsBotTemplates => Supports("bot_templates_v1");
    public IReadOnlyList<BotTemplate> BotTemplates { get { using (_gate.EnterScope()) return _botTemplates; } }
    /// <summary>
    /// Sends the last recorded template version, which is null if none was stored. The result
    /// reflects only whether the frame was sent.
    /// </summary>
    public async Task<bool> RefreshBotTemplatesAsync(CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplates) return false;
        string? version;
        using (_gate.EnterScope()) version = _botTemplatesVersion;
        return await _socket.SendAsync(ClientFrame.BotTemplates(version), cancellationToken) == SendOutcome.Sent;
    }
    /// <summary>
    /// Without bot_templates_v2, `expectedVersion` is sent as 0 and `memoryItems` as null, so the
    /// frame carries only the template id and name.
    /// </summary>
    public async Task<bool> ImportBotTemplateAsync(string templateId, string? name = null,
        int expectedVersion = 0, IReadOnlyList<string>? memoryItems = null,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplates || string.IsNullOrWhiteSpace(templateId)) return false;
        bool share = SupportsBotTemplateShare;
        return await _socket.SendAsync(ClientFrame.BotImport(
            templateId, name, share ? expectedVersion : 0,
            share ? memoryItems : null), cancellationToken) == SendOutcome.Sent;
    }
    public bool SupportsBotTemplateShare => Supports("bot_templates_v2");
    public async Task<bool> RequestBotTemplateDraftAsync(string agentId, CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplateShare || string.IsNullOrWhiteSpace(agentId)) return false;
        return await _socket.SendAsync(ClientFrame.BotTemplateDraft(agentId), cancellationToken) == SendOutcome.Sent;
    }
    /// <summary>
    /// Same as the full overload, with no card id.
    /// </summary>
    public async Task<bool> PublishBotTemplateAsync(string name, string summary, string category,
        string visibility, JsonObject recipe, string? sourceAgentId = null, string? templateId = null,
        CancellationToken cancellationToken = default)
        => await PublishBotTemplateAsync(name, summary, category, visibility, recipe, sourceAgentId,
            templateId, null, cancellationToken);

    /// <summary>
    /// Only `name` is checked for blankness. `cardId` is forwarded only when bot_templates_v4 is
    /// supported and is otherwise sent as null.
    /// </summary>
    public async Task<bool> PublishBotTemplateAsync(string name, string summary, string category,
        string visibility, JsonObject recipe, string? sourceAgentId, string? templateId, string? cardId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplateShare
            || string.IsNullOrWhiteSpace(name)) return false;
        return await _socket.SendAsync(ClientFrame.BotTemplatePublish(
            name, summary, category, visibility, recipe, sourceAgentId, templateId,
            SupportsBotTemplateAssistantDraft ? cardId : null), cancellationToken) == SendOutcome.Sent;
    }
    public async Task<bool> DeleteBotTemplateAsync(string templateId, CancellationToken cancellationToken = default)
        => await DeleteBotTemplateAsync(templateId, null, null, cancellationToken);

    /// <summary>
    /// `agentId` and `cardId` are dropped unless bot_templates_v4 is supported; the shorter
    /// overload passes null for both.
    /// </summary>
    public async Task<bool> DeleteBotTemplateAsync(string templateId, string? agentId, string? cardId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplateShare
            || string.IsNullOrWhiteSpace(templateId)) return false;
        return await _socket.SendAsync(ClientFrame.BotTemplateDelete(
            templateId, SupportsBotTemplateAssistantDraft ? agentId : null,
            SupportsBotTemplateAssistantDraft ? cardId : null), cancellationToken) == SendOutcome.Sent;
    }
    public bool SupportsBotTemplatePreview => Supports("bot_template_preview_v1");
    public async Task<bool> PublishBotTemplateFromCardAsync(string cardId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplatePreview
            || string.IsNullOrWhiteSpace(cardId)) return false;
        return await _socket.SendAsync(
            ClientFrame.BotTemplatePublishFromCard(cardId), cancellationToken) == SendOutcome.Sent;
    }
    public bool SupportsBotTemplateAssistantDraft => Supports("bot_templates_v4");
    /// <summary>
    /// Does not check `Phase`; the result comes from `SendAsync`. It accepts only the agent that is
    /// currently open, matched case-insensitively. A non-blank `templateId` selects the update
    /// prompt and is trimmed; otherwise the share prompt is sent. Either goes out as an ordinary
    /// chat message with the "template_share" initiator and no attachments.
    /// </summary>
    public Task<bool> RequestBotTemplateDraftByAssistantAsync(string agentId,
        string? templateId = null, CancellationToken cancellationToken = default)
    {
        if (!SupportsBotTemplateAssistantDraft || string.IsNullOrWhiteSpace(agentId)
            || !string.Equals(CurrentAgentId, agentId, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(false);
        bool update = !string.IsNullOrWhiteSpace(templateId);
        return SendAsync(update ? TemplateUpdatePrompt : TemplateSharePrompt,
            Array.Empty<DraftAttachment>(), quote: null, initiator: "template_share",
            templateId: update ? templateId!.Trim() : null, cancellationToken: cancellationToken);
    }
    public bool SupportsRoutines => Supports("routines_v1");
    public bool SupportsGrokUiParity => Supports("grok_ui_parity_v1");
    public bool SupportsUsageLimitCard => Supports("usage_limit_card_v1");
    /// <summary>
    /// Every routine request goes through `SendRoutineFrameAsync`; the runs request asks for 5
    /// entries.
    /// </summary>
    public Task<bool> RequestRoutinesAsync(string agentId, CancellationToken cancellationToken = default)
        => SendRoutineFrameAsync(agentId, () => ClientFrame.RoutinesList(agentId), cancellationToken);
    public Task<bool> RequestRoutineRunsAsync(string agentId, string jobId, CancellationToken cancellationToken = default)
        => SendRoutineFrameAsync(agentId, () => ClientFrame.RoutineRuns(agentId, jobId, 5), cancellationToken);
    public Task<bool> SetRoutineEnabledAsync(string agentId, string jobId, bool enabled,
        CancellationToken cancellationToken = default)
        => SendRoutineFrameAsync(agentId, () => ClientFrame.RoutineSetEnabled(agentId, jobId, enabled), cancellationToken);
    public Task<bool> RunRoutineNowAsync(string agentId, string jobId, CancellationToken cancellationToken = default)
        => SendRoutineFrameAsync(agentId, () => ClientFrame.RoutineRun(agentId, jobId), cancellationToken);
    public Task<bool> DeleteRoutineAsync(string agentId, string jobId, CancellationToken cancellationToken = default)
        => SendRoutineFrameAsync(agentId, () => ClientFrame.RoutineDelete(agentId, jobId), cancellationToken);
    /// <summary>
    /// A missing "agent_id" becomes the empty-string key. A "routine_runs" frame without "job_id"
    /// matches no case and is ignored, as are unknown types and a null payload.
    /// </summary>
    void HandleRoutineFrame(string type, JsonNode? payload)
    {
        if (payload is null) return;
        var agentId = Json.String(payload["agent_id"]) ?? string.Empty;
        var jobId = Json.String(payload["job_id"]);
        switch (type)
        {
            case "routines":
                var routines = RoutineParser.ParseList(payload["routines"]);
                // Replaces the stored list for that agent, then raises `RoutinesReceived` outside
                // the lock with the same list instance.
                using (_gate.EnterScope()) _routinesByAgent[agentId] = routines;
                Raise<string, IReadOnlyList<AgentRoutine>>(RoutinesReceived, agentId, routines);
                break;
            case "routine_runs" when jobId is not null:
                Raise<string, string, IReadOnlyList<RoutineRun>>(
                    RoutineRunsReceived, agentId, jobId, RoutineParser.ParseRuns(payload["runs"]));
                break;
            // The three acknowledgement types map to the action names "set_enabled", "run" and
            // "delete", passing the payload's "ok" and "error" through unchanged.
            case "routine_updated":
                Raise<string, string?, string, bool, string?>(RoutineActionResult, agentId, jobId,
                    "set_enabled", Json.Bool(payload["ok"]), Json.String(payload["error"]));
                break;
            case "routine_run_started":
                Raise<string, string?, string, bool, string?>(RoutineActionResult, agentId, jobId,
                    "run", Json.Bool(payload["ok"]), Json.String(payload["error"]));
                break;
            case "routine_deleted":
                Raise<string, string?, string, bool, string?>(RoutineActionResult, agentId, jobId,
                    "delete", Json.Bool(payload["ok"]), Json.String(payload["error"]));
                break;
            // Maps the failed operation back to an action name: "routine_run" gives "run", and a
            // missing or unrecognised op is reported as "list". The result is always false, with
            // the payload "message" or a generic failure text.
            case "routine_error":
                var op = Json.String(payload["op"]) switch
                {
                    "routine_delete" => "delete",
                    "routine_set_enabled" => "set_enabled",
                    "routine_run" => "run",
                    "routine_runs" => "runs",
                    _ => "list"
                };
                Raise<string, string?, string, bool, string?>(RoutineActionResult, agentId, jobId,
                    op, false, Json.String(payload["message"]) ?? "例行任务操作失败");
                break;
        }
    }
    /// <summary>
    /// The frame factory runs only after the checks pass, so no frame bytes are built while not
    /// `Ready` or without routines_v1.
    /// </summary>
    async Task<bool> SendRoutineFrameAsync(string agentId, Func<byte[]> frame, CancellationToken cancellationToken)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsRoutines || string.IsNullOrWhiteSpace(agentId)) return false;
        return await _socket.SendAsync(frame(), cancellationToken) == SendOutcome.Sent;
    }
    /// <summary>
    /// Gated on bot_templates_v2 rather than routines_v1; `names` is passed to the frame as given,
    /// including null.
    /// </summary>
    public async Task<bool> SetBotRoutinesEnabledAsync(string agentId, bool enabled,
        IReadOnlyList<string>? names = null, CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplateShare || string.IsNullOrWhiteSpace(agentId))
            return false;
        return await _socket.SendAsync(ClientFrame.BotRoutinesEnable(
            agentId, enabled, names), cancellationToken) == SendOutcome.Sent;
    }
    public bool SupportsBotTemplateGet => Supports("bot_templates_v3");
    public async Task<bool> FetchBotTemplateAsync(string templateId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsBotTemplateGet
            || string.IsNullOrWhiteSpace(templateId)) return false;
        return await _socket.SendAsync(ClientFrame.BotTemplateGet(
            templateId), cancellationToken) == SendOutcome.Sent;
    }
    public IReadOnlyList<PublicCapabilityItem> PublicCatalog { get { using (_gate.EnterScope()) return _publicCatalog; } }
    public string? PublicCatalogVersion { get { using (_gate.EnterScope()) return _publicCatalogVersion; } }
    /// <summary>
    /// Stale when nothing is loaded, or when a hint exists and differs from the loaded version.
    /// Version "3" with hint "4" is stale. A null hint with items loaded is not stale.
    /// </summary>
    public bool PublicCatalogStale
    {
        get
        {
            using (_gate.EnterScope())
                return _publicCatalog.Count == 0
                    || (!string.IsNullOrEmpty(_publicCatalogHint) && _publicCatalogHint != _publicCatalogVersion);
        }
    }
    public bool IsPublicCatalogLoading { get { using (_gate.EnterScope()) return _publicCatalogLoading; } }
    public IReadOnlyList<string> CapabilityRequests { get { using (_gate.EnterScope()) return _capabilityRequests; } }
    /// <summary>
    /// Sets the version and hint to the same value, so `PublicCatalogStale` reads false whenever
    /// `items` is non-empty.
    /// </summary>
    public void AssumePublicCatalogForPreview(IReadOnlyList<PublicCapabilityItem> items, string version = "preview")
    {
        using (_gate.EnterScope()) { _publicCatalog = items; _publicCatalogVersion = version; _publicCatalogHint = version; }
        Raise(PublicCatalogChanged);
    }
    /// <summary>
    /// Clears the list and sets the loading flag; `PublicCatalogStale` then reports true because
    /// the count is zero.
    /// </summary>
    public void AssumePublicCatalogLoadingForPreview()
    {
        using (_gate.EnterScope())
        { _publicCatalog = Array.Empty<PublicCapabilityItem>(); _publicCatalogLoading = true; }
        Raise(PublicCatalogChanged);
    }
    // Stamps the user's auth state onto the own-catalog items.
    // Returns the list unchanged (reference-equal) when nothing moved, so the
    // catalog-change event doesn't fire on every unrelated overlay.
    static IReadOnlyList<CapabilityItem> OverlayCatalogAuth(
        IReadOnlyList<CapabilityItem> items,
        IReadOnlyDictionary<string, CapabilityAuthState> installationAuth)
    {
        // Auth is stamped only on installed items. An uninstalled item whose key is in the map
        // gets null, clearing any earlier state, and an installed item with a recorded state gets
        // that state.
        var changed = false;
        var overlaid = new List<CapabilityItem>(items.Count);
        foreach (var item in items)
        {
            var next = item.Installed && installationAuth is not null
                       && installationAuth.TryGetValue(item.Key, out var auth)
                ? auth : null;
            if (Equals(item.AuthState, next))
                overlaid.Add(item);
            else
            {
                changed = true;
                overlaid.Add(item with { AuthState = next });
            }
        }
        return changed ? overlaid : items;
    }

    // The user's auth state for one card; null when none is recorded.
    public CapabilityAuthState? AuthStateOf(string key)
    {
        using (_gate.EnterScope())
            return _installationAuth.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Builds a key-to-enabled lookup, where a repeated key keeps its last value, plus a set of
    /// requested keys. For each item it derives installed, enabled (only when installed),
    /// requested, input ids and auth (both only when installed). An item is reused when every field
    /// already matches and copied otherwise. A new outer list is returned on every call, so callers
    /// cannot detect changes by reference. Example: installations `[("k", false)]` turn item "k"
    /// into `Installed = true`, `Enabled = false`.
    /// </summary>
    static IReadOnlyList<PublicCapabilityItem> OverlayPublicCatalog(
        IReadOnlyList<PublicCapabilityItem> items,
        IReadOnlyList<(string Key, bool Enabled)> installations,
        IReadOnlyList<string> requests,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? installationInputs = null,
        IReadOnlyDictionary<string, CapabilityAuthState>? installationAuth = null)
    {
        var installed = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var tuple in installations) { var (key, on) = tuple; installed[key] = on; }
        var asked = new HashSet<string>(requests, StringComparer.Ordinal);
        var overlaid = new List<PublicCapabilityItem>(items.Count);
        foreach (var item in items)
        {
            var has = installed.TryGetValue(item.Key, out var enabled);
            var request = asked.Contains(item.Key);
            IReadOnlyList<string> inputs = has && installationInputs is not null
                && installationInputs.TryGetValue(item.Key, out var ids) ? ids : Array.Empty<string>();
            // Compares input ids in order, so the same ids in a different order count as a change
            // and produce a copy.
            var inputsSame = item.InputsSet.Count == inputs.Count
                && item.InputsSet.SequenceEqual(inputs, StringComparer.Ordinal);
            CapabilityAuthState? auth = has && installationAuth is not null
                && installationAuth.TryGetValue(item.Key, out var signed) ? signed : null;
            overlaid.Add(item.Installed == has && item.Enabled == (has && enabled) && item.Requested == request && inputsSame
                         && Equals(item.AuthState, auth)
                ? item
                : item with { Installed = has, Enabled = has && enabled, Requested = request,
                              InputsSet = inputs, AuthState = auth });
        }
        return overlaid;
    }
}
