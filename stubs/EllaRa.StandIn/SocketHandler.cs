// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：WebSocket /client 的连接循环——hello 握手（坏令牌回 unauthorized 并以 4003 关闭）、
// 发帧的三种方式（Publish 耐久事件带 event_seq 并记日志 / Broadcast 只推给在线连接 / Reply 只回请求方）、
// 重连时按 hello.event_cursor 补发日志、心跳、帧分派，以及发给客户端的 local.request 与它回的 local.result。
// 聊天回合、历史、群在 ChatRuns.cs；工作区、能力、模板、空间、语音在 Extras.cs。

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace EllaRa.StandIn;

/// <summary>客户端对一次 local.request 的答复（ok=true 带 result；否则带 code/error）。</summary>
public sealed record LocalResult(
    string Id, string Username, string DeviceId, string Method, bool Accepted, bool Ok,
    JsonObject? Result, string? Code, string? Error);

internal sealed class Connection
{
    public required WebSocket Socket { get; init; }
    public required Account Account { get; init; }
    public required string Token { get; init; }
    public required string DeviceId { get; init; }
    public string? Focus { get; set; }
    public readonly Channel<(string? Text, int Close)> Outbox =
        Channel.CreateUnbounded<(string? Text, int Close)>(new UnboundedChannelOptions { SingleReader = true });
    public readonly CancellationTokenSource Life = new();

    public void Enqueue(JsonObject frame) => Outbox.Writer.TryWrite((frame.ToJsonString(), 0));

    /// <summary>先发一条 unauthorized，再以 4003 关闭：客户端据此回登录页。</summary>
    public void Kick(string message)
    {
        Outbox.Writer.TryWrite((new JsonObject
        {
            ["type"] = "error", ["code"] = "unauthorized", ["error"] = message,
        }.ToJsonString(), 0));
        Outbox.Writer.TryWrite((null, 4003));
    }
}

internal sealed partial class Hub(StandInState state, Action<string> log)
{
    const int MaxFrameBytes = 16_065_536;
    const int EventLogCap = 5000;
    readonly List<Connection> _connections = [];
    readonly ConcurrentDictionary<string, (TaskCompletionSource<LocalResult> Done, string Method, bool Accepted)> _local = new();
    readonly ConcurrentQueue<LocalResult> _localResults = new();
    readonly ConcurrentQueue<(string User, JsonObject Frame)> _received = new();

    public StandInState State => state;
    public IReadOnlyList<LocalResult> LocalResults => [.. _localResults];
    public IReadOnlyList<(string User, JsonObject Frame)> Received => [.. _received];

    // ---- 发帧 ------------------------------------------------------------------

    /// <summary>耐久事件：编 event_seq、记进账号日志、推给该账号的全部在线连接。</summary>
    public void Publish(Account account, JsonObject frame)
    {
        lock (state.Gate)
        {
            frame["event_seq"] = ++account.EventSeq;
            account.Events.Add((JsonObject)frame.DeepClone());
            if (account.Events.Count > EventLogCap) account.Events.RemoveRange(0, account.Events.Count - EventLogCap);
            foreach (var c in _connections.Where(c => c.Account == account)) c.Enqueue(frame);
        }
    }

    /// <summary>不进日志的推送（delta 之类：断线后由 final 和 history 补齐）。</summary>
    public void Broadcast(Account account, JsonObject frame)
    {
        lock (state.Gate)
            foreach (var c in _connections.Where(c => c.Account == account)) c.Enqueue(frame);
    }

    public static void Reply(Connection c, JsonObject frame) => c.Enqueue(frame);

    // ---- 连接管理（供 StandInServer 的测试钩子用）---------------------------------

    public int Count(string? username) { lock (state.Gate) return Matching(username).Count; }

