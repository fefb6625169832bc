// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：聊天本身——send → accepted（回显幂等键、给 run_id）→ session_status → delta… → final；
// abort、历史分页（offset 从最新往回数）、删消息、/new 新对话，以及群：建、改、删、群发（每个成员各答一条）、群历史。
// 智能体的回答直接由用户的话算出来：“echo: <原话>”（模型 standin/reverse 则倒序），附件报上名字和字节数。

using System.Text.Json.Nodes;

namespace EllaRa.StandIn;

internal sealed partial class Hub
{
    /// <summary>智能体的“回答”：从用户的话和附件直接算出来。</summary>
    static string Answer(AgentRow agent, string text, IReadOnlyList<Attachment> files)
    {
        var body = agent.Model == "standin/reverse" ? string.Concat(text.EnumerateRunes().Reverse()) : text;
        var answer = "echo: " + body;
        foreach (var file in files)
            answer += $"\n[附件 {file.Name}，{file.Data.LongLength} 字节，{file.ContentType}]";
        return answer;
    }

    static JsonObject SendError(string? agentId, string key, string code, string error) => new()
    {
        ["type"] = "error", ["agent_id"] = agentId, ["id"] = key, ["code"] = code, ["error"] = error,
    };

    // ---- 单聊 ------------------------------------------------------------------

