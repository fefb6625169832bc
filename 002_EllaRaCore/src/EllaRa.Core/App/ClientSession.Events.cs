/*
 * Routes every decoded server frame to the state it updates. Voice frames and frames whose type
 * starts with "call_" go to their own handlers and return early. Every other frame first updates
 * the replayed-receipt window and the saved event cursor, then reaches a switch. There, hello_ok
 * rebuilds connection state, and the control, group, space, share, routine, bot and capability
 * frames update caches held under `_gate` or hand off to their own handlers. Any unmatched type is
 * treated as a per-agent chat frame: outbox receipt, drop and replay checks, `/new` tracking,
 * `ChatReducer.Apply`, the working indicator, then `MessagesChanged` and persistence.
 */
using System.Net.WebSockets;
using EllaRa.Core.Protocol;
using EllaRa.Core.Chat;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.Core.App;

/// <summary>
/// 一个能聊天、能换会话的客户端。
///
/// 它与界面没有任何关系 —— 不依赖 Avalonia，也不依赖操作系统之外的任何能力。
/// 把"连接 → 登录 → 选智能体 → 发一句话 → 显示回复"整条链路收在这里，
/// 是为了让这条链路可以被脚本和测试驱动，而不必靠人去点界面。
///
/// 线程模型：读循环跑在自己的线程上，界面线程也会调用这里的方法，
/// 所以在这里产生的所有事件都先抬到调用方所在的同步上下文上，
/// 界面据此可以直接读写 <see cref="Messages"/> 而无需加锁。
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    /// <summary>
    /// Steps run in a fixed order: test observer, voice and call diversion, closing of the receipt
    /// window, saving of the event cursor, then the switch. Moving a case above the voice or call
    /// checks, or moving those checks below the cursor save, would change which frames advance the
    /// persisted cursor.
    /// </summary>
    private void OnServerEvent(ServerEvent serverEvent)
    {
        // Only final frames reach the observer, and they reach it before any later step can drop
        // them, so it always sees the raw frame.
        if (serverEvent.Type == "final")
        {
            try
            {
                TestObserveFinal?.Invoke(serverEvent);
            }
            catch (Exception)
            {
                // 测试观察器出错不影响正常处理。
            }
        }
        // These frames return before `_acceptingReplayedReceipts` and the event cursor are
        // touched, so voice traffic never closes the replay window or moves the saved sequence.
        if (serverEvent.Type is "voice_ready" or "voice_result" or "voice_error"
            or "voice_cancelled" or "voice_polishing" or "voice_polished")
        {
            ApplyVoiceEvent(serverEvent);
            return;
        }
        // The prefix test is ordinal and runs before the switch, so a switch case whose type
        // begins with "call_" would never be reached.
        if (serverEvent.Type.StartsWith("call_", StringComparison.Ordinal))
        {
            ApplyCallEvent(serverEvent);
            return;
        }
        // 预留宿主的回执是补发的；当前宿主已经完成启动、再收到它就忽略。
        if (serverEvent.Type is not "hello_ok" and not "accepted")
            _acceptingReplayedReceipts = false;
        // hello_ok 的 event_seq 是快照版本，不是事件序号；先应用快照，再推进游标。
        if (serverEvent.Type != "hello_ok" && serverEvent.EventSeq is { } appliedSeq)
            SaveEventCursor(appliedSeq);
        // Named cases cover control-plane frames; anything without a case falls through to default
        // and is treated as chat traffic for one agent.
        switch (serverEvent.Type)
        {
            case "hello_ok":
                // This opens the replay window. The check above closes it on the first frame that
                // is neither hello_ok nor accepted. For example, hello_ok, accepted, accepted,
                // delta leaves the window open for both accepted frames and shuts it at the delta.
                _acceptingReplayedReceipts = true;
                // Progress, working and work indicators from before the reconnect are cleared
                // before any new state is applied, so stale spinners do not survive the new hello.
                ClearProgress();
                ClearWorking();
                ClearWork();
                // 重连回来了：进程快照里没有新智能体的起止记录。
                ResumeNewConversationClocks();
                // 重新认证完成 —— 现在才允许解除"会话失效"闭锁。
                ResetReadConnection();
                // Control data and voice-call settings are applied before the catalog and roster
                // steps below read the hello.
                ApplyControl(serverEvent);
                ApplyVoiceCallHello(serverEvent);
                // Called before `PrefetchPublicCatalog` further down, so the fresh prefetch does
                // not start on top of an in-flight state from the earlier connection.
                DropPublicCatalogInFlight();
                // The log records the feature count, whether the public-catalog capability is
                // advertised, and the catalog size, so a missing catalog can be traced to the
                // gateway's hello.
                Diagnostic?.Invoke(
                    $"hello_ok：能力位 {serverEvent.Features.Count} 项，公共目录={(Supports("capability_public_catalog_v1") ? "有" : "无")}，货架 {serverEvent.Catalog.Count} 条");
                // The catalog from the hello is applied before the public-catalog prefetch is
                // started.
                ApplyCatalog(serverEvent);
                PrefetchPublicCatalog();
                // An empty agent list leaves the current roster untouched instead of wiping it.
                if (serverEvent.Agents.Count > 0)
                    UpdateRoster(serverEvent.Agents);
                // Any pending outbox retry timer is cancelled once the hello has been applied.
                CancelOutboxRetry();
                // Hello 的群列表是网关当前真相。
                if (Supports("groups_v1"))
                {
                    // Group state is applied only when the gateway advertises groups_v1. The hello
                    // list goes in with full: true, while the single-group frames further down
                    // merge with full: false.
                    MarkGroupsOnline();
                    ApplyServerGroups(serverEvent.Groups, full: true);
                    ApplyGroupInvites(serverEvent.GroupInvites);
                }
                // 共享空间不走"收件本 + 逐条确认"：以这一次读库为本地真相。
                if (Supports("shared_space_v1"))
                {
                    // Local spaces are reset from the hello first. The refresh request is then
                    // fired without awaiting, so hello handling continues at once.
                    ResetSpacesFromHello();
                    _ = RequestSpacesAsync();
                }
                if (serverEvent.EventSeq is { } helloSeq)
                {
                    // 游标只能前进：本地缓存此前可能保存过更大的序号。
                    var resumeCursor = Math.Max(helloSeq, _socket.EventCursor ?? 0);
                    _socket.EventCursor = resumeCursor;
                    SessionSnapshot? patched = null;
                    // The stored session record is replaced with a copy carrying the new sequence
                    // only when the cursor moved past it. The swap happens under `_gate`, so
                    // readers never see a half-updated snapshot.
                    lock (_gate)
                    {
                        if (_session is { } snapshot
                            && snapshot.EventSeq is { } sessionSeq
                            && resumeCursor > sessionSeq)
                        {
                            patched = snapshot with { EventSeq = resumeCursor };
                            _session = patched;
                        }
                    }
                    // Persistence runs after the lock is released, and only when the snapshot
                    // actually changed.
                    if (patched is not null)
                        PersistCurrentSession();
                }
                // The exchange-history sync and `OnReadyAsync` start last, after roster, groups,
                // spaces and cursor are in place. `OnReadyAsync` is not awaited.
                StartExchangeHistorySync();
                _ = OnReadyAsync();
                break;

            case "agents":
                // A plain agents frame replaces the roster from its list after the control data is
                // applied.
                ApplyControl(serverEvent);
                UpdateRoster(serverEvent.Agents);
                break;

            case "agent_created":
            case "agent_deleted":
            case "agent_updated":
                // All three agent mutations apply control data and raise `ControlChanged`. Only
                // agent_updated builds its roster through `OverlayAgent`, which receives both the
                // frame's Agents list and its single Agent.
                ApplyControl(serverEvent);
                // updated 帧只带那一个智能体：合进现有名册。
                UpdateRoster(serverEvent.Type == "agent_updated"
                    ? OverlayAgent(serverEvent.Agents, serverEvent.Agent)
                    : serverEvent.Agents);
                Raise(ControlChanged, serverEvent);
                break;

            case "agent_assets":
                // 资产文件由控制面客户端消费；它不是 task_run：不能改变 AgentState 或触发工作状态。
                Raise(ControlChanged, serverEvent);
                break;

            case "agent_error":
                // Unlike the other agent frames, no `ControlChanged` is raised here; only
                // `ApplyControl` sees the error.
                ApplyControl(serverEvent);
                break;

            case "session_status":
                // 有进行中的回合时亮起"工作中"，空闲时熄灭。
                if (serverEvent.AgentId is { Length: > 0 } statusAgent)
                {
                    // Staleness is tracked per agent under the key "status:" plus the agent id,
                    // for example "status:a1". A frame `AcceptStateEvent` rejects stops here and
                    // changes nothing.
                    if (!AcceptStateEvent("status:" + statusAgent, serverEvent.EventSeq))
                        break;
                    // The status is trimmed and compared case-insensitively, so " Working " counts
                    // as working. A null or any other status takes the idle branch.
                    if (string.Equals(serverEvent.Status?.Trim(), "working", StringComparison.OrdinalIgnoreCase))
                    {
                        var activityChanged = NoteActivity(statusAgent, serverEvent.Activity);
                        // The last argument is true when the frame carries no run id.
                        SetWorking(statusAgent, true, string.IsNullOrWhiteSpace(serverEvent.RunId));
                        // `ActivityChanged` is raised only when `NoteActivity` reports a change,
                        // which avoids redundant redraws on repeated status frames.
                        if (activityChanged) Raise(ActivityChanged, statusAgent);
                    }
                    else
                    {
                        // Passing null clears the stored activity for the idle agent. The event is
                        // again raised only on change.
                        var activityConnectionChanged = NoteActivity(statusAgent, null);
                        ApplyIdleStatus(statusAgent);
                        if (activityConnectionChanged) Raise(ActivityChanged, statusAgent);
                    }
                }
                break;

            case "conversation_work":
                // Conversation work and read-state frames are handed whole to their appliers.
                ApplyConversationWork(serverEvent);
                break;
            case "conversation_read_state":
                ApplyConversationReads(serverEvent);
                break;

            case "conversation_prefs":
                // 置顶或陪聊状态从别的终端带来 —— 原地收下，设置面板那头就地刷新。
                if (serverEvent.MainBot is { } botPrefs)
                    lock (_gate)
                        _mainBot = botPrefs;
                Raise(ConversationPrefsChanged, serverEvent);
                break;

            case "main_bot_settings":
            case "sidebar_group":
            case "conversation_pref_result":
                // Only a main_bot_settings reply with Ok exactly true updates `_mainBot`. A false
                // or missing Ok, and the other two reply types, leave it as it was.
                if (serverEvent.Type == "main_bot_settings" && serverEvent.Ok == true)
                {
                    if (serverEvent.MainBot is { } applied)
                        lock (_gate)
                            _mainBot = applied;
                }
                // Every one of these three reply types completes its waiting request through
                // `CompleteReply`, whatever the outcome.
                CompleteReply(serverEvent);
                break;

            case "model_options":
                lock (_gate)
                {
                    // An account-level answer consumes `_awaitingAccountModels`, so a second
                    // account-level frame would be treated by the agent-id test instead. Otherwise
                    // a frame with an agent id stores that agent's models. A frame matching
                    // neither stores nothing, though `ControlChanged` still fires.
                    if (IsAccountModelOptions(serverEvent, _awaitingAccountModels))
                    {
                        _awaitingAccountModels = false;
                        // The model list is copied into a new collection, so the cache does not
                        // share the frame's list.
                        _accountModelOptions = [.. serverEvent.Models];
                        _newAgentDefaultModel = serverEvent.NewAgentDefaultModel;
                    }
                    else if (serverEvent.AgentId is { Length: > 0 } agentId)
                    {
                        _modelOptions[agentId] = [.. serverEvent.Models];
                        _newAgentDefaultModel = serverEvent.NewAgentDefaultModel;
                    }
                }
                Raise(ControlChanged, serverEvent);
                break;

            case "model_error":
                Raise(ControlChanged, serverEvent);
                break;

            case "workspace_listing":
                if (serverEvent.WorkspaceListing is { } listing)
                    lock (_gate)
                        _workspace[WorkspaceKey(listing.AgentId, listing.Path)] = listing;
                Raise(ControlChanged, serverEvent);
                break;

            case "workspace_error":
                Raise(ControlChanged, serverEvent);
                break;

            case "workspace_file":
                // Failed file reads are not cached, but listeners are still told through
                // `ControlChanged`.
                if (serverEvent.WorkspaceFile is { } file
                    && file.Kind != WorkspaceFileKind.Failed)
                    lock (_gate)
                    {
                        // The cache is cleared wholesale once it holds `WorkspaceFileCacheCap`
                        // entries. With a cap of N, the insert that finds N entries empties the
                        // cache and leaves one, even when it overwrites an existing key.
                        if (_workspaceFiles.Count >= WorkspaceFileCacheCap)
                            _workspaceFiles.Clear();
                        _workspaceFiles[WorkspaceKey(file.AgentId, file.Path)] = file;
                    }
                Raise(ControlChanged, serverEvent);
                break;

            case "devices":
                // 当前终端在列表中标记出来并排序。
                var current = Session?.DeviceId ?? string.Empty;
                var listed = current.Length == 0
                    ? serverEvent.Devices
                    : WorkspaceDevices.Sort(serverEvent.Devices.Select(d =>
                        d.DeviceId == current ? d with { IsCurrent = true } : d));
                lock (_gate)
                {
                    // 还没收到回执的共享动作不能被旧快照抹掉。
                    foreach (var pending in _pendingShares.Values)
                        listed = DeviceShare.Apply(listed, pending.DeviceId, pending.AgentId, pending.Shared);
                    _devices = listed;
                }
                Raise(ControlChanged, serverEvent);
                break;

            case "device_share_ok":
                lock (_gate)
                {
                    var key = ShareKey(serverEvent.DeviceId ?? string.Empty, serverEvent.AgentId ?? string.Empty);
                    // The pending share is removed and applied with the server's Shared value,
                    // falling back to the value requested locally. A reply with no matching
                    // pending share changes no device state.
                    if (_pendingShares.Remove(key, out var share))
                        _devices = DeviceShare.Apply(_devices, share.DeviceId, share.AgentId,
                            serverEvent.Shared ?? share.Shared);
                }
                Raise(ControlChanged, serverEvent);
                break;

            case "device_share_error":
                {
                    // The braces give this case its own scope for `key`. The pending check holds
                    // `_gate` only briefly, and the rollbacks run after it is released.
                    var key = ShareKey(serverEvent.DeviceId ?? string.Empty, serverEvent.AgentId ?? string.Empty);
                    bool pending;
                    lock (_gate)
                        pending = _pendingShares.ContainsKey(key);
                    // 能对上的就精确撤销这一项；对不上时撤销全部未决的授权请求。
                    IReadOnlyList<string> rollbacks = pending ? [key] : PendingShareKeys();
                    foreach (var failed in rollbacks)
                        RollbackShare(failed);
                    Raise(ControlChanged, serverEvent);
                    break;
                }

            case "agent_exchange_list":
                // Exchange-list frames are handed whole to the history applier.
                ApplyExchangeHistory(serverEvent);
                break;

            case "agent_relay_resend":
                // A resend notice only informs listeners; no exchange record is written for it.
                Raise(ControlChanged, serverEvent);
                break;

            case "agent_relay_state":
            case "agent_relay_started":
                // State and start frames are recorded in the exchange history before listeners are
                // told.
                RecordExchange(serverEvent);
                Raise(ControlChanged, serverEvent);
                break;

            case "agent_relay_result":
                if (serverEvent.RequestId is { } doneId)
                {
                    // A result still marked as waiting keeps the relay open instead of finishing
                    // it.
                    if (AgentExchange.IsStillWaiting(serverEvent))
                        KeepRelayWaiting(doneId);
                    else
                    {
                        // 空文本必须保持为空，不能伪装成对方的话。
                        var failed = serverEvent.Status is { } relayStatus
                            && !string.Equals(relayStatus, "ok", StringComparison.OrdinalIgnoreCase);
                        FinishRelay(
                            doneId,
                            serverEvent.RelayReply,
                            failed ? serverEvent.ErrorText ?? "Agent 协作失败" : serverEvent.ErrorText,
                            failed && AgentExchange.IsIncident(serverEvent));
                    }
                }
                // The exchange is recorded and listeners are told even when the frame has no
                // request id.
                RecordExchange(serverEvent);
                Raise(ControlChanged, serverEvent);
                break;

            case "agent_relay_error":
                if (serverEvent.RequestId is { } relayId)
                {
                    // Same waiting rule as for results, but an error frame never carries a reply,
                    // so null is passed and the fallback text is always supplied.
                    if (AgentExchange.IsStillWaiting(serverEvent))
                        KeepRelayWaiting(relayId);
                    else
                        FinishRelay(
                            relayId,
                            null,
                            serverEvent.ErrorText ?? "Agent 协作失败",
                            AgentExchange.IsIncident(serverEvent));
                }
                // As with results, recording and notification do not depend on the request id.
                RecordExchange(serverEvent);
                Raise(ControlChanged, serverEvent);
                break;

            case "progress_card":
                // 无状态补发：回复气泡留在屏上则并发的卡片自动保持（可见优先）。
                RecordProgress(serverEvent);
                break;

            case "local.request":
                // 网关把本机能做的请求派给本连接自己的设备。
                _ = HandleLocalAsync(serverEvent);
                break;

            case "capabilities":
            case "capability_updated":
            case "capability_removed":
                // Catalog listing, update and removal frames all go through the same applier.
                ApplyCatalog(serverEvent);
                break;

            case "capability_error":
                // 目录加载出错时放开加载状态，不让屏幕停在转圈上。
                if (serverEvent.Operation == "catalog")
                {
                    lock (_gate)
                    {
                        _publicCatalogLoading = false;
                        _publicCatalogIncoming = null;
                    }
                    Diagnostic?.Invoke($"公共目录：网关报错 {serverEvent.ErrorText ?? "-"}");
                    Raise(PublicCatalogChanged);
                }
                // `CapabilityFailed` fires for every capability error, with "list" standing in for
                // a missing operation.
                CapabilityFailed?.Invoke(serverEvent.Operation ?? "list", serverEvent.CapabilityKey,
                    serverEvent.ErrorText ?? "能力配置失败");
                break;

            case "capability_catalog":
                // Catalog pages and search results have their own appliers.
                ApplyPublicCatalogPage(serverEvent);
                break;

            case "capability_search_result":
                ApplyPublicSearchResult(serverEvent);
                break;

            case "bot_templates":
                // An unchanged reply keeps the cached templates and raises nothing. A changed one
                // is parsed outside the lock and then swapped in together with its version, a null
                // version being stored as empty.
                if (!serverEvent.BotTemplatesUnchanged)
                {
                    var templates = BotTemplateCatalog.Parse(serverEvent.BotTemplates);
                    lock (_gate)
                    {
                        _botTemplates = templates;
                        _botTemplatesVersion = serverEvent.BotTemplatesVersion ?? string.Empty;
                    }
                    Raise(BotTemplatesChanged);
                }
                break;

            case "bot_imported":
                if (serverEvent.BotImport is { } imported)
                    BotImported?.Invoke(imported);
                break;

            case "bot_error":
                // Both the coded and the plain failure events are raised. The message prefers
                // `BotMessage`, then `ErrorText`, then the fixed fallback.
                BotFailedWithCode?.Invoke(serverEvent.Operation ?? string.Empty,
                    serverEvent.BotCode,
                    serverEvent.BotMessage ?? serverEvent.ErrorText ?? "操作失败");
                BotFailed?.Invoke(serverEvent.Operation ?? string.Empty,
                    serverEvent.BotMessage ?? serverEvent.ErrorText ?? "操作失败");
                break;

            case "bot_template_draft":
                if (serverEvent.BotDraft is { } draft)
                    BotDraftReady?.Invoke(draft);
                break;

            case "bot_template_published":
                if (serverEvent.BotPublished is { } published)
                    BotPublished?.Invoke(published);
                break;

            case "bot_template_deleted":
                // A delete frame with a null or empty template id raises nothing.
                if (!string.IsNullOrEmpty(serverEvent.BotTemplateId))
                    BotTemplateDeleted?.Invoke(serverEvent.BotTemplateId!);
                break;

            case "bot_template":
                // A template that `ParseOne` cannot read is reported through both failure events,
                // as a "get" operation with the code "bad_template".
                if (BotTemplateCatalog.ParseOne(serverEvent.BotTemplate) is { } fetched)
                    BotTemplateFetched?.Invoke(fetched);
                else
                {
                    const string reason = "bad_template";
                    BotFailedWithCode?.Invoke("get", reason, "模板内容读不出来");
                    BotFailed?.Invoke("get", "模板内容读不出来");
                }
                break;

            // 日常任务。例行任务属于某个账号，不属于某台设备：任何已登录的
            // 客户端都能看、能改。详见 docs/例行任务.md
            case "routines":
            // Every routine frame passes its type and raw payload to one handler, which tells them
            // apart by type.
            case "routine_runs":
            case "routine_updated":
            case "routine_run_started":
            case "routine_deleted":
            case "routine_error":
                HandleRoutineFrame(serverEvent.Type, serverEvent.RoutinePayload);
                break;

            case "bot_routines_enabled":
                if (serverEvent.BotRoutines is { } toggled)
                    BotRoutinesToggled?.Invoke(toggled);
                break;

            // 分享（智能体能力店）：聊天之外的又一条支线。详见 docs/智能体能力店-实施计划.md
            case "agent_shares":
            // Share and colleague frames are passed to the share handler unchanged.
            case "agent_share_notice":
            case "agent_share_left":
            case "agent_share_error":
            case "colleagues":
            case "group_joined":
                HandleShareFrame(serverEvent);
                break;

            // 群一等公民（阶段 1）
            case "groups":
                // Unlike hello_ok, this path does not check groups_v1 before replacing the group
                // list with full: true.
                ApplyServerGroups(serverEvent.Groups, full: true);
                ApplyGroupInvites(serverEvent.GroupInvites);
                break;

            case "group_invite":
                // Invite pushes and invite replies have their own handlers.
                HandleGroupInvitePush(serverEvent);
                break;

            case "group_invite_result":
                HandleGroupInviteResult(serverEvent);
                break;

            case "group_colleagues":
                // A missing list completes the waiter with an empty array. `TrySetResult` ignores
                // a second frame for the same waiter, and the frame is dropped when no waiter
                // exists.
                _colleaguesWaiter?.TrySetResult(
                    serverEvent.GroupColleagues ?? Array.Empty<WebDirectoryPerson>());
                break;

            case "group_removed":
                HandleGroupRemoved(serverEvent);
                break;

            case "group_invited":
            case "group_kicked":
            case "group_left":
                // 群的成员在变 → 让打开的那家群会话刷新成员条。
                if (serverEvent.GroupId is { } changedGroup) Raise(GroupHumansChanged, changedGroup, serverEvent.Type);
                Raise(ControlChanged, serverEvent);
                break;

            case "group_created":
                // group_create 的回执：把新群并进列表再回灌界面，合并幂等。
                if (serverEvent.Group is { } created)
                {
                    // The new group is merged with full: false. `GroupCreated` carries the request
                    // id, so the caller that sent group_create can match its reply.
                    ApplyServerGroups([created], full: false);
                    Raise(GroupCreated, serverEvent.RequestId, created);
                }
                Raise(ControlChanged, serverEvent);
                break;

            case "group_updated":
                // An updated group is merged the same way, without replacing the list.
                if (serverEvent.Group is { } updated)
                    ApplyServerGroups([updated], full: false);
                Raise(ControlChanged, serverEvent);
                break;

            case "group_deleted":
                // A delete frame without a group id only raises `ControlChanged`.
                if (serverEvent.GroupId is { } deleted)
                    RemoveGroupLocally(deleted);
                Raise(ControlChanged, serverEvent);
                break;

            case "group_accepted":
                // Acceptance, messages, status, history, message deletion and group errors each go
                // to a dedicated handler.
                HandleGroupAccepted(serverEvent);
                break;

            case "group_message":
                HandleGroupMessage(serverEvent);
                break;

            case "group_status":
                HandleGroupStatus(serverEvent);
                break;

            case "group_history":
                HandleGroupHistory(serverEvent);
                break;

            case "message_deleted":
                HandleMessageDeleted(serverEvent);
                break;

            case "message_delete_error":
                HandleMessageDeleteError(serverEvent);
                break;

            case "group_error":
                HandleGroupError(serverEvent);
                break;

            // 共享空间（阶段 2A）：状态以 REST 为准，这里只接推送。
            case "space_api_result":
                // Space API replies are handled separately from the pushes below.
                HandleSpaceApiResult(serverEvent);
                break;

            case "spaces":
                // A spaces frame applies the whole list with full: true.
                ApplySpaces(serverEvent, full: true);
                break;

            case "space_created":
                if (serverEvent.Space is { } madeSpace)
                {
                    // The single space is wrapped as a one-item Spaces list on a copy of the frame
                    // and merged with full: false. `SpaceCreated` fires only when the space is
                    // present.
                    ApplySpaces(serverEvent with { Spaces = [madeSpace] }, full: false);
                    Raise(SpaceCreated, serverEvent.RequestId, madeSpace);
                }
                break;

            case "space_updated":
                if (serverEvent.Space is { } changedSpace)
                    ApplySpaces(serverEvent with { Spaces = [changedSpace] }, full: false);
                break;

            case "space_deleted":
                // A delete frame without a space id does nothing.
                if (serverEvent.SpaceId is { } removed) RemoveSpace(removed);
                break;

            case "space_lookup_result":
                // Lookup results go straight to listeners without touching cached spaces.
                Raise(SpaceLookupReceived, serverEvent);
                break;

            case "space_invited":
            case "space_invite_revoked":
            case "space_invite_decided":
            case "space_left":
                // The change is noted locally, then a full space refresh is fired without
                // awaiting.
                NoteSpaceMutation(serverEvent);
                _ = RequestSpacesAsync();
                break;

            case "space_invite_received":
                // Invites and change notices use the coalesced refresh, so a burst of pushes can
                // share one request, and they also note that a push arrived.
                NoteSpaceInvite(serverEvent);
                RequestSpacesCoalescedAsync();
                NoteSharedSpacesPushed();
                break;

            case "spaces_changed":
                RequestSpacesCoalescedAsync();
                NoteSharedSpacesPushed();
                break;

            case "space_error":
                // The request id is passed along so the waiting caller can match the failure; a
                // fixed text stands in for a missing error.
                Raise(SpaceFailed, serverEvent.RequestId, serverEvent.ErrorText ?? "协作空间没做成，稍后再试。");
                break;

            // 这些事件不属于智能体聊天，不能落进下面那条按智能体分流的旁路：
            // 那条路要求 agent_id，而问题卡片本来不带智能体。
            case "question_card":
                // Question and credential frames are routed here even though they carry no agent.
                HandleQuestionCard(serverEvent);
                break;

            case "question_resolved":
                HandleQuestionResolved(serverEvent);
                break;

            case "credential_resolved":
                HandleCredentialResolved(serverEvent);
                break;

            case "credential_error":
                // A missing request id is passed as an empty string and a missing error as a fixed
                // text.
                CredentialFailed?.Invoke(serverEvent.RequestId ?? string.Empty,
                    serverEvent.ErrorText ?? "中心没有收下，稍后再试。");
                break;

            default:
                // Compatibility gate state must update even when the carrier later
                // falls back to a receipt or reconnect fence.
                var gateAgent = serverEvent.AgentId ?? CurrentAgentId;
                // The gate applies to an error frame whose Code, or a final frame whose
                // FailureCode, is recognised by `UsageLimitCard.IsUsageLimit`.
                if (gateAgent is not null
                    && (serverEvent.Type == "error" && UsageLimitCard.IsUsageLimit(serverEvent.Code)
                        || serverEvent.Type == "final" && UsageLimitCard.IsUsageLimit(serverEvent.FailureCode)))
                    ApplyUsageLimitGate(gateAgent, serverEvent.UsageLimit);

                // The outbox receipt is handled for every frame reaching default, even one that
                // has no agent and stops just below.
                HandleOutboxReceipt(serverEvent);

                // 每一帧 error 都留一笔诊断日志：区分"网关没把回复发下来"
                // （error/code）和"回复发下来了但没显示"，别靠猜。
                if (serverEvent.Type == "error")
                    Diagnostic?.Invoke($"error 帧：agent={gateAgent ?? "-"} code={serverEvent.Code ?? "-"} run_id={serverEvent.RunId ?? "-"} text={(string.IsNullOrEmpty(serverEvent.ErrorText) ? "-" : serverEvent.ErrorText)}");

                // Without any agent, nothing beyond the gate, the receipt and the error log can
                // apply.
                if (gateAgent is null) break;

                // history_unavailable：网关这一次没读出会话，不是"出错了"。
                // 放开"在途一拍拉一次"的标记，下一拍自然会重试。
                if (serverEvent.Type == "error" && serverEvent.Code == "history_unavailable")
                {
                    // An unavailable history settles the agent's sync without marking it failed,
                    // so the next scheduled pull tries again. An unknown agent is left alone, and
                    // `MessagesChanged` is raised without running the reducer or persisting.
                    lock (_gate)
                    {
                        if (_agents.TryGetValue(gateAgent, out var gated))
                        {
                            gated.HistoryInFlight = false;
                            gated.LoadingOlder = false;
                            gated.HistorySettled = true;
                            gated.HistorySyncFailed = false;
                        }
                    }
                    Diagnostic?.Invoke($"history 帧：agent={gateAgent} 网关这次没读出来（history_unavailable），放开在途标记，等下一拍");
                    Raise(MessagesChanged, gateAgent);
                    break;
                }

                lock (_gate)
                {
                    // Frames for an agent that was dropped and has not come back into the roster
                    // are discarded. The break exits the switch and releases the lock.
                    if (_droppedAgents.Contains(gateAgent)
                        && !_roster.Any(agent => string.Equals(
                            agent.Id,
                            gateAgent,
                            StringComparison.Ordinal)))
                        break;
                }

                // Receipts replayed after a reconnect are logged and discarded before any message
                // state changes.
                if (IsReplayedReceipt(serverEvent, gateAgent))
                {
                    Diagnostic?.Invoke(
                        $"忽略补发的旧回执：agent={gateAgent} request_id={serverEvent.RequestId} run_id={serverEvent.RunId ?? "-"}");
                    break;
                }
                if (serverEvent.Type == "history")
                    ReconcileOutboxWithHistory(gateAgent, serverEvent.Messages);
                var hideRelay = false;
                var settledReplay = false;
                var shouldReloadHousekeeping = false;
                SessionEffect effect;
                // The relay observation is taken before any state changes and is reported further
                // down even if the frame turns out hidden.
                var relayObservation = AgentExchange.ObservationOf(serverEvent);
                lock (_gate)
                {
                    // Ensure creates the per-agent state on the first frame for a new agent.
                    var agent = Ensure(gateAgent);
                    if (serverEvent.Type == "history")
                    {
                        // 只有用户点出来的那次翻页才计入已加载的旧页数。
                        if (agent.LoadingOlder && !serverEvent.HistoryStale && !serverEvent.HistoryIncremental)
                            agent.OlderPagesLoaded++;
                        // Any history frame ends the in-flight and older-page states and marks the
                        // sync as settled and not failed.
                        agent.HistoryInFlight = false;
                        agent.LoadingOlder = false;
                        agent.HistorySettled = true;
                        agent.HistorySyncFailed = false;
                        // An explicit has-more flag always wins. Without one, a complete frame
                        // sets false and an incremental frame leaves the flag alone. For example,
                        // an earlier true survives a cursorless incremental frame.
                        if (serverEvent.HistoryHasMore is { } completeHasMore)
                            agent.HasMore = completeHasMore;
                        // Incremental heartbeats often carry no cursor.
                        // They must not clear the knowledge established by an earlier complete frame.
                        else if (!serverEvent.HistoryIncremental)
                            agent.HasMore = false;
                        // 没带下一段起点就沿用原来的起点。
                        agent.NextOffset = serverEvent.NextHistoryOffset ?? agent.NextOffset;
                        // Stale frames do not move the session id or sync cursor, so a later pull
                        // resumes from the last fresh position.
                        if (!serverEvent.HistoryStale)
                        {
                            agent.HistorySessionId = serverEvent.HistorySessionId ?? agent.HistorySessionId;
                            agent.HistorySyncCursor = serverEvent.HistorySyncCursor ?? agent.HistorySyncCursor;
                        }
                        // Total count falls back to the previous value when absent.
                        agent.TotalMessages = serverEvent.HistoryTotalMessages ?? agent.TotalMessages;
                        // A stale frame marks the history stale, a complete fresh frame clears the
                        // mark, and an incremental fresh frame leaves it as it was.
                        if (serverEvent.HistoryStale) agent.HistoryStale = true;
                        else if (!serverEvent.HistoryIncremental) agent.HistoryStale = false;
                    }
                    if (agent.AwaitingHousekeepingRun)
                    {
                        // `HousekeepingExit` is given the current clock and returns a reason, or
                        // null to keep waiting. Any non-null reason drops the `/new` wait and its
                        // request id and send time.
                        var exit = HousekeepingExit(agent, serverEvent, _clock());
                        if (exit is not null)
                        {
                            agent.AwaitingHousekeepingRun = false;
                            agent.HousekeepingRequestId = null;
                            agent.HousekeepingSentAt = null;
                            Diagnostic?.Invoke($"「新对话」那条 /new 的旗子放下（{exit}）：agent={gateAgent} 之后的回合照常显示");
                        }
                    }
                    // accepted 帧携带 /new 自己的 run_id：认得了，旗子立刻降下，
                    // 这一轮的产出静音。
                    if (agent.AwaitingHousekeepingRun
                        && serverEvent.Type == "accepted"
                        && serverEvent.RunId is { Length: > 0 } housekeepingRun
                        && agent.HousekeepingRequestId is { Length: > 0 }
                        && string.Equals(serverEvent.RequestId, agent.HousekeepingRequestId, StringComparison.Ordinal))
                    {
                        // Once the `/new` request's run is known, its run fingerprint goes into
                        // both `Muted` and `Forgotten` so its output stays hidden.
                        agent.AwaitingHousekeepingRun = false;
                        agent.HousekeepingRequestId = null;
                        agent.HousekeepingSentAt = null;
                        agent.HousekeepingRunId = housekeepingRun;
                        agent.Muted.Add(ChatReducer.RunFingerprint(housekeepingRun));
                        agent.Forgotten.Add(ChatReducer.RunFingerprint(housekeepingRun));
                        // Only placeholders are removed: streaming assistant bubbles with no run
                        // id, no text left after sanitising, and the normal style.
                        agent.Messages.RemoveAll(message =>
                            message.Role == MessageRole.Assistant && message.IsStreaming
                            && string.IsNullOrEmpty(message.RunId) && ChatNoise.Sanitized(message.Text).Length == 0
                            && message.Style == ChatMessageStyle.Normal);
                        Diagnostic?.Invoke($"「新对话」那条 /new 认到了 run={housekeepingRun}，这一轮的产出不显示");
                    }

                    // 静音 run 的正文也按文本指纹静音并记为忘掉。
                    if ((serverEvent.Type is "final" or "assistant" or "reply" or "message")
                        && serverEvent.RunId is { Length: > 0 } officialRes
                        && agent.Muted.Contains(ChatReducer.RunFingerprint(officialRes)))
                    {
                        // Text from a muted run is also fingerprinted, so the same text arriving
                        // later without the run id stays hidden. Empty text or an empty
                        // fingerprint adds nothing.
                        if (serverEvent.Text is { Length: > 0 } housekeepingText
                            && ChatReducer.TextFingerprint(MessageRole.Assistant, housekeepingText) is { Length: > 0 } housekeepingFingerprint)
                        {
                            agent.Muted.Add(housekeepingFingerprint);
                            agent.Forgotten.Add(housekeepingFingerprint);
                        }
                    }

                    // 网关已重置会话。
                    if (serverEvent.Type == "accepted"
                        && serverEvent.SessionReset is { Length: > 0 })
                    {
                        // A session_reset value on an accepted frame ends the wait for the reset.
                        agent.AwaitingSessionReset = false;
                        Diagnostic?.Invoke($"「新对话」网关已重置会话（session_reset={serverEvent.SessionReset}），等服务端那条 session_start 落地：agent={gateAgent}");
                    }

                    // 回合尾帧（final/error）一到，「新对话」之后需要重新拉一次历史。
                    if (agent.NeedsHistoryAfterNewConversation
                        && serverEvent.Type is "final" or "error"
                        && (agent.HousekeepingRunId is null
                            || string.Equals(serverEvent.RunId, agent.HousekeepingRunId, StringComparison.Ordinal)))
                    {
                        // The flag is consumed by the first final or error frame of the `/new`
                        // run, or by any such frame when that run id was never learned. Clearing
                        // `HistoryInFlight` leaves the reload requested further down unblocked.
                        agent.NeedsHistoryAfterNewConversation = false;
                        agent.HousekeepingRunId = null;
                        agent.HistoryInFlight = false;
                        shouldReloadHousekeeping = true;
                    }

                    // An accepted frame for the `/new` request that has no run id yet is hidden as
                    // well.
                    var isHousekeepingGap = serverEvent.Type == "accepted"
                        && serverEvent.RunId is not { Length: > 0 }
                        && agent.HousekeepingRequestId is not null
                        && string.Equals(serverEvent.RequestId, agent.HousekeepingRequestId, StringComparison.Ordinal);
                    hideRelay = ShouldHidePrivateRelay(agent, gateAgent, serverEvent)
                        || isHousekeepingGap;

                    // Only visible deltas refresh the last-delta time.
                    if (serverEvent.Type == "delta" && !hideRelay)
                        agent.LastDeltaAt = _clock();

                    var sizeBefore = agent.Messages.Count;
                    // Recent local user bubbles are snapshotted before the reducer runs, so any it
                    // drops can be put back afterwards.
                    List<ChatMessage> keptLocalUser = hideRelay ? [] : ChatReducer.RecentLocalUsers(agent.Messages, _clock());
                    if (hideRelay)
                    {
                        effect = SessionEffect.None;
                    }
                    else
                    {
                        // Whether the frame replays an already-settled turn is judged against the
                        // messages before the reducer runs. The answer later keeps such a replay
                        // from relighting the working state.
                        settledReplay = ChatReducer.IsSettledReplay(serverEvent, agent.Messages);
                        // The history baseline is set when a history frame fills a list that had
                        // nothing previewable before it.
                        var historyMayRestore = serverEvent.Type == "history"
                            && !agent.Messages.Any(ChatTranscript.IsPreviewable);
                        // The suppression set passed in is `Forgotten` or `Muted`, as
                        // `ShouldApplyForgotten` decides for this agent's sync state. A reset is
                        // requested only for non-stale frames.
                        effect = ChatReducer.Apply(serverEvent, gateAgent, agent.Messages,
                            ChatSendPolicy.ShouldApplyForgotten(SyncOf(gateAgent)) ? agent.Forgotten : agent.Muted,
                            serverEvent.HistoryReset && !serverEvent.HistoryStale, agent.Settled);
                        if (historyMayRestore
                            && agent.Messages.Any(ChatTranscript.IsPreviewable))
                            agent.HistoryBaseline = true;
                        // After a session reset, the forgotten set is rebuilt from the messages
                        // now present.
                        if (ChatReducer.IsSessionResetEvent(serverEvent))
                            agent.Forgotten = ChatReducer.ForgetKeys(agent.Messages);

                        // Stale streaming bubbles are settled only by complete history frames.
                        if (serverEvent.Type == "history" && !serverEvent.HistoryIncremental)
                            SettleStale(agent.Messages, _clock());

                        // Trimming and delete filtering run before lost user bubbles are restored,
                        // and the list is marked dirty for persistence.
                        Trim(agent);
                        agent.Dirty = true;
                        FilterDeletedLocked(gateAgent, agent.Messages, serverEvent);
                        var restoredUsers = ChatReducer.RestoreMissing(agent.Messages, keptLocalUser);
                        if (serverEvent.Type == "history")
                            Diagnostic?.Invoke($"history 帧：agent={gateAgent} mode={serverEvent.HistoryMode ?? "-"} reset={serverEvent.HistoryReset} incremental={serverEvent.HistoryIncremental} stale={serverEvent.HistoryStale} 收到 {serverEvent.Messages.Count} 条，本地 {sizeBefore} → {agent.Messages.Count}");

                        // Each restored bubble is logged with an excerpt of at most 40 sanitised
                        // characters, with line breaks turned into spaces.
                        foreach (var restored in restoredUsers)
                            Raise(Diagnostic, $"本地用户气泡在处理 {serverEvent.Type} 帧时丢了，已放回：agent={gateAgent} id={restored.Id} 发于 {restored.Timestamp:HH:mm:ss} 正文={ChatNoise.Sanitized(restored.Text).Replace('\n', ' ')[..Math.Min(40, ChatNoise.Sanitized(restored.Text).Length)]}");
                    }
                }

                // A forced sign-out stops handling the frame, so nothing is raised for messages
                // and nothing is persisted.
                if (effect == SessionEffect.ForceSignOut)
                {
                    Raise(SignedOut, "登录已失效，请重新登录");
                    break;
                }

                // 只有本窗口正在等账号级模型探测时才吸收这次拒绝；
                // 其余情况按常规授权失效处理。
                if (effect == SessionEffect.ForbiddenAgent)
                {
                    var isAccountModelForbidden = false;
                    lock (_gate)
                    {
                        // The refusal counts as the account-level model probe only while one is
                        // awaited and the frame had no agent id of its own. Otherwise the agent is
                        // reported forbidden and the roster is refreshed.
                        isAccountModelForbidden = _awaitingAccountModels
                            && string.IsNullOrEmpty(serverEvent.AgentId);
                        if (isAccountModelForbidden)
                            _awaitingAccountModels = false;
                    }
                    if (!isAccountModelForbidden)
                    {
                        Raise(AgentForbidden, gateAgent);
                        RefreshAgentsAsync(true);
                    }
                }

                // Only a visible accepted frame with a run id that is not a settled replay turns
                // the working state on.
                if (serverEvent.Type == "accepted" && serverEvent.RunId is { Length: > 0 }
                    && !hideRelay && !settledReplay)
                {
                    // run id 到达就意味着回合真的开始了 —— 亮起"工作中"。
                    SetWorking(gateAgent, true, false);
                }
                else if (serverEvent.Type == "delta" && !hideRelay)
                {
                    // A visible delta clears the agent's idle mark.
                    ClearIdleMark(gateAgent);
                }
                else if (serverEvent.Type is "final" or "aborted" or "error")
                {
                    // 终态帧落地：智能体这一轮干完了，除非还有别的 run 在流式输出。
                    string? runId = serverEvent.RunId;
                    // Terminal frames without a run id leave the working state unchanged.
                    if (runId is { Length: > 0 })
                    {
                        var finishedRun = serverEvent.RunId;
                        bool otherStreaming;
                        // Other runs count only when still streaming and carrying a run id or
                        // text, so empty placeholders do not keep "working" lit.
                        lock (_gate)
                            otherStreaming = Ensure(gateAgent).Messages.Any(m =>
                                m.Role == MessageRole.Assistant && m.IsStreaming
                                && !string.Equals(m.RunId, finishedRun, StringComparison.Ordinal)
                                && (!string.IsNullOrEmpty(m.RunId) || !string.IsNullOrEmpty(m.Text)));
                        if (!otherStreaming)
                            SetWorking(gateAgent, false, false);
                    }
                }

                // Relay observers hear about the run even when its frame is hidden from the chat.
                if (relayObservation is not null)
                    Raise(RelayRunObserved, relayObservation);

                // Hidden frames stop here, after working-state updates but before settling,
                // `MessagesChanged` or persistence.
                if (hideRelay) return;

                // The new-conversation state is settled from this frame before listeners are told
                // about the changed messages.
                SettleNewConversation(gateAgent, serverEvent);

                Raise(MessagesChanged, gateAgent);

                // The reload starts from offset 0 and is not awaited.
                if (shouldReloadHousekeeping)
                {
                    Raise(Diagnostic, $"「新对话」已落定，重新拉一次共用会话的历史：agent={gateAgent}");
                    _ = RequestHistoryAsync(gateAgent, 0, CancellationToken.None, true);
                }

                // 流式增量防抖后合成一次落盘，其余帧立即落盘。
                if (serverEvent.Type == "delta")
                    PersistSoon(gateAgent);
                else
                    Persist(gateAgent);
                break;
        }
    }
}