    List<Connection> Matching(string? username) =>
        _connections.Where(c => username is null || string.Equals(c.Account.Username, username, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>硬断（不发关闭帧）：模拟网络掉线，客户端应带 event_cursor 重连。</summary>
    public int Drop(string? username)
    {
        List<Connection> victims;
        lock (state.Gate) victims = Matching(username);
        foreach (var c in victims)
        {
            c.Socket.Abort();
            c.Life.Cancel();
        }
        return victims.Count;
    }

    public int Kick(Account account, string message, Func<Connection, bool>? which = null)
    {
        lock (state.Gate)
        {
            var victims = _connections.Where(c => c.Account == account && (which?.Invoke(c) ?? true)).ToList();
            foreach (var c in victims) c.Kick(message);
            return victims.Count;
        }
    }

    // ---- 连接循环 --------------------------------------------------------------

    public async Task RunAsync(WebSocket socket, CancellationToken stopping)
    {
        var hello = await ReceiveAsync(socket, TimeSpan.FromSeconds(30), stopping);
        if (hello is null || J.S(hello["type"]) != "hello")
        {
            await CloseAsync(socket, WebSocketCloseStatus.ProtocolError, "hello expected");
            return;
        }
        _received.Enqueue(("", hello));
        var token = J.S(hello["token"]);
        var client = hello["client"] as JsonObject;
        if (J.L(client?["protocol_version"]) is < 1)
        {
            await SendRawAsync(socket, new JsonObject
            {
                ["type"] = "error", ["code"] = "protocol_unsupported", ["update_url"] = state.Options.PublicOrigin + "/download",
            });
            await CloseAsync(socket, (WebSocketCloseStatus)4010, "protocol_unsupported");
            await ReceiveAsync(socket, TimeSpan.FromSeconds(5), stopping);
            return;
        }
        Connection? conn = null;
        lock (state.Gate)
        {
            if (token is not null && state.Tokens.TryGetValue(token, out var row) && state.AccountById(row.AccountId) is { } account)
            {
                var deviceId = J.S(client?["device_id"]) is { Length: > 0 } d ? d : row.DeviceId;
                if (!account.Devices.TryGetValue(deviceId, out var device))
                    account.Devices[deviceId] = device = new DeviceRow { Id = deviceId };
                device.Name = J.S(client?["device_name"]) ?? (device.Name.Length > 0 ? device.Name : row.DeviceName);
                device.Platform = J.S(client?["platform"]) ?? "";
                device.LastSeenMs = J.NowMs;
                conn = new Connection { Socket = socket, Account = account, Token = token, DeviceId = deviceId };
                _connections.Add(conn);
                SendHello(conn, J.L(hello["event_cursor"]));   // 同一把锁里：hello_ok 一定是这条连接收到的第一帧
            }
        }
        if (conn is null)
        {
            log($"hello 令牌无效，回 unauthorized");
            await SendRawAsync(socket, new JsonObject
            {
                ["type"] = "error", ["code"] = "unauthorized", ["error"] = "登录已失效，请重新登录",
            });
            await CloseAsync(socket, (WebSocketCloseStatus)4003, "unauthorized");
            await ReceiveAsync(socket, TimeSpan.FromSeconds(5), stopping);   // 等客户端的关闭帧
            return;
        }
        log($"{conn.Account.Username} 已连接（设备 {conn.DeviceId}，event_cursor={J.S(hello["event_cursor"]) ?? "-"}）");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, conn.Life.Token);
        var writer = WriteLoopAsync(conn, linked.Token);
        var beat = HeartbeatLoopAsync(conn, linked.Token);
        try
        {
            while (!linked.IsCancellationRequested)
            {
                var frame = await ReceiveAsync(socket, Timeout.InfiniteTimeSpan, linked.Token);
                if (frame is null) break;
                _received.Enqueue((conn.Account.Username, frame));
                while (_received.Count > 2000) _received.TryDequeue(out _);
                try { Dispatch(conn, frame); }
                catch (Exception error) { log($"处理 {J.S(frame["type"])} 出错：{error}"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            lock (state.Gate) _connections.Remove(conn);
            conn.Outbox.Writer.TryComplete();
            conn.Life.Cancel();
            await Task.WhenAll(writer, beat).ContinueWith(_ => { });
            log($"{conn.Account.Username} 断开（设备 {conn.DeviceId}）");
        }
    }

    /// <summary>hello_ok 带名册、群、能力位、权益、快照版本；随后补发 event_cursor 之后的日志。</summary>
    void SendHello(Connection c, long? cursor)
    {
        var a = c.Account;
        lock (state.Gate)
        {
            var replayFrom = cursor is { } n && n <= a.EventSeq ? n : a.EventSeq;
            c.Enqueue(new JsonObject
            {
                ["type"] = "hello_ok", ["protocol"] = "ellara-client/1", ["protocol_min"] = 1, ["protocol_max"] = 1,
                ["heartbeat_interval_ms"] = state.Options.HeartbeatIntervalMs,
                ["features"] = J.Arr(state.Options.Features),
                ["user"] = state.UserJson(a),
                ["agents"] = state.Roster(a),
                ["groups"] = J.Arr(a.Groups.Select(g => (JsonNode)g.ToJson(a))), ["invites"] = GroupsFrame(a)["invites"]!.DeepClone(),
                ["entitlement"] = state.Entitlement(a),
                ["voice_call"] = new JsonObject
                {
                    ["agents"] = J.Arr(a.Agents.Select(x => x.Id)), ["max_ms"] = 600_000,
                    ["voices"] = new JsonArray(new JsonObject { ["id"] = "standin", ["label"] = "回声", ["gender"] = "n" }),
                    ["default_voice"] = "standin", ["voice_switch"] = true, ["voice_preview"] = true,
                },
                ["event_seq"] = replayFrom,
            });
            var replayed = 0;
            foreach (var e in a.Events.Where(e => J.L(e["event_seq"]) > replayFrom))
            {
                var copy = (JsonObject)e.DeepClone();
                copy["replayed"] = true;
                c.Enqueue(copy);
                replayed++;
            }
            if (replayed > 0) log($"{a.Username}：从 event_seq {replayFrom} 之后补发 {replayed} 条");
            c.Enqueue(ReadState(a, a.Reads.Values, full: true));
            c.Enqueue(PrefsFrame(a));
        }
    }

    async Task WriteLoopAsync(Connection c, CancellationToken token)
    {
        try
        {
            await foreach (var (text, close) in c.Outbox.Reader.ReadAllAsync(token))
            {
                if (text is null)
                {
                    // 只关发送方向，等客户端回关闭帧再收尾；立刻掐断会让客户端来不及读到前面那条 unauthorized。
                    await CloseAsync(c.Socket, (WebSocketCloseStatus)close, "closed by stand-in");
                    c.Life.CancelAfter(TimeSpan.FromSeconds(5));
                    return;
                }
                await c.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { c.Life.Cancel(); }
    }

    async Task HeartbeatLoopAsync(Connection c, CancellationToken token)
    {
        try
        {
            var every = TimeSpan.FromMilliseconds(Math.Max(200, state.Options.HeartbeatIntervalMs / 2));
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(every, token);
                Reply(c, new JsonObject { ["type"] = "heartbeat" });
            }
        }
        catch (OperationCanceledException) { }
    }

    static async Task<JsonObject?> ReceiveAsync(WebSocket socket, TimeSpan timeout, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout != Timeout.InfiniteTimeSpan) cts.CancelAfter(timeout);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer, cts.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > MaxFrameBytes) return null;
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Text
                && J.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)) is { } frame)
                return frame;
            message.SetLength(0);   // 二进制帧或不是 JSON 对象：忽略，接着收
        }
    }

    static Task SendRawAsync(WebSocket socket, JsonObject frame) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    static async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await socket.CloseOutputAsync(status, reason, cts.Token);
        }
        catch (Exception) { socket.Abort(); }
    }

    // ---- 帧分派 ----------------------------------------------------------------

    void Dispatch(Connection c, JsonObject f)
    {
        var type = J.S(f["type"]) ?? "";
        switch (type)
        {
            case "ping": Reply(c, new JsonObject { ["type"] = "heartbeat" }); break;
            case "local.caps": OnLocalCaps(c, f); break;
            case "local.accepted": OnLocalAccepted(f); break;
            case "local.result": OnLocalResult(c, f); break;
            case "agents": Reply(c, AgentsFrame(c.Account, "agents")); break;
            case "focus": c.Focus = J.S(f["agent_id"]); break;
            case "history": OnHistory(c, f); break;
            case "send": OnSend(c, f); break;
            case "abort": OnAbort(c, f); break;
            case "message_delete": OnMessageDelete(c, f); break;
            case "conversation_read": OnConversationRead(c, f); break;
            case "conversation_prefs": OnConversationPrefs(c, f); break;
            case "conversation_pref": OnConversationPref(c, f); break;
            case "sidebar_group": OnSidebarGroup(c, f); break;
            case "main_bot_settings": OnMainBotSettings(c, f); break;
            case "agent_create": OnAgentCreate(c, f); break;
            case "agent_update": OnAgentUpdate(c, f); break;
            case "agent_delete": OnAgentDelete(c, f); break;
            case "agent_assets": OnAgentAssets(c, f); break;
            case "model_options": OnModelOptions(c, f); break;
            case "set_model": OnSetModel(c, f); break;
            case "groups": OnGroups(c); break;
            case "group_create": OnGroupCreate(c, f); break;
            case "group_update": OnGroupUpdate(c, f); break;
            case "group_delete": OnGroupDelete(c, f); break;
            case "group_send": OnGroupSend(c, f); break;
            case "group_history": OnGroupHistory(c, f); break;
            case "devices": OnDevices(c); break;
            case "device_share": OnDeviceShare(c, f); break;
            case "workspace_list": OnWorkspaceList(c, f); break;
            case "workspace_read": OnWorkspaceRead(c, f); break;
            case "capabilities": Reply(c, CapabilitiesFrame(c.Account, "capabilities", null)); break;
            case "capability_set": OnCapabilitySet(c, f); break;
            case "capability_remove": OnCapabilityRemove(c, f); break;
            case "bot_templates": OnBotTemplates(c, f); break;
            case "bot_import": OnBotImport(c, f); break;
            case "spaces": Reply(c, SpacesFrame(c.Account)); break;
            case "space_create": OnSpaceCreate(c, f); break;
            case "space_update": OnSpaceUpdate(c, f); break;
            case "space_delete": OnSpaceDelete(c, f); break;
            case "space_api": OnSpaceApi(c, f); break;
            case "voice_start" or "voice_audio" or "voice_stop" or "voice_cancel": OnVoice(c, type, f); break;
            case "call_start" or "call_audio" or "call_text" or "call_voice" or "call_end": OnCall(c, type, f); break;
            case "call_voice_preview": OnVoicePreview(c, f); break;
            case "agent_relay": OnRelay(c, f); break;
            case "agent_relay_resend": OnRelayResend(c, f); break;
            case "agent_exchange_list": OnExchangeList(c, f); break;
            case "question_answer" or "question_cancel": OnQuestionAnswer(c, f, type == "question_cancel"); break;
            case "credential_submit" or "credential_opened" or "credential_cancel": OnCredential(c, type, f); break;
            case "routines_list" or "routine_runs" or "routine_set_enabled" or "routine_run" or "routine_delete": OnRoutine(c, type, f); break;
            case "bot_routines_enable": OnBotRoutinesEnable(c, f); break;
            case "bot_template_draft": OnBotTemplateDraft(c, f); break;
            case "bot_template_publish": OnBotTemplatePublish(c, f); break;
            case "bot_template_get": OnBotTemplateGet(c, f); break;
            case "bot_template_delete": OnBotTemplateDelete(c, f); break;
            case "capability_catalog": OnCapabilityCatalog(c, f); break;
            case "capability_search": OnCapabilitySearch(c, f); break;
            case "group_invites": lock (state.Gate) Reply(c, GroupsFrame(c.Account)); break;
            case "group_colleagues" or "group_invite" or "group_invite_respond" or "group_kick" or "group_leave": OnGroupPeople(c, type, f); break;
            case "space_lookup" or "space_invite" or "space_invite_revoke" or "space_invite_decide" or "space_leave": OnSpacePeople(c, type, f); break;
            default: log($"未实现的帧：{type}（忽略）"); break;
        }
    }

    // ---- 本机工具：local.request → local.accepted → local.result ------------------

    void OnLocalCaps(Connection c, JsonObject f)
    {
        lock (state.Gate)
            if (c.Account.Devices.TryGetValue(c.DeviceId, out var device))
            {
                device.Methods = J.Strs(f["methods"]);
                device.Host = f["host"]?.DeepClone() as JsonObject;
            }
    }

    void OnLocalAccepted(JsonObject f)
    {
        if (J.S(f["id"]) is { } id && _local.TryGetValue(id, out var entry))
            _local[id] = entry with { Accepted = true };
    }

    void OnLocalResult(Connection c, JsonObject f)
    {
        var id = J.S(f["id"]) ?? J.S(f["request_id"]);
        if (id is null || !_local.TryRemove(id, out var entry)) return;
        var result = new LocalResult(id, c.Account.Username, c.DeviceId, entry.Method, entry.Accepted,
            J.B(f["ok"]) == true, f["result"]?.DeepClone() as JsonObject, J.S(f["code"]), J.S(f["error"]));
        _localResults.Enqueue(result);
        entry.Done.TrySetResult(result);
    }

    /// <summary>
    /// 让服务器像真智能体那样要客户端在本机做一件事（files.read、exec.run……），等它回 local.result。
    /// 发给该账号的一条在线连接（指定 deviceId 时只发给那台设备）。
    /// </summary>
    public async Task<LocalResult> RequestLocalAsync(string username, string method, JsonObject? parameters,
        string? agentId, string? deviceId, TimeSpan timeout, CancellationToken token)
    {
        Connection? target;
        lock (state.Gate)
            target = Matching(username).LastOrDefault(c => deviceId is null
                || string.Equals(c.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            throw new InvalidOperationException($"{username} 没有在线的连接" + (deviceId is null ? "" : $"（设备 {deviceId}）"));
        var id = state.NewId("lr");
        var done = new TaskCompletionSource<LocalResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _local[id] = (done, method, false);
        Reply(target, new JsonObject
        {
            ["type"] = "local.request", ["id"] = id, ["method"] = method,
            ["params"] = parameters?.DeepClone() ?? new JsonObject(),
            ["agent_id"] = agentId ?? target.Account.Agents.FirstOrDefault()?.Id,
            ["via"] = "local", ["device_id"] = target.DeviceId,
        });
        try { return await done.Task.WaitAsync(timeout, token); }
        finally { _local.TryRemove(id, out _); }
    }

    // ---- 名册、模型、设备 --------------------------------------------------------

    JsonObject AgentsFrame(Account a, string type, AgentRow? agent = null)
    {
        lock (state.Gate)
        {
            var frame = new JsonObject
            {
                ["type"] = type, ["agents"] = state.Roster(a), ["entitlement"] = state.Entitlement(a),
            };
            if (type == "agents") frame["features"] = J.Arr(state.Options.Features);
            if (agent is not null) { frame["agent"] = agent.ToJson(state); frame["agent_id"] = agent.Id; }
            return frame;
        }
    }

    void OnAgentCreate(Connection c, JsonObject f)
    {
        var a = c.Account;
        var name = J.S(f["name"])?.Trim();
        AgentRow agent;
        lock (state.Gate)
        {
            if (string.IsNullOrEmpty(name) || a.Agents.Count >= state.Options.MaxAgents)
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "agent_error", ["op"] = "create",
                    ["code"] = string.IsNullOrEmpty(name) ? "bad_request" : "limit",
                    ["error"] = string.IsNullOrEmpty(name) ? "名字不能为空" : $"最多 {state.Options.MaxAgents} 个智能体",
                });
                return;
            }
            agent = state.CreateAgent(a, name);
            agent.SelfCreated = true;
            agent.Description = J.S(f["description"]) ?? "";
            agent.Tags = J.Strs(f["tags"]);
            agent.Preset = f["avatar_preset"]?.DeepClone() as JsonObject;
            if (J.S(f["model"]) is { } model && state.Models.Any(m => m.Ref == model)) agent.Model = model;
        }
        Publish(a, AgentsFrame(a, "agent_created", agent));
    }

    void OnAgentUpdate(Connection c, JsonObject f)
    {
        var a = c.Account;
        AgentRow? agent;
        lock (state.Gate)
        {
            agent = a.Agent(J.S(f["agent_id"]));
            if (agent is null) { Reply(c, AgentError(f, "update")); return; }
            if (f.ContainsKey("avatar_preset")) agent.Preset = f["avatar_preset"]?.DeepClone() as JsonObject;
            if (J.S(f["name"]) is { Length: > 0 } name) agent.Name = name.Trim();
            if (f.ContainsKey("title")) agent.Title = J.S(f["title"]) ?? "";
            if (f.ContainsKey("description")) agent.Description = J.S(f["description"]) ?? "";
            if (f.ContainsKey("tags")) agent.Tags = J.Strs(f["tags"]);
        }
        Publish(a, AgentsFrame(a, "agent_updated", agent));
    }

    void OnAgentDelete(Connection c, JsonObject f)
    {
        var a = c.Account;
        var touched = new List<GroupRow>();
        lock (state.Gate)
        {
            var agent = a.Agent(J.S(f["agent_id"]));
            if (agent is null) { Reply(c, AgentError(f, "delete")); return; }
            foreach (var run in agent.Runs.Values) run.Cancel();
            a.Agents.Remove(agent);
            a.Chats.Remove(agent.Id);
            foreach (var g in a.Groups.Where(g => g.Members.Remove(agent.Id))) { g.UpdatedMs = J.NowMs; touched.Add(g); }
        }
        var frame = AgentsFrame(a, "agent_deleted");
        frame["agent_id"] = J.S(f["agent_id"]);
        Publish(a, frame);
        foreach (var g in touched)
            Publish(a, new JsonObject { ["type"] = "group_updated", ["group_id"] = g.Id, ["group"] = g.ToJson(a) });
    }

    static JsonObject AgentError(JsonObject f, string op) => new()
    {
        ["type"] = "agent_error", ["op"] = op, ["agent_id"] = J.S(f["agent_id"]), ["code"] = "not_found",
        ["error"] = "没有这个智能体",
    };

    void OnModelOptions(Connection c, JsonObject f)
    {
        lock (state.Gate)
        {
            var agent = c.Account.Agent(J.S(f["agent_id"]));
            var current = agent?.Model ?? state.Models[0].Ref;
            var frame = new JsonObject
            {
                ["type"] = "model_options",
                ["models"] = J.Arr(state.Models.Select(m => (JsonNode)new JsonObject
                {
                    ["ref"] = m.Ref, ["label"] = m.Label, ["provider"] = m.Provider, ["current"] = m.Ref == current,
                })),
                ["new_agent_default"] = state.Models[0].Ref,
            };
            if (agent is null) frame["scope"] = "account";
            else
            {
                frame["agent_id"] = agent.Id;
                frame["current"] = current;
                frame["current_label"] = state.Models.First(m => m.Ref == current).Label;
            }
            Reply(c, frame);
        }
    }

    void OnSetModel(Connection c, JsonObject f)
    {
        var a = c.Account;
        lock (state.Gate)
        {
            var agent = a.Agent(J.S(f["agent_id"]));
            var model = J.S(f["model"]);
            if (agent is null || !state.Models.Any(m => m.Ref == model))
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "model_error", ["agent_id"] = J.S(f["agent_id"]), ["code"] = "bad_model",
                    ["error"] = agent is null ? "没有这个智能体" : $"没有这个模型：{model}",
                });
                return;
            }
            agent.Model = model!;
        }
        OnModelOptions(c, f);
        Publish(a, AgentsFrame(a, "agents"));
    }

    void OnDevices(Connection c)
    {
        lock (state.Gate)
        {
            var online = _connections.Where(x => x.Account == c.Account).Select(x => x.DeviceId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            Reply(c, new JsonObject
            {
                ["type"] = "devices",
                ["devices"] = J.Arr(c.Account.Devices.Values.Select(d => (JsonNode)new JsonObject
                {
                    ["device_id"] = d.Id, ["device_name"] = d.Name, ["platform"] = d.Platform,
                    ["online"] = online.Contains(d.Id), ["methods"] = J.Arr(d.Methods),
                    ["granted"] = d.Methods.Contains("exec.run") || d.Methods.Contains("files.write"),
                    ["shared_agent_ids"] = J.Arr(d.SharedAgents), ["last_seen"] = d.LastSeenMs,
                })),
            });
        }
    }

    void OnDeviceShare(Connection c, JsonObject f)
    {
        lock (state.Gate)
        {
            var deviceId = J.S(f["device_id"]);
            var agentId = J.S(f["agent_id"]);
            var shared = J.B(f["shared"]) == true;
            if (deviceId is null || !c.Account.Devices.TryGetValue(deviceId, out var device))
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "device_share_error", ["device_id"] = deviceId, ["agent_id"] = agentId,
                    ["shared"] = shared, ["error"] = "没有这台设备",
                });
                return;
            }
            var ids = agentId is null ? c.Account.Agents.Select(x => x.Id).ToList() : [agentId];
            foreach (var id in ids)
                if (shared) device.SharedAgents.Add(id); else device.SharedAgents.Remove(id);
            Reply(c, new JsonObject
            {
                ["type"] = "device_share_ok", ["device_id"] = deviceId, ["agent_id"] = agentId, ["shared"] = shared,
            });
        }
    }

    // ---- 已读、会话偏好、侧栏分组、主 Bot 设置 ------------------------------------

    static JsonObject ReadState(Account a, IEnumerable<JsonObject> rows, bool full) => new()
    {
        ["type"] = "conversation_read_state", ["full"] = full,
        ["reads"] = J.Arr(rows.Select(r => (JsonNode)r.DeepClone())),
    };

    void OnConversationRead(Connection c, JsonObject f)
    {
        var a = c.Account;
        var changed = new List<JsonObject>();
        lock (state.Gate)
        {
            foreach (var item in (f["reads"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (J.S(item["conversation_key"]) is not { Length: > 0 } key) continue;
                var row = a.Reads.TryGetValue(key, out var existing) ? existing
                    : new JsonObject { ["conversation_key"] = key, ["read_ms"] = 0L, ["marked_unread"] = false };
                if (J.B(item["marked_unread"]) == true) row["marked_unread"] = true;
                else
                {
                    row["marked_unread"] = false;
                    var readMs = J.L(item["read_ms"]) ?? 0;
                    if (readMs >= (J.L(row["read_ms"]) ?? 0))
                    {
                        row["read_ms"] = readMs;
                        row["message_id"] = J.S(item["message_id"]);
                    }
                }
                row["updated_ms"] = J.NowMs;
                a.Reads[key] = row;
                changed.Add(row);
            }
        }
        if (changed.Count > 0) Publish(a, ReadState(a, changed, full: false));
    }

    JsonObject PrefsFrame(Account a)
    {
        lock (state.Gate)
            return new JsonObject
            {
                ["type"] = "conversation_prefs",
                ["prefs"] = J.Arr(a.Prefs.Values.Select(p =>
                {
                    var row = (JsonObject)p.DeepClone();
                    row["primary"] = J.S(p["conversation_key"]) == a.PrimaryKey;
                    return (JsonNode)row;
                })),
                ["primary_key"] = a.PrimaryKey ?? "",
                ["groups"] = J.Arr(a.SidebarGroups.Select(g => (JsonNode)g.DeepClone())),
                ["main_bot"] = a.MainBot.DeepClone(),
            };
    }

    JsonObject PrefOf(Account a, string key)
    {
        if (!a.Prefs.TryGetValue(key, out var row))
            a.Prefs[key] = row = new JsonObject { ["conversation_key"] = key, ["pinned"] = false, ["sort_order"] = a.Prefs.Count, ["notify"] = true };
        return row;
    }

    void OnConversationPrefs(Connection c, JsonObject f)
    {
        var a = c.Account;
        var place = 0;
        lock (state.Gate)
            foreach (var item in (f["prefs"] as JsonArray ?? []).OfType<JsonObject>())
                if (J.S(item["conversation_key"]) is { Length: > 0 } key)
                {
                    var row = PrefOf(a, key);
                    var pinned = J.B(item["pinned"]) == true;
                    if (pinned && J.B(row["pinned"]) != true) row["pinned_at"] = J.NowMs;
                    row["pinned"] = pinned;
                    if (pinned) row["sort_order"] = place++;   // 整张清单按新顺序到：置顶的按它在清单里的位置排
                }
        Publish(a, PrefsFrame(a));
    }

    void OnConversationPref(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        string? error = null;
        lock (state.Gate)
        {
            var key = J.S(f["conversation_key"]);
            var groupId = J.S(f["group_id"]);
            if (string.IsNullOrEmpty(key)) error = "缺少 conversation_key";
            else if (!string.IsNullOrEmpty(groupId) && !a.SidebarGroups.Any(g => J.S(g["group_id"]) == groupId))
                error = "没有这个分组";
            else
            {
                var row = PrefOf(a, key);
                if (J.B(f["hidden"]) is { } hidden) row["hidden"] = hidden;
                if (f.ContainsKey("group_id")) row["group_id"] = groupId ?? "";
                if (J.B(f["primary"]) is { } primary)
                    a.PrimaryKey = primary ? key : a.PrimaryKey == key ? null : a.PrimaryKey;
            }
        }
        if (requestId is not null) Reply(c, ReplyFrame("conversation_pref_result", requestId, error));
        if (error is null) Publish(a, PrefsFrame(a));
    }

    static JsonObject ReplyFrame(string type, string? requestId, string? error, string code = "bad_request")
    {
        var frame = new JsonObject { ["type"] = type, ["request_id"] = requestId, ["ok"] = error is null };
        if (error is not null) frame["error"] = new JsonObject { ["code"] = code, ["message"] = error };
        return frame;
    }

    void OnSidebarGroup(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var groupId = J.S(f["group_id"]);
        string? error = null;
        lock (state.Gate)
        {
            var group = a.SidebarGroups.FirstOrDefault(g => J.S(g["group_id"]) == groupId);
            switch (J.S(f["action"]))
            {
                case "create":
                    groupId = state.NewId("sg");
                    a.SidebarGroups.Add(new JsonObject
                    {
                        ["group_id"] = groupId, ["name"] = J.S(f["name"]) ?? "分组",
                        ["sort_order"] = a.SidebarGroups.Count, ["created_ms"] = J.NowMs,
                    });
                    foreach (var key in J.Strs(f["conversation_keys"])) PrefOf(a, key)["group_id"] = groupId;
                    break;
                case "rename" when group is not null:
                    group["name"] = J.S(f["name"]) ?? J.S(group["name"]);
                    break;
                case "reorder":
                    var order = J.Strs(f["group_ids"]);
                    foreach (var g in a.SidebarGroups)
                        g["sort_order"] = order.IndexOf(J.S(g["group_id"])!) is var i and >= 0 ? i : order.Count;
                    a.SidebarGroups.Sort((x, y) => (J.L(x["sort_order"]) ?? 0).CompareTo(J.L(y["sort_order"]) ?? 0));
                    break;
                case "delete" when group is not null:
                    a.SidebarGroups.Remove(group);
                    foreach (var pref in a.Prefs.Values.Where(p => J.S(p["group_id"]) == groupId)) pref["group_id"] = "";
                    break;
                case "rename" or "delete":
                    error = "没有这个分组";
                    break;
                default:
                    error = "不认识的 action";
                    break;
            }
        }
        var reply = ReplyFrame("sidebar_group", requestId, error, error == "没有这个分组" ? "not_found" : "bad_request");
        reply["group_id"] = groupId;
        Reply(c, reply);
        if (error is null) Publish(a, PrefsFrame(a));
    }

    void OnMainBotSettings(Connection c, JsonObject f)
    {
        var a = c.Account;
        var time = J.S(f["daily_time"]);
        string? error = time is not null && !TimeOnly.TryParseExact(time, "HH:mm", out _) ? "时间格式应为 HH:mm" : null;
        JsonObject reply;
        lock (state.Gate)
        {
            if (error is null)
            {
                if (J.B(f["intro_seen"]) is { } seen) a.MainBot["intro_seen"] = seen;
                if (J.B(f["daily_report"]) is { } daily) a.MainBot["daily_report"] = daily;
                if (time is not null) a.MainBot["daily_time"] = time;
            }
            reply = ReplyFrame("main_bot_settings", J.S(f["request_id"]), error);
            reply["main_bot"] = a.MainBot.DeepClone();
        }
        Reply(c, reply);
        if (error is null) Publish(a, PrefsFrame(a));
    }
}