    void OnHistory(Connection c, JsonObject f)
    {
        var a = c.Account;
        var agentId = J.S(f["agent_id"]);
        lock (state.Gate)
        {
            var agent = a.Agent(agentId);
            if (agent is null)
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "error", ["agent_id"] = agentId, ["code"] = "forbidden_agent", ["error"] = "没有这个智能体",
                });
                return;
            }
            var chat = a.ChatOf(agent.Id);
            var rows = chat.Rows.Where(r => J.B(r["deleted"]) != true).ToList();
            var offset = (int)(J.L(f["offset"]) ?? 0);
            var (page, next, more) = J.Page(rows, offset, (int)(J.L(f["limit"]) ?? 100));
            Reply(c, new JsonObject
            {
                ["type"] = "history", ["agent_id"] = agent.Id, ["messages"] = J.Arr(page),
                ["history_has_more"] = more, ["history_offset"] = offset, ["next_history_offset"] = next,
                ["history_total_messages"] = rows.Count, ["history_session_id"] = chat.SessionId,
            });
        }
    }

    void OnSend(Connection c, JsonObject f)
    {
        var a = c.Account;
        var agentId = J.S(f["agent_id"]) ?? c.Focus;
        var text = J.S(f["text"]) ?? "";
        var key = J.S(f["idempotency_key"]) ?? state.NewId("u");
        var files = new List<Attachment>();
        AgentRow? agent;
        string runId;
        lock (state.Gate)
        {
            agent = a.Agent(agentId);
            if (agent is null)
            {
                Publish(a, SendError(agentId, key, "forbidden_agent", "没有这个智能体"));
                return;
            }
            var chat = a.ChatOf(agent.Id);
            if (chat.Keys.TryGetValue(key, out var priorRun))
            {
                // 同一把幂等键重发（重连后发件箱补发）：只回执原来的 run，不再跑一遍。
                Reply(c, new JsonObject
                {
                    ["type"] = "accepted", ["agent_id"] = agent.Id, ["id"] = key, ["run_id"] = priorRun, ["replayed"] = true,
                });
                return;
            }
            foreach (var id in J.Strs(f["attachments"]))
            {
                if (!state.Attachments.TryGetValue(id, out var file) || file.OwnerId != a.Id)
                {
                    Publish(a, SendError(agent.Id, key, "bad_request", $"附件 {id} 不存在"));
                    return;
                }
                files.Add(file);
            }
            runId = state.NewId("run");
            chat.Keys[key] = runId;
            if (J.B(f["deliver"]) == false && text.Trim() == "/new")
            {
                StartNewSession(a, agent, chat, key, runId);
                return;
            }
            var row = new JsonObject
            {
                ["id"] = state.NewId("m"), ["role"] = "user", ["text"] = text, ["timestamp"] = J.NowMs,
                ["idempotency_key"] = key, ["run_id"] = runId, ["seq"] = ++chat.Seq, ["session_id"] = chat.SessionId,
            };
            if (files.Count > 0) row["attachments"] = J.Arr(files.Select(x => (JsonNode)x.ToJson()));
            chat.Rows.Add(row);
        }
        _ = RunTurnAsync(a, agent, key, runId, text, files);
    }

    /// <summary>“新对话”：/new 不投递，换一个 history_session_id，插一条 session_start 分隔行。</summary>
    void StartNewSession(Account a, AgentRow agent, Chat chat, string key, string runId)
    {
        chat.Sessions++;
        chat.SessionId = "s_" + chat.Sessions;
        var markerId = $"session-start-{agent.Id}-{chat.Sessions}";
        var now = J.NowMs;
        chat.Rows.Add(new JsonObject
        {
            ["id"] = markerId, ["kind"] = "session_start", ["role"] = "system", ["text"] = "新对话已开始",
            ["timestamp"] = now, ["seq"] = ++chat.Seq, ["session_id"] = chat.SessionId,
        });
        Publish(a, new JsonObject
        {
            ["type"] = "accepted", ["agent_id"] = agent.Id, ["id"] = key, ["run_id"] = runId,
            ["session_reset"] = chat.SessionId,
        });
        Publish(a, new JsonObject
        {
            ["type"] = "message", ["agent_id"] = agent.Id, ["kind"] = "session_start", ["role"] = "system",
            ["request_id"] = markerId, ["message_id"] = markerId, ["text"] = "新对话已开始", ["timestamp"] = now,
            ["session_id"] = chat.SessionId,
        });
        Publish(a, new JsonObject
        {
            ["type"] = "final", ["agent_id"] = agent.Id, ["run_id"] = runId, ["text"] = "", ["terminal_reason"] = "no_reply",
        });
    }

    async Task RunTurnAsync(Account a, AgentRow agent, string key, string runId, string text, List<Attachment> files)
    {
        using var cts = new CancellationTokenSource();
        lock (state.Gate) agent.Runs[runId] = cts;   // abort 找得到它，排队中的也算
        var started = false;
        try
        {
            if (!agent.Turns.Wait(0))
            {
                Publish(a, new JsonObject { ["type"] = "accepted", ["agent_id"] = agent.Id, ["id"] = key, ["status"] = "queued" });
                await agent.Turns.WaitAsync(cts.Token);
            }
            started = true;
            Publish(a, new JsonObject { ["type"] = "accepted", ["agent_id"] = agent.Id, ["id"] = key, ["run_id"] = runId });
            Publish(a, new JsonObject
            {
                ["type"] = "session_status", ["agent_id"] = agent.Id, ["status"] = "working", ["run_id"] = runId,
                ["activity"] = new JsonObject { ["kind"] = "thinking", ["label"] = "思考中" },
            });
            await Task.Delay(state.Options.FirstTokenDelay, cts.Token);
            var reply = Answer(agent, text, files);
            for (var at = 0; at < reply.Length; at += 8)
            {
                await Task.Delay(state.Options.StepDelay, cts.Token);
                Broadcast(a, new JsonObject
                {
                    ["type"] = "delta", ["agent_id"] = agent.Id, ["run_id"] = runId,
                    ["text"] = reply.Substring(at, Math.Min(8, reply.Length - at)), ["offset"] = at,
                });
            }
            JsonObject final;
            lock (state.Gate)
            {
                if (a.Agent(agent.Id) != agent) return;   // 回答途中智能体被删了
                var chat = a.ChatOf(agent.Id);
                var row = new JsonObject
                {
                    ["id"] = state.NewId("m"), ["role"] = "assistant", ["text"] = reply, ["timestamp"] = J.NowMs,
                    ["run_id"] = runId, ["seq"] = ++chat.Seq, ["session_id"] = chat.SessionId,
                };
                chat.Rows.Add(row);
                final = new JsonObject
                {
                    ["type"] = "final", ["agent_id"] = agent.Id, ["run_id"] = runId, ["text"] = reply,
                    ["terminal_reason"] = "completed", ["message_id"] = J.S(row["id"]), ["timestamp"] = J.L(row["timestamp"]),
                };
            }
            Publish(a, final);
            Publish(a, new JsonObject { ["type"] = "session_status", ["agent_id"] = agent.Id, ["status"] = "idle" });
        }
        catch (OperationCanceledException)
        {
            var aborted = new JsonObject
            {
                ["type"] = "aborted", ["agent_id"] = agent.Id, ["run_id"] = runId, ["terminal_reason"] = "stopped",
            };
            if (!started) aborted["id"] = key;   // 还在排队：客户端按 id 把它从发件箱拿掉
            Publish(a, aborted);
            if (started) Publish(a, new JsonObject { ["type"] = "session_status", ["agent_id"] = agent.Id, ["status"] = "idle" });
        }
        finally
        {
            lock (state.Gate) agent.Runs.Remove(runId);
            if (started) agent.Turns.Release();
        }
    }

    void OnAbort(Connection c, JsonObject f)
    {
        var agentId = J.S(f["agent_id"]) ?? c.Focus;
        var runId = J.S(f["run_id"]);
        List<CancellationTokenSource> runs;
        lock (state.Gate)
        {
            var agent = c.Account.Agent(agentId);
            runs = agent is null ? []
                : runId is null ? [.. agent.Runs.Values]
                : agent.Runs.TryGetValue(runId, out var one) ? [one] : [];
        }
        foreach (var run in runs)
        {
            try { run.Cancel(); }
            catch (ObjectDisposedException) { }   // 刚好跑完
        }
        if (runs.Count == 0)   // 没有在跑的：照样回一条，客户端靠它放下“正在停止”
        {
            var reply = new JsonObject { ["type"] = "aborted", ["agent_id"] = agentId, ["terminal_reason"] = "stopped" };
            if (runId is not null) reply["run_id"] = runId;
            Reply(c, reply);
        }
    }

    void OnMessageDelete(Connection c, JsonObject f)
    {
        var a = c.Account;
        var messageId = J.S(f["message_id"]);
        var groupId = J.S(f["group_id"]);
        var agentId = groupId is null ? J.S(f["agent_id"]) : null;
        var frame = new JsonObject { ["request_id"] = J.S(f["request_id"]), ["message_id"] = messageId };
        if (groupId is not null) frame["group_id"] = groupId; else frame["agent_id"] = agentId;
        lock (state.Gate)
        {
            var agent = a.Agent(agentId);
            var rows = groupId is not null ? a.Group(groupId)?.Rows : agent is null ? null : a.ChatOf(agent.Id).Rows;
            var row = rows?.FirstOrDefault(r => J.B(r["deleted"]) != true && messageId is not null
                && (J.S(r["id"]) == messageId || J.S(r["idempotency_key"]) == messageId));
            var running = row is not null && agent is not null && J.S(row["role"]) == "user"
                && J.S(row["run_id"]) is { } run && agent.Runs.ContainsKey(run);
            if (row is null || running)
            {
                frame["type"] = "message_delete_error";
                frame["code"] = row is null ? "not_found" : "in_progress";
                frame["error"] = row is null ? "消息不存在" : "这条消息的回复还在生成";
                Reply(c, frame);
                return;
            }
            row["deleted"] = true;
        }
        frame["type"] = "message_deleted";
        Publish(a, frame);
    }

    // ---- 群 --------------------------------------------------------------------

    void OnGroups(Connection c)
    {
        lock (state.Gate)
            Reply(c, GroupsFrame(c.Account));
    }

    static JsonObject GroupError(string? requestId, string? groupId, string code, string error) => new()
    {
        ["type"] = "group_error", ["request_id"] = requestId, ["group_id"] = groupId, ["code"] = code, ["error"] = error,
    };

    void OnGroupCreate(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var members = J.Strs(f["members"]).Distinct(StringComparer.Ordinal).ToList();
        GroupRow group;
        lock (state.Gate)
        {
            var unknown = members.Where(m => a.Agent(m) is null).ToList();
            if (members.Count == 0 || unknown.Count > 0)
            {
                Reply(c, GroupError(requestId, null, "bad_request",
                    members.Count == 0 ? "群里至少要有一个智能体" : "没有这些智能体：" + string.Join("，", unknown)));
                return;
            }
            var now = J.NowMs;
            group = new GroupRow
            {
                Id = state.NewId("g"), Name = J.S(f["name"])?.Trim() is { Length: > 0 } n ? n : "群聊",
                Members = members.Select(m => a.Agent(m)!.Id).ToList(), CreatedMs = now, UpdatedMs = now, Owner = a,
            };
            a.Groups.Add(group);
        }
        Publish(a, new JsonObject { ["type"] = "group_created", ["request_id"] = requestId, ["group"] = group.ToJson(a) });
    }

    void OnGroupUpdate(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var groupId = J.S(f["group_id"]);
        GroupRow? group;
        lock (state.Gate)
        {
            group = a.Group(groupId);
            var add = J.Strs(f["add"]);
            if (group is null || add.Any(m => a.Agent(m) is null))
            {
                Reply(c, GroupError(requestId, groupId, group is null ? "not_found" : "bad_request",
                    group is null ? "没有这个群" : "要加的智能体不存在"));
                return;
            }
            if (J.S(f["name"])?.Trim() is { Length: > 0 } name) group.Name = name;
            foreach (var m in add.Select(m => a.Agent(m)!.Id).Where(m => !group.Members.Contains(m))) group.Members.Add(m);
            foreach (var m in J.Strs(f["remove"])) group.Members.RemoveAll(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase));
            group.UpdatedMs = J.NowMs;
        }
        Publish(a, new JsonObject
        {
            ["type"] = "group_updated", ["request_id"] = requestId, ["group_id"] = group.Id, ["group"] = group.ToJson(a),
        });
    }

    void OnGroupDelete(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var groupId = J.S(f["group_id"]);
        lock (state.Gate)
        {
            if (a.Group(groupId) is not { } group)
            {
                Reply(c, GroupError(requestId, groupId, "not_found", "没有这个群"));
                return;
            }
            a.Groups.Remove(group);
        }
        Publish(a, new JsonObject { ["type"] = "group_deleted", ["request_id"] = requestId, ["group_id"] = groupId });
    }

    void OnGroupHistory(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var groupId = J.S(f["group_id"]);
        lock (state.Gate)
        {
            if (a.Group(groupId) is not { } group)
            {
                Reply(c, GroupError(requestId, groupId, "not_found", "没有这个群"));
                return;
            }
            var rows = group.Rows.Where(r => J.B(r["deleted"]) != true).ToList();
            var offset = (int)(J.L(f["offset"]) ?? 0);
            var (page, next, more) = J.Page(rows, offset, (int)(J.L(f["limit"]) ?? 100));
            Reply(c, new JsonObject
            {
                ["type"] = "group_history", ["group_id"] = group.Id, ["request_id"] = requestId,
                ["messages"] = J.Arr(page), ["history_offset"] = offset, ["next_history_offset"] = next,
                ["history_has_more"] = more, ["history_total_messages"] = rows.Count,
            });
        }
    }

    void OnGroupSend(Connection c, JsonObject f)
    {
        var a = c.Account;
        var groupId = J.S(f["group_id"]);
        var text = J.S(f["text"]) ?? "";
        var key = J.S(f["idempotency_key"]) ?? J.S(f["request_id"]) ?? state.NewId("k");
        var files = new List<Attachment>();
        GroupRow? group;
        JsonObject row;
        List<string> targets;
        lock (state.Gate)
        {
            group = a.Group(groupId);
            if (group is null)
            {
                Publish(a, GroupError(key, groupId, "not_found", "没有这个群"));
                return;
            }
            if (group.Keys.TryGetValue(key, out var prior))   // 同一把键重发：回原来那条，不再让成员答一遍
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "group_accepted", ["group_id"] = group.Id, ["idempotency_key"] = key, ["request_id"] = key,
                    ["message"] = prior.DeepClone(), ["targets"] = new JsonArray(), ["replayed"] = true,
                });
                return;
            }
            foreach (var id in J.Strs(f["attachments"]))
            {
                if (!state.Attachments.TryGetValue(id, out var file) || file.OwnerId != a.Id)
                {
                    Publish(a, GroupError(key, group.Id, "bad_request", $"附件 {id} 不存在"));
                    return;
                }
                files.Add(file);
            }
            var now = J.NowMs;
            row = new JsonObject
            {
                ["id"] = "gu-" + key, ["role"] = "user", ["text"] = text, ["timestamp"] = now, ["seq"] = ++group.Seq,
                ["idempotency_key"] = key, ["sender_user_id"] = a.Id.ToString(),
            };
            if (files.Count > 0) row["attachments"] = J.Arr(files.Select(x => (JsonNode)x.ToJson()));
            group.Rows.Add(row);
            group.Keys[key] = row;
            group.LastMessageMs = now;
            targets = [.. group.Members];
        }
        PublishToGroup(group, _ => new JsonObject
        {
            ["type"] = "group_accepted", ["group_id"] = group.Id, ["idempotency_key"] = key, ["request_id"] = key,
            ["message"] = row.DeepClone(), ["targets"] = J.Arr(targets),
        });
        _ = GroupTurnsAsync(a, group, targets, text, files);
    }

    /// <summary>群里每个成员依次答一条（group_status working → group_message → group_status idle）。</summary>
    async Task GroupTurnsAsync(Account a, GroupRow group, List<string> targets, string text, List<Attachment> files)
    {
        foreach (var agentId in targets)
        {
            AgentRow? agent;
            lock (state.Gate) agent = (group.Owner ?? a).Group(group.Id) == group ? (group.Owner ?? a).Agent(agentId) : null;   // 群里的智能体是建群那个账号的
            if (agent is null) continue;
            var runId = state.NewId("grun");
            PublishToGroup(group, _ => new JsonObject
            {
                ["type"] = "group_status", ["group_id"] = group.Id, ["agent_id"] = agent.Id, ["status"] = "working", ["run_id"] = runId,
            });
            await Task.Delay(state.Options.FirstTokenDelay + state.Options.StepDelay);
            JsonObject row;
            lock (state.Gate)
            {
                row = new JsonObject
                {
                    ["id"] = state.NewId("gm"), ["role"] = "assistant", ["text"] = Answer(agent, text, files),
                    ["sender_agent_id"] = agent.Id, ["run_id"] = runId, ["seq"] = ++group.Seq, ["timestamp"] = J.NowMs,
                };
                group.Rows.Add(row);
                group.LastMessageMs = J.L(row["timestamp"]);
            }
            PublishToGroup(group, _ => new JsonObject { ["type"] = "group_message", ["group_id"] = group.Id, ["message"] = row.DeepClone() });
            PublishToGroup(group, _ => new JsonObject
            {
                ["type"] = "group_status", ["group_id"] = group.Id, ["agent_id"] = agent.Id, ["status"] = "idle", ["run_id"] = runId,
            });
        }
    }
}
