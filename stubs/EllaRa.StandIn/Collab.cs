// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：多人与协作的控制帧——智能体之间的协作（agent_relay）和协作记录（agent_exchange_list）、
// 问题卡片与凭据卡片的回答、例行任务、模板的草稿/发布/读取/删除、公共技能目录与搜索、
// 群里的人（邀请、接受、踢人、退群、同事名单）、共享空间的查人/邀请/退出、试听音色。
// 回答都从请求和内存状态算出来：另一个账号就是“同事”。

using System.Globalization;
using System.Text.Json.Nodes;

namespace EllaRa.StandIn;

internal sealed partial class Hub
{
    static JsonObject Framed(string type, JsonObject row)
    {
        var frame = (JsonObject)row.DeepClone();
        frame["type"] = type;
        return frame;
    }

    static string Uid(Account a) => a.Id.ToString(CultureInfo.InvariantCulture);

    Account? AccountOf(JsonNode? userId, JsonNode? username) =>
        J.L(userId) is { } id ? state.AccountById(id)
        : J.S(username) is { Length: > 0 } name ? state.Accounts.GetValueOrDefault(name) : null;

    // ---- 智能体之间的协作 ------------------------------------------------------------

    void OnRelay(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var text = J.S(f["text"]) ?? "";
        AgentRow? target;
        JsonObject row;
        lock (state.Gate)
        {
            var source = a.Agent(J.S(f["from_agent_id"]));
            target = a.Agent(J.S(f["to_agent_id"]));
            if (source is null || target is null || source == target || text.Trim().Length == 0)
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "agent_relay_error", ["request_id"] = requestId, ["from_agent_id"] = J.S(f["from_agent_id"]),
                    ["to_agent_id"] = J.S(f["to_agent_id"]), ["state"] = "failed", ["status"] = "failed",
                    ["execution_closed"] = true, ["created_ms"] = J.NowMs,
                    ["error"] = source is null || target is null ? "没有这个智能体" : "协作需要两个不同的智能体和一句话",
                });
                return;
            }
            row = new JsonObject
            {
                ["relay_id"] = state.NewId("relay"), ["request_id"] = requestId, ["from_agent_id"] = source.Id,
                ["from_name"] = source.Name, ["to_agent_id"] = target.Id, ["to_name"] = target.Name,
                ["relay_text"] = text, ["state"] = "delivered", ["created_ms"] = J.NowMs,
            };
            a.Relays.Add(row);
        }
        Publish(a, Framed("agent_relay_started", row));
        _ = RelayAnswerAsync(a, row, target, text);
    }

    async Task RelayAnswerAsync(Account a, JsonObject row, AgentRow target, string text)
    {
        await Task.Delay(state.Options.FirstTokenDelay + state.Options.StepDelay);
        JsonObject frame;
        lock (state.Gate)
        {
            row["state"] = "replied";
            row["status"] = "ok";
            row["execution_closed"] = true;
            row["reply"] = Answer(target, text, []);
            row["finished_ms"] = J.NowMs;
            frame = Framed("agent_relay_result", row);
        }
        Publish(a, frame);
    }

    void OnRelayResend(Connection c, JsonObject f)
    {
        JsonObject? row;
        lock (state.Gate) row = c.Account.Relays.FirstOrDefault(r => J.S(r["relay_id"]) == J.S(f["relay_id"]));
        Reply(c, new JsonObject
        {
            ["type"] = "agent_relay_resend", ["request_id"] = J.S(f["request_id"]), ["relay_id"] = J.S(f["relay_id"]),
            ["ok"] = row is not null, ["error"] = row is null ? "没有这次协作" : null,
        });
        if (row is not null)
            OnRelay(c, new JsonObject
            {
                ["request_id"] = J.S(f["request_id"]), ["from_agent_id"] = J.S(row["from_agent_id"]),
                ["to_agent_id"] = J.S(row["to_agent_id"]), ["text"] = J.S(row["relay_text"]),
            });
    }

    void OnExchangeList(Connection c, JsonObject f)
    {
        var agentId = J.S(f["agent_id"]);
        var peerId = J.S(f["peer_id"]);
        var relayIds = J.Strs(f["relay_ids"]);
        var limit = (int)Math.Clamp(J.L(f["limit"]) ?? 200, 1, 200);
        lock (state.Gate)
        {
            bool Touches(JsonObject r, string id) => J.S(r["from_agent_id"]) == id || J.S(r["to_agent_id"]) == id;
            var rows = c.Account.Relays
                .Where(r => agentId is null || Touches(r, agentId))
                .Where(r => peerId is null || Touches(r, peerId))
                .Where(r => relayIds.Count == 0 || relayIds.Contains(J.S(r["relay_id"])!))
                .Where(r => J.L(f["after_ms"]) is not { } after || J.L(r["created_ms"]) >= after)
                .Where(r => J.L(f["before_ms"]) is not { } before || J.L(r["created_ms"]) < before)
                .OrderByDescending(r => J.L(r["created_ms"])).ToList();
            var page = rows.Take(limit).ToList();
            Reply(c, new JsonObject
            {
                ["type"] = "agent_exchange_list", ["request_id"] = J.S(f["request_id"]),
                ["items"] = J.Arr(page.Select(r => r.DeepClone())), ["has_more"] = rows.Count > page.Count,
                ["next_before_ms"] = rows.Count > page.Count ? J.L(page[^1]["created_ms"]) : null,
            });
        }
    }

    // ---- 问题卡片与凭据卡片 --------------------------------------------------------

    /// <summary>智能体问用户一个问题：question_card 推给客户端，答案由 question_answer 带回来。</summary>
    public string AskQuestion(Account a, string agentId, string prompt, IReadOnlyList<string> options)
    {
        var id = state.NewId("q");
        lock (state.Gate) a.Questions[id] = agentId;
        Publish(a, new JsonObject
        {
            ["type"] = "question_card", ["agent_id"] = agentId,
            ["question"] = new JsonObject
            {
                ["id"] = id, ["agent_id"] = agentId, ["status"] = "pending",
                ["questions"] = new JsonArray(new JsonObject
                {
                    ["questionId"] = "choice", ["question"] = prompt,
                    ["options"] = J.Arr(options.Select(o => (JsonNode)new JsonObject { ["label"] = o })),
                }),
            },
        });
        return id;
    }

    void OnQuestionAnswer(Connection c, JsonObject f, bool cancel)
    {
        var a = c.Account;
        var id = J.S(f["question_id"]) ?? "";
        string? agentId;
        lock (state.Gate) a.Questions.Remove(id.Split("::", 2)[0], out agentId);
        if (agentId is null)
        {
            Reply(c, new JsonObject { ["type"] = "question_resolved", ["question_id"] = id, ["status"] = "expired" });
            return;
        }
        Publish(a, new JsonObject { ["type"] = "question_resolved", ["question_id"] = id, ["status"] = cancel ? "cancelled" : "answered" });
        if (cancel) return;
        var answers = f["answers"] is JsonObject byKey ? byKey.SelectMany(p => J.Strs(p.Value)).ToList() : J.Strs(f["answers"]);
        JsonObject row;
        lock (state.Gate)
        {
            var chat = a.ChatOf(agentId);
            row = new JsonObject
            {
                ["id"] = state.NewId("m"), ["role"] = "assistant", ["text"] = "echo: " + string.Join("，", answers),
                ["timestamp"] = J.NowMs, ["seq"] = ++chat.Seq, ["run_id"] = state.NewId("run"),
            };
            chat.Rows.Add(row);
        }
        var frame = Framed("message", row);
        frame["message_id"] = frame["id"]?.DeepClone();
        frame.Remove("id");
        frame["agent_id"] = agentId;
        Publish(a, frame);
    }

    /// <summary>智能体向用户要某个能力的凭据：一条 kind=credential 的卡片消息；credential_submit 带回填写的值。</summary>
    public string AskCredential(Account a, string agentId, string key)
    {
        var id = state.NewId("cr");
        JsonObject card;
        lock (state.Gate)
        {
            var item = state.Catalog.Concat(state.PublicCatalog).FirstOrDefault(i => i.Key == key);
            a.Credentials[id] = (agentId, key);
            card = new JsonObject
            {
                ["id"] = id, ["agent_id"] = agentId, ["key"] = key, ["name"] = item?.Name ?? key,
                ["summary"] = item?.Summary ?? "", ["mode"] = "inputs", ["status"] = "pending",
                ["inputs"] = new JsonArray(new JsonObject { ["name"] = "token", ["title"] = "访问令牌", ["secret"] = true }),
            };
        }
        Publish(a, new JsonObject
        {
            ["type"] = "message", ["agent_id"] = agentId, ["role"] = "system", ["kind"] = "credential",
            ["request_id"] = id, ["text"] = card.ToJsonString(),
        });
        return id;
    }

    void OnCredential(Connection c, string type, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]) ?? "";
        (string AgentId, string Key) ask;
        lock (state.Gate)
            if (!a.Credentials.TryGetValue(requestId, out ask))
            {
                Reply(c, new JsonObject { ["type"] = "credential_error", ["request_id"] = requestId, ["error"] = "这张凭据卡片已经失效" });
                return;
            }
        if (type == "credential_opened") return;   // 只是“用户打开了密码框”的提示
        var inputs = (f["inputs"] as JsonObject)?.Select(p => p.Key).ToList() ?? [];
        if (type == "credential_submit" && inputs.Count == 0)
        {
            Reply(c, new JsonObject { ["type"] = "credential_error", ["request_id"] = requestId, ["error"] = "没有填写任何内容" });
            return;
        }
        lock (state.Gate)
        {
            a.Credentials.Remove(requestId);
            if (type == "credential_submit")
            {
                var kept = a.Capabilities.TryGetValue(ask.Key, out var old) ? old.InputsSet : [];
                a.Capabilities[ask.Key] = new Installation(old?.Enabled ?? true, kept.Union(inputs).ToList());
            }
        }
        Publish(a, new JsonObject
        {
            ["type"] = "credential_resolved", ["request_id"] = requestId, ["agent_id"] = ask.AgentId,
            ["status"] = type == "credential_submit" ? "saved" : "cancelled",
        });
        if (type == "credential_submit") Publish(a, CapabilitiesFrame(a, "capability_updated", ask.Key));
    }

    // ---- 例行任务 ----------------------------------------------------------------

    JsonObject RoutinesFrame(AgentRow agent) => new()
    {
        ["type"] = "routines", ["agent_id"] = agent.Id, ["routines"] = J.Arr(agent.Routines.Select(r => r.DeepClone())),
    };

    static JsonObject NewRoutine(StandInState state, string name, string cron, string prompt) => new()
    {
        ["id"] = state.NewId("job"), ["name"] = name, ["prompt"] = prompt, ["schedule_text"] = cron, ["cron"] = cron,
        ["enabled"] = false, ["running"] = false,
    };

    void OnRoutine(Connection c, string type, JsonObject f)
    {
        var a = c.Account;
        var agentId = J.S(f["agent_id"]);
        var jobId = J.S(f["job_id"]);
        lock (state.Gate)
        {
            var agent = a.Agent(agentId);
            var job = agent?.Routines.FirstOrDefault(r => J.S(r["id"]) == jobId);
            if (agent is null || (type != "routines_list" && job is null))
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "routine_error", ["op"] = type, ["agent_id"] = agentId, ["job_id"] = jobId,
                    ["message"] = agent is null ? "没有这个智能体" : "没有这个例行任务",
                });
                return;
            }
            var runs = agent.RoutineRuns.TryGetValue(jobId ?? "", out var list) ? list : agent.RoutineRuns[jobId ?? ""] = [];
            JsonObject Done(string kind) => new() { ["type"] = kind, ["agent_id"] = agent.Id, ["job_id"] = jobId, ["ok"] = true };
            switch (type)
            {
                case "routines_list":
                    Reply(c, RoutinesFrame(agent));
                    return;
                case "routine_runs":
                    Reply(c, new JsonObject
                    {
                        ["type"] = "routine_runs", ["agent_id"] = agent.Id, ["job_id"] = jobId,
                        ["runs"] = J.Arr(Enumerable.Reverse(runs).Take((int)(J.L(f["limit"]) ?? 5)).Select(r => r.DeepClone())),
                    });
                    return;
                case "routine_set_enabled":
                    job!["enabled"] = J.B(f["enabled"]) == true;
                    Reply(c, Done("routine_updated"));
                    break;
                case "routine_run":
                    var now = J.NowMs;
                    runs.Add(new JsonObject { ["status"] = "ok", ["started_at_ms"] = now, ["finished_at_ms"] = now });
                    job!["last_run_ms"] = now;
                    job["last_status"] = "ok";
                    Reply(c, Done("routine_run_started"));
                    break;
                default:
                    agent.Routines.Remove(job!);
                    agent.RoutineRuns.Remove(jobId!);
                    Reply(c, Done("routine_deleted"));
                    break;
            }
            Broadcast(a, RoutinesFrame(agent));
        }
    }

    void OnBotRoutinesEnable(Connection c, JsonObject f)
    {
        var a = c.Account;
        JsonObject reply;
        lock (state.Gate)
        {
            var agent = a.Agent(J.S(f["agent_id"]));
            if (agent is null)
            {
                Reply(c, new JsonObject { ["type"] = "bot_error", ["op"] = "routines", ["code"] = "not_found", ["message"] = "没有这个智能体" });
                return;
            }
            var names = J.Strs(f["names"]);
            var enabled = J.B(f["enabled"]) == true;
            var picked = agent.Routines.Where(r => names.Count == 0 || names.Contains(J.S(r["name"])!)).ToList();
            foreach (var r in picked) r["enabled"] = enabled;
            reply = new JsonObject
            {
                ["type"] = "bot_routines_enabled", ["agent_id"] = agent.Id, ["enabled"] = enabled,
                ["routines"] = J.Arr(picked.Select(r => (JsonNode)new JsonObject
                {
                    ["name"] = J.S(r["name"]), ["cron"] = J.S(r["cron"]), ["ok"] = true, ["enabled"] = enabled,
                })),
            };
        }
        Reply(c, reply);
    }

    // ---- 模板：草稿、发布、读取、删除 -------------------------------------------------

    void OnBotTemplateDraft(Connection c, JsonObject f)
    {
        var a = c.Account;
        lock (state.Gate)
        {
            var agent = a.Agent(J.S(f["agent_id"]));
            if (agent is null)
            {
                Reply(c, new JsonObject { ["type"] = "bot_error", ["op"] = "draft", ["code"] = "not_found", ["message"] = "没有这个智能体" });
                return;
            }
            Reply(c, new JsonObject
            {
                ["type"] = "bot_template_draft", ["agent_id"] = agent.Id,
                ["draft"] = new JsonObject
                {
                    ["agent"] = new JsonObject { ["id"] = agent.Id, ["name"] = agent.Name },
                    ["name"] = agent.Name, ["summary"] = agent.Description, ["category"] = "其他", ["visibility"] = "team",
                    ["recipe"] = new JsonObject
                    {
                        ["instructions"] = agent.Description, ["memory"] = new JsonArray(), ["skills"] = new JsonArray(),
                        ["routines"] = J.Arr(agent.Routines.Select(r => (JsonNode)new JsonObject { ["name"] = J.S(r["name"]), ["cron"] = J.S(r["cron"]) })),
                        ["integrations"] = J.Arr(a.Capabilities.Keys),
                    },
                    ["existing"] = J.Arr(state.BotTemplates.Where(t => J.S(t["source_agent_id"]) == agent.Id && J.L(t["author_id"]) == a.Id)
                        .Select(t => (JsonNode)new JsonObject
                        {
                            ["id"] = J.S(t["id"]), ["name"] = J.S(t["name"]), ["version"] = J.L(t["version"]),
                            ["visibility"] = J.S(t["visibility"]), ["share_url"] = J.S(t["share_url"]),
                        })),
                },
            });
        }
    }

    JsonObject BotError(string op, string code, string message, string? templateId) => new()
    {
        ["type"] = "bot_error", ["op"] = op, ["code"] = code, ["message"] = message, ["template_id"] = templateId,
    };

    void OnBotTemplatePublish(Connection c, JsonObject f)
    {
        var a = c.Account;
        var templateId = J.S(f["template_id"]);
        JsonObject reply;
        lock (state.Gate)
        {
            var recipe = f["recipe"] as JsonObject ?? [];
            var name = J.S(f["name"])?.Trim();
            var existing = templateId is null ? null : state.BotTemplates.FirstOrDefault(t => J.S(t["id"]) == templateId);
            string? refused = J.B(f["from_card"]) == true ? "not_found"
                : string.IsNullOrEmpty(name) ? "bad_request"
                : templateId is not null && existing is null ? "not_found"
                : existing is not null && J.L(existing["author_id"]) != a.Id ? "forbidden" : null;
            if (refused is not null)
            {
                Reply(c, BotError("publish", refused, refused switch
                {
                    "bad_request" => "模板名字不能为空", "forbidden" => "只能更新自己发布的模板", _ => "没有这个模板或卡片",
                }, templateId));
                return;
            }
            var template = existing ?? new JsonObject { ["id"] = state.NewId("tpl"), ["version"] = 0L, ["official"] = false };
            if (existing is null) state.BotTemplates.Add(template);
            var memory = J.Strs(recipe["memory"]);
            template["name"] = name;
            template["summary"] = J.S(f["summary"]) ?? "";
            template["category"] = J.S(f["category"]) ?? "";
            template["visibility"] = J.S(f["visibility"]) == "public" ? "public" : "team";
            template["instructions"] = J.S(recipe["instructions"]) ?? "";
            template["memory"] = string.Join("\n", memory);
            template["memory_items"] = J.Arr(memory);
            template["skills"] = J.Arr(J.Strs(recipe["skills"]).Concat((recipe["skills"] as JsonArray ?? []).OfType<JsonObject>().Select(s => J.S(s["name"]) ?? "")).Where(s => s.Length > 0));
            template["integrations"] = J.Arr(J.Strs(recipe["integrations"]));
            template["routines"] = recipe["routines"]?.DeepClone() ?? new JsonArray();
            template["source_agent_id"] = J.S(f["source_agent_id"]);
            template["author_id"] = a.Id;
            template["publisher"] = a.Nickname;
            template["version"] = (J.L(template["version"]) ?? 0) + 1;
            template["share_url"] = $"{state.Options.PublicOrigin}/bot-templates/{J.S(template["id"])}";
            reply = new JsonObject
            {
                ["type"] = "bot_template_published", ["template_id"] = J.S(template["id"]), ["version"] = J.L(template["version"]),
                ["visibility"] = J.S(template["visibility"]), ["share_url"] = J.S(template["share_url"]), ["warnings"] = new JsonArray(),
            };
        }
        Reply(c, reply);
    }

    void OnBotTemplateGet(Connection c, JsonObject f)
    {
        var templateId = J.S(f["template_id"]);
        lock (state.Gate)
            Reply(c, state.BotTemplates.FirstOrDefault(t => J.S(t["id"]) == templateId) is { } t
                ? new JsonObject { ["type"] = "bot_template", ["template_id"] = templateId, ["template"] = t.DeepClone() }
                : BotError("get", "not_found", "没有这个模板", templateId));
    }

    void OnBotTemplateDelete(Connection c, JsonObject f)
    {
        var templateId = J.S(f["template_id"]);
        lock (state.Gate)
        {
            var t = state.BotTemplates.FirstOrDefault(x => J.S(x["id"]) == templateId);
            if (t is null || J.L(t["author_id"]) != c.Account.Id)
            {
                Reply(c, t is null ? BotError("delete", "not_found", "没有这个模板", templateId)
                    : BotError("delete", "forbidden", "只能删除自己发布的模板", templateId));
                return;
            }
            state.BotTemplates.Remove(t);
        }
        Reply(c, new JsonObject { ["type"] = "bot_template_deleted", ["template_id"] = templateId });
    }

    // ---- 公共技能目录与搜索 ----------------------------------------------------------

    JsonObject PublicItem(Account a, CatalogItem item) => new()
    {
        ["key"] = item.Key, ["name"] = item.Name, ["summary"] = item.Summary, ["kind"] = item.Kind, ["source"] = "registry",
        ["auth"] = item.Auth, ["category"] = item.Kind == "skill" ? "技能" : "连接", ["publisher"] = "EllaRa",
        ["review"] = "reviewed", ["installable"] = true, ["installed"] = a.Capabilities.ContainsKey(item.Key),
        ["enabled"] = a.Capabilities.TryGetValue(item.Key, out var on) && on.Enabled,
    };

    void OnCapabilityCatalog(Connection c, JsonObject f)
    {
        const int PageSize = 50;
        lock (state.Gate)
        {
            var version = "pc-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(string.Join('\n', state.PublicCatalog.Select(i => i.Key + ":" + i.Name + ":" + i.Summary)))))[..8];
            var offset = (int)Math.Clamp(J.L(f["offset"]) ?? 0, 0, state.PublicCatalog.Count);
            if (offset == 0 && J.S(f["version"]) == version)
            {
                Reply(c, new JsonObject { ["type"] = "capability_catalog", ["version"] = version, ["unchanged"] = true });
                return;
            }
            var page = state.PublicCatalog.Skip(offset).Take(PageSize).ToList();
            Reply(c, new JsonObject
            {
                ["type"] = "capability_catalog", ["version"] = version, ["total"] = state.PublicCatalog.Count, ["offset"] = offset,
                ["next"] = offset + page.Count < state.PublicCatalog.Count ? offset + page.Count : null,
                ["items"] = J.Arr(page.Select(i => (JsonNode)PublicItem(c.Account, i))),
            });
        }
    }

    void OnCapabilitySearch(Connection c, JsonObject f)
    {
        var q = J.S(f["q"])?.Trim() ?? "";
        lock (state.Gate)
        {
            var hits = state.PublicCatalog.Where(i => q.Length > 0 && (i.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || i.Summary.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            Reply(c, new JsonObject
            {
                ["type"] = "capability_search_result", ["q"] = q, ["total"] = hits.Count,
                ["items"] = J.Arr(hits.Take((int)Math.Clamp(J.L(f["limit"]) ?? 60, 1, 200)).Select(i => (JsonNode)PublicItem(c.Account, i))),
            });
        }
    }

    // ---- 群里的人 ----------------------------------------------------------------

    JsonObject GroupsFrame(Account a) => new()
    {
        ["type"] = "groups", ["groups"] = J.Arr(a.Groups.Select(g => (JsonNode)g.ToJson(a))),
        ["invites"] = J.Arr(state.Accounts.Values.SelectMany(x => x.Groups).Distinct()
            .Where(g => g.Owner is not null && g.Invited.ContainsKey(a.Id))
            .Select(g => (JsonNode)InviteJson(g, a))),
    };

    static JsonObject InviteJson(GroupRow g, Account invitee) => new()
    {
        ["group_id"] = g.Id, ["group_name"] = g.Name, ["invited_by_name"] = g.Invited[invitee.Id],
        ["text"] = $"{g.Invited[invitee.Id]} 邀请你加入群「{g.Name}」",
    };

    /// <summary>群的全部人（建群的和已加入的）都收到这条耐久事件。</summary>
    void PublishToGroup(GroupRow g, Func<Account, JsonObject> frame)
    {
        List<Account> people;
        lock (state.Gate)
            people = [g.Owner!, .. g.Humans.Keys.Select(state.AccountById).OfType<Account>()];
        foreach (var p in people) Publish(p, frame(p));
    }

    void OnGroupPeople(Connection c, string type, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var groupId = J.S(f["group_id"]);
        Account? other = null;
        GroupRow? group;
        string? error = null;
        lock (state.Gate)
        {
            group = a.Group(groupId) ?? (type == "group_invite_respond"
                ? state.Accounts.Values.SelectMany(x => x.Groups).FirstOrDefault(g => g.Id == groupId && g.Invited.ContainsKey(a.Id)) : null);
            var owner = group?.Owner ?? a;
            switch (type)
            {
                case "group_colleagues" when group is not null:
                    Reply(c, new JsonObject
                    {
                        ["type"] = "group_colleagues", ["group_id"] = group.Id, ["request_id"] = requestId,
                        ["colleagues"] = J.Arr(state.Accounts.Values.Where(x => x != a && !group.Humans.ContainsKey(x.Id) && x != group.Owner)
                            .Select(x => (JsonNode)new JsonObject
                            {
                                ["user_id"] = x.Id, ["username"] = x.Username, ["display_name"] = x.Nickname, ["department"] = "替身公司",
                            })),
                    });
                    return;
                case "group_invite" when group is not null:
                    other = AccountOf(f["user_id"], f["username"]);
                    error = owner != a ? "只有群主能邀请人" : other is null ? "没有这个人" : other == a || group.Humans.ContainsKey(other.Id) ? "已经在群里了" : null;
                    if (error is null) group.Invited[other!.Id] = a.Nickname;
                    break;
                case "group_invite_respond" when group is not null && group.Invited.Remove(a.Id):
                    if (J.B(f["accept"]) == true)
                    {
                        group.Humans[a.Id] = a.Nickname;
                        a.Groups.Add(group);
                    }
                    other = owner;
                    break;
                case "group_kick" when group is not null:
                    other = AccountOf(f["user_id"], null);
                    error = owner != a ? "只有群主能移出成员" : other is null || !group.Humans.Remove(other.Id) ? "这个人不在群里" : null;
                    if (error is null) other!.Groups.Remove(group);
                    break;
                case "group_leave" when group is not null:
                    error = owner == a ? "群主不能退群，可以删群" : null;
                    if (error is null) { group.Humans.Remove(a.Id); a.Groups.Remove(group); }
                    break;
                default:
                    error = "没有这个群或这条邀请";
                    break;
            }
            if (group is not null) group.UpdatedMs = J.NowMs;
        }
        if (error is not null)
        {
            Reply(c, GroupError(requestId, groupId, "bad_request", error));
            return;
        }
        var g = group!;
        switch (type)
        {
            case "group_invite":
                Reply(c, new JsonObject { ["type"] = "group_invited", ["request_id"] = requestId, ["group_id"] = g.Id, ["user_id"] = Uid(other!) });
                lock (state.Gate) Publish(other!, Framed("group_invite", InviteJson(g, other!)));
                break;
            case "group_invite_respond":
                var accepted = J.B(f["accept"]) == true;
                Reply(c, new JsonObject { ["type"] = "group_invite_result", ["request_id"] = requestId, ["group_id"] = g.Id, ["accepted"] = accepted });
                if (!accepted) break;
                lock (state.Gate) Publish(a, GroupsFrame(a));
                PublishToGroup(g, p => new JsonObject { ["type"] = "group_updated", ["group_id"] = g.Id, ["group"] = g.ToJson(p) });
                break;
            default:
                var gone = type == "group_kick" ? other! : a;
                Publish(gone, new JsonObject { ["type"] = "group_removed", ["group_id"] = g.Id, ["reason"] = type == "group_kick" ? "kicked" : "left" });
                PublishToGroup(g, p => new JsonObject
                {
                    ["type"] = type == "group_kick" ? "group_kicked" : "group_left", ["request_id"] = requestId,
                    ["group_id"] = g.Id, ["user_id"] = Uid(gone),
                });
                PublishToGroup(g, p => new JsonObject { ["type"] = "group_updated", ["group_id"] = g.Id, ["group"] = g.ToJson(p) });
                break;
        }
    }

    // ---- 共享空间：查人、邀请、撤回、接受、退出 ---------------------------------------

    void OnSpacePeople(Connection c, string type, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var spaceId = J.L(f["space_id"]);
        var reply = new JsonObject { ["request_id"] = requestId, ["space_id"] = spaceId };
        Account? notify = null;
        lock (state.Gate)
        {
            var space = a.Spaces.FirstOrDefault(s => s.Id == spaceId);
            switch (type)
            {
                case "space_lookup" when space is not null:
                    var q = J.S(f["q"])?.Trim() ?? "";
                    var who = state.Accounts.Values.FirstOrDefault(x => x != a && q.Length > 0
                        && (x.Username.Equals(q, StringComparison.OrdinalIgnoreCase) || x.Email.Equals(q, StringComparison.OrdinalIgnoreCase)));
                    reply["type"] = "space_lookup_result";
                    reply["user"] = who is null ? null : new JsonObject { ["id"] = Uid(who), ["name"] = who.Nickname };
                    reply["agents"] = who is null ? new JsonArray() : J.Arr(who.Agents.Select(x => (JsonNode)new JsonObject
                    {
                        ["agent_id"] = x.Id, ["name"] = x.Name,
                        ["state"] = space.AgentIds.Contains(x.Id) ? "member" : space.Invites.Values.Any(i => J.S(i["agent_id"]) == x.Id) ? "pending" : "available",
                    }));
                    break;
                case "space_invite" when space is not null && AccountOf(f["user_id"], null) is { } invitee && invitee != a:
                    var created = new List<string>();
                    var skipped = new List<string>();
                    foreach (var agentId in J.Strs(f["agent_ids"]))
                    {
                        var agent = invitee.Agent(agentId);
                        if (agent is null || space.AgentIds.Contains(agent.Id) || space.Invites.Values.Any(i => J.S(i["agent_id"]) == agent.Id))
                        { skipped.Add(agentId); continue; }
                        var inviteId = ++state.SpaceIds;
                        space.Invites[inviteId] = new JsonObject
                        {
                            ["id"] = inviteId, ["space_id"] = space.Id, ["space_name"] = space.Name, ["agent_id"] = agent.Id,
                            ["agent_name"] = agent.Name, ["invited_by"] = a.Nickname, ["mode"] = J.S(f["mode"]) ?? "r",
                            ["created_at"] = DateTimeOffset.UtcNow.ToString("O"), ["user_id"] = invitee.Id,
                        };
                        created.Add(agent.Id);
                    }
                    reply["type"] = "space_invited";
                    reply["created"] = J.Arr(created);
                    reply["skipped"] = J.Arr(skipped);
                    notify = created.Count > 0 ? invitee : null;
                    break;
                case "space_invite_revoke" when space is not null
                    && space.Invites.FirstOrDefault(p => J.S(p.Value["agent_id"]) == J.S(f["agent_id"])) is { Value: not null } pending:
                    space.Invites.Remove(pending.Key);
                    reply["type"] = "space_invite_revoked";
                    reply["agent_id"] = J.S(f["agent_id"]);
                    notify = state.AccountById(J.L(pending.Value["user_id"]) ?? 0);
                    break;
                case "space_invite_decide" when state.Accounts.Values.SelectMany(x => x.Spaces).Distinct()
                    .FirstOrDefault(s => s.Invites.TryGetValue(J.L(f["invite_id"]) ?? 0, out var i) && J.L(i["user_id"]) == a.Id) is { } invited:
                    var invite = invited.Invites[J.L(f["invite_id"])!.Value];
                    invited.Invites.Remove(J.L(invite["id"])!.Value);
                    var accept = J.B(f["accept"]) == true;
                    if (accept)
                    {
                        invited.AgentIds.Add(J.S(invite["agent_id"])!);
                        if (!a.Spaces.Contains(invited)) a.Spaces.Add(invited);
                    }
                    reply["type"] = "space_invite_decided";
                    reply["space_id"] = invited.Id;
                    reply["invite_id"] = J.L(invite["id"]);
                    reply["accept"] = accept;
                    notify = invited.Owner;
                    break;
                case "space_leave" when space is not null && space.AgentIds.Remove(J.S(f["agent_id"]) ?? ""):
                    if (space.Owner is not null && space.Owner != a && !space.AgentIds.Any(id => a.Agent(id) is not null)) a.Spaces.Remove(space);
                    reply["type"] = "space_left";
                    reply["agent_id"] = J.S(f["agent_id"]);
                    notify = space.Owner == a ? null : space.Owner;
                    break;
                default:
                    reply["type"] = "space_error";
                    reply["error"] = "没有这个空间、这个人或这条邀请";
                    break;
            }
        }
        if (J.S(reply["type"]) == "space_error") { Reply(c, reply); return; }
        Publish(a, reply);
        if (notify is null) return;
        lock (state.Gate)
        {
            var pendingFor = InvitesFor(notify);
            Publish(notify, type == "space_invite" && pendingFor.Count > 0
                ? new JsonObject { ["type"] = "space_invite_received", ["invite"] = pendingFor[^1].DeepClone(), ["invites_pending"] = pendingFor.Count }
                : new JsonObject { ["type"] = "spaces_changed" });
        }
    }

    // ---- 试听音色 ----------------------------------------------------------------

    void OnVoicePreview(Connection c, JsonObject f)
    {
        var voice = J.S(f["voice"]) ?? "standin";
        var requestId = J.S(f["request_id"]);
        if (voice != "standin")
        {
            Reply(c, new JsonObject { ["type"] = "call_error", ["request_id"] = requestId, ["code"] = "bad_voice", ["message"] = $"没有这个音色：{voice}" });
            return;
        }
        const int Rate = 24000;
        var pcm = new byte[Rate / 2 * 2];   // 半秒 440Hz 的正弦音
        for (var i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 440 * i / Rate) * 8000));
        Reply(c, new JsonObject
        {
            ["type"] = "call_voice_sample", ["request_id"] = requestId, ["voice"] = voice, ["rate"] = Rate,
            ["audio"] = Convert.ToBase64String(pcm),
        });
    }
}
