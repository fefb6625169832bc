// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：聊天之外的控制帧——工作区浏览（读启动时给的目录）、智能体资产、能力（技能）的装/卸、
// Bot 模板与导入、共享空间（结构化帧和 space_api 隧道）、语音输入与语音通话的应答。

using System.Text;
using System.Text.Json.Nodes;

namespace EllaRa.StandIn;

internal sealed partial class Hub
{
    readonly Dictionary<string, long> _voiceBytes = new(StringComparer.Ordinal);
    readonly Dictionary<string, (string AgentId, long StartedMs)> _calls = new(StringComparer.Ordinal);

    // ---- 工作区：workspace_list / workspace_read -----------------------------------

    /// <summary>把客户端给的相对路径解析到工作区目录里；越界或没有工作区时返回 null。</summary>
    string? WorkspacePath(string? relative, out string normalized)
    {
        normalized = string.Join('/', (relative ?? "").Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => p is not "." and not ".."));
        if (state.Options.WorkspaceFolder is not { } root) return null;
        root = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(root, normalized));
        return full == root || full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? full : null;
    }

    JsonObject WorkspaceError(string? agentId, string path, string code, string error) => new()
    {
        ["type"] = "workspace_error", ["agent_id"] = agentId, ["path"] = path, ["code"] = code, ["error"] = error,
    };

    bool KnownAgent(Connection c, string? agentId)
    {
        lock (state.Gate) return c.Account.Agent(agentId) is not null;
    }

    void OnWorkspaceList(Connection c, JsonObject f)
    {
        var agentId = J.S(f["agent_id"]);
        var dir = WorkspacePath(J.S(f["path"]), out var path);
        if (!KnownAgent(c, agentId)) { Reply(c, WorkspaceError(agentId, path, "not_found", "没有这个智能体")); return; }
        if (dir is null || !Directory.Exists(dir))
        {
            Reply(c, WorkspaceError(agentId, path, dir is null && state.Options.WorkspaceFolder is null ? "unavailable" : "not_found",
                state.Options.WorkspaceFolder is null ? "这个替身服务器没有配置工作区目录" : "目录不存在"));
            return;
        }
        var entries = new JsonArray();
        long totalBytes = 0;
        var totalFiles = 0;
        foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal).Take(500))
        {
            var entry = new JsonObject
            {
                ["name"] = info.Name, ["modified"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                ["hidden"] = info.Name.StartsWith('.'),
            };
            if (info.LinkTarget is { } target) { entry["kind"] = "symlink"; entry["link_target"] = target; }
            else if (info is DirectoryInfo sub)
            {
                entry["kind"] = "dir";
                entry["children"] = sub.EnumerateFileSystemInfos().Count();
            }
            else
            {
                var size = ((FileInfo)info).Length;
                entry["kind"] = "file";
                entry["size"] = size;
                totalBytes += size;
                totalFiles++;
            }
            entries.Add(entry);
        }
        Reply(c, new JsonObject
        {
            ["type"] = "workspace_listing", ["agent_id"] = agentId, ["path"] = path, ["entries"] = entries,
            ["truncated"] = entries.Count >= 500, ["total_bytes"] = totalBytes, ["total_files"] = totalFiles,
        });
    }

    void OnWorkspaceRead(Connection c, JsonObject f)
    {
        const int Limit = 1024 * 1024;
        var agentId = J.S(f["agent_id"]);
        var file = WorkspacePath(J.S(f["path"]), out var path);
        if (!KnownAgent(c, agentId)) { Reply(c, WorkspaceError(agentId, path, "not_found", "没有这个智能体")); return; }
        if (file is null || !File.Exists(file))
        {
            Reply(c, WorkspaceError(agentId, path, "not_found", "文件不存在"));
            return;
        }
        var info = new FileInfo(file);
        var frame = new JsonObject
        {
            ["type"] = "workspace_file", ["agent_id"] = agentId, ["path"] = path, ["name"] = info.Name,
            ["bytes"] = info.Length, ["modified"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
        };
        if (info.Length > Limit) { frame["kind"] = "too_large"; Reply(c, frame); return; }
        var data = File.ReadAllBytes(file);
        if (J.ImageType(data) is { } mime)
        {
            frame["kind"] = "image";
            frame["mime"] = mime;
            frame["data"] = Convert.ToBase64String(data);
            frame["encoding"] = "base64";
        }
        else if (!data.Contains((byte)0) && TryUtf8(data) is { } text)
        {
            frame["kind"] = "text";
            frame["mime"] = "text/plain";
            frame["text"] = text;
        }
        else
        {
            frame["kind"] = "binary";
            frame["mime"] = "application/octet-stream";
        }
        Reply(c, frame);
    }

    static string? TryUtf8(byte[] data)
    {
        try { return new UTF8Encoding(false, true).GetString(data); }
        catch (DecoderFallbackException) { return null; }
    }

    void OnAgentAssets(Connection c, JsonObject f)
    {
        var agentId = J.S(f["agent_id"]);
        var root = WorkspacePath("", out _);
        var files = root is not null && Directory.Exists(root)
            ? new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).ToList() : [];
        Reply(c, new JsonObject
        {
            ["type"] = "agent_assets", ["agent_id"] = agentId,
            ["workspace"] = new JsonObject { ["files"] = files.Count, ["bytes"] = files.Sum(x => x.Length) },
            ["sites"] = new JsonArray(), ["repos"] = new JsonArray(), ["shared"] = new JsonObject { ["files"] = 0 },
        });
    }

    // ---- 能力（技能）---------------------------------------------------------------

    JsonObject CapabilitiesFrame(Account a, string type, string? key)
    {
        lock (state.Gate)
        {
            var frame = new JsonObject
            {
                ["type"] = type,
                ["catalog"] = J.Arr(state.Catalog.Select(item => (JsonNode)new JsonObject
                {
                    ["key"] = item.Key, ["name"] = item.Name, ["summary"] = item.Summary, ["kind"] = item.Kind,
                    ["source"] = "admin", ["auth"] = item.Auth, ["installable"] = true,
                    ["installed"] = a.Capabilities.ContainsKey(item.Key),
                    ["enabled"] = a.Capabilities.TryGetValue(item.Key, out var on) && on.Enabled,
                })),
                ["capabilities"] = J.Arr(a.Capabilities.Select(p => (JsonNode)new JsonObject
                {
                    ["key"] = p.Key, ["enabled"] = p.Value.Enabled, ["inputs_set"] = J.Arr(p.Value.InputsSet),
                })),
                ["requests"] = new JsonArray(),
            };
            if (key is not null) frame["key"] = key;
            return frame;
        }
    }

    void OnCapabilitySet(Connection c, JsonObject f)
    {
        var a = c.Account;
        var key = J.S(f["key"]);
        lock (state.Gate)
        {
            if (key is null || !state.Catalog.Any(i => i.Key == key))
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "capability_error", ["op"] = "set", ["key"] = key, ["error"] = $"没有这个能力：{key}",
                });
                return;
            }
            var inputs = (f["config"]?["inputs"] as JsonObject)?.Select(p => p.Key).ToList() ?? [];
            var keep = a.Capabilities.TryGetValue(key, out var old) && J.B(f["config"]?["clear_credentials"]) != true
                ? old.InputsSet : [];
            a.Capabilities[key] = new Installation(J.B(f["enabled"]) ?? true, keep.Union(inputs).ToList());
        }
        Publish(a, CapabilitiesFrame(a, "capability_updated", key));
    }

    void OnCapabilityRemove(Connection c, JsonObject f)
    {
        var a = c.Account;
        var key = J.S(f["key"]);
        bool removed;
        lock (state.Gate) removed = key is not null && a.Capabilities.Remove(key);
        if (!removed)
        {
            Reply(c, new JsonObject { ["type"] = "capability_error", ["op"] = "remove", ["key"] = key, ["error"] = "这个能力没有装" });
            return;
        }
        Publish(a, CapabilitiesFrame(a, "capability_removed", key));
    }

    // ---- Bot 模板 ----------------------------------------------------------------

    string TemplatesVersion()
    {
        lock (state.Gate)
            return "v" + string.Join('.', state.BotTemplates.Select(t => J.L(t["version"]) ?? 0)) + "-" + state.BotTemplates.Count;
    }

    void OnBotTemplates(Connection c, JsonObject f)
    {
        var version = TemplatesVersion();
        if (J.S(f["version"]) == version)
        {
            Reply(c, new JsonObject { ["type"] = "bot_templates", ["version"] = version, ["unchanged"] = true });
            return;
        }
        lock (state.Gate)
            Reply(c, new JsonObject
            {
                ["type"] = "bot_templates", ["version"] = version,
                ["templates"] = J.Arr(state.BotTemplates.Select(t => (JsonNode)t.DeepClone())),
            });
    }

    void OnBotImport(Connection c, JsonObject f)
    {
        var a = c.Account;
        var templateId = J.S(f["template_id"]);
        AgentRow agent;
        JsonObject template;
        lock (state.Gate)
        {
            var found = state.BotTemplates.FirstOrDefault(t => J.S(t["id"]) == templateId);
            var expected = J.L(f["expected_version"]) ?? 0;
            string? code = found is null ? "not_found"
                : expected > 0 && expected != (J.L(found["version"]) ?? 0) ? "version_changed"
                : a.Agents.Count >= state.Options.MaxAgents ? "limit" : null;
            if (code is not null)
            {
                Reply(c, new JsonObject
                {
                    ["type"] = "bot_error", ["op"] = "import", ["code"] = code, ["template_id"] = templateId,
                    ["message"] = code switch
                    {
                        "not_found" => "没有这个模板", "version_changed" => "模板已更新，请刷新后再导入",
                        _ => $"最多 {state.Options.MaxAgents} 个智能体",
                    },
                });
                return;
            }
            template = found!;
            agent = state.CreateAgent(a, J.S(f["name"])?.Trim() is { Length: > 0 } n ? n : J.S(template["name"]) ?? "模板助手");
            agent.Description = J.S(template["summary"]) ?? "";
            agent.SelfCreated = true;
            foreach (var r in (template["routines"] as JsonArray ?? []).OfType<JsonObject>())   // 导入后例行任务先停着
                agent.Routines.Add(NewRoutine(state, J.S(r["name"]) ?? "例行任务", J.S(r["cron"]) ?? "", J.S(r["description"]) ?? J.S(r["name"]) ?? ""));
        }
        Publish(a, AgentsFrame(a, "agent_created", agent));
        Reply(c, new JsonObject
        {
            ["type"] = "bot_imported", ["template_id"] = templateId, ["template_name"] = J.S(template["name"]),
            ["agent"] = new JsonObject { ["id"] = agent.Id, ["name"] = agent.Name },
            ["applied"] = new JsonObject
            {
                ["instructions"] = !string.IsNullOrEmpty(J.S(template["instructions"])),
                ["memory"] = f["memory_items"] is JsonArray { Count: > 0 } || !string.IsNullOrEmpty(J.S(template["memory"])),
                ["skills_ready"] = new JsonArray(), ["skills_missing"] = template["skills"]?.DeepClone() ?? new JsonArray(),
                ["integrations"] = template["integrations"]?.DeepClone() ?? new JsonArray(),
                ["routines"] = J.Arr((template["routines"] as JsonArray ?? []).OfType<JsonObject>().Select(r => (JsonNode)new JsonObject
                {
                    ["name"] = J.S(r["name"]), ["cron"] = J.S(r["cron"]), ["ok"] = true, ["enabled"] = false,
                })),
                ["routines_paused"] = true, ["errors"] = new JsonArray(), ["template_version"] = J.L(template["version"]) ?? 0,
            },
        });
    }

    // ---- 共享空间 ----------------------------------------------------------------

    JsonObject SpaceJson(Account a, SpaceRow s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name, ["purpose"] = s.Purpose, ["kind"] = "custom", ["role"] = "owner",
        ["status"] = "active", ["can_rename"] = true, ["can_delete"] = true, ["can_add_own"] = true, ["can_invite"] = false,
        ["members"] = J.Arr(s.AgentIds.Select(id => (JsonNode)new JsonObject
        {
            ["agent_id"] = id, ["name"] = a.Agent(id)?.Name ?? id, ["mine"] = true, ["shared"] = true, ["mode"] = "rw",
            ["can_remove"] = true,
            ["owners"] = new JsonArray(new JsonObject { ["id"] = a.Id.ToString(), ["name"] = a.Nickname }),
        })),
        ["pending"] = J.Arr(s.Invites.Values.Select(i => (JsonNode)new JsonObject
        {
            ["agent_id"] = J.S(i["agent_id"]), ["name"] = J.S(i["agent_name"]),
            ["owner_name"] = state.AccountById(J.L(i["user_id"]) ?? 0)?.Nickname ?? "",
        })),
        ["sync"] = new JsonObject { ["ok"] = true, ["at"] = DateTimeOffset.FromUnixTimeMilliseconds(s.CreatedMs).ToString("O") },
    };

    JsonObject SpacesFrame(Account a)
    {
        lock (state.Gate)
            return new JsonObject
            {
                ["type"] = "spaces", ["spaces"] = J.Arr(a.Spaces.Select(s => (JsonNode)SpaceJson(a, s))),
                ["my_agents"] = J.Arr(a.Agents.Select(x => (JsonNode)new JsonObject
                {
                    ["agent_id"] = x.Id, ["name"] = x.Name,
                    ["shared"] = a.Spaces.Any(s => s.AgentIds.Contains(x.Id)),
                    ["space_ids"] = new JsonArray(a.Spaces.Where(s => s.AgentIds.Contains(x.Id)).Select(s => (JsonNode?)s.Id).ToArray()),
                })),
                ["invites"] = J.Arr(InvitesFor(a).Select(i => i.DeepClone())), ["invites_pending"] = InvitesFor(a).Count,
            };
    }

    /// <summary>别人邀请这个账号的智能体进空间、还没答复的邀请。</summary>
    List<JsonObject> InvitesFor(Account a) => state.Accounts.Values.SelectMany(x => x.Spaces).Distinct()
        .SelectMany(s => s.Invites.Values).Where(i => J.L(i["user_id"]) == a.Id).ToList();

    /// <summary>建空间：名字非空、成员都是自己的智能体。成功返回空间，否则返回错误文案。</summary>
    (SpaceRow? Space, string? Error) CreateSpace(Account a, string? name, List<string> agentIds, string? purpose)
    {
        lock (state.Gate)
        {
            if (string.IsNullOrWhiteSpace(name)) return (null, "空间名字不能为空");
            if (agentIds.FirstOrDefault(id => a.Agent(id) is null) is { } bad) return (null, $"没有这个智能体：{bad}");
            var space = new SpaceRow
            {
                Id = ++state.SpaceIds, Name = name.Trim(), Purpose = purpose ?? "",
                AgentIds = agentIds, CreatedMs = J.NowMs, Owner = a,
            };
            a.Spaces.Add(space);
            return (space, null);
        }
    }

    void OnSpaceCreate(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var (space, error) = CreateSpace(a, J.S(f["name"]), J.Strs(f["agent_ids"]), J.S(f["purpose"]));
        if (space is null)
        {
            Reply(c, new JsonObject { ["type"] = "space_error", ["request_id"] = requestId, ["error"] = error });
            return;
        }
        lock (state.Gate)
            Publish(a, new JsonObject { ["type"] = "space_created", ["request_id"] = requestId, ["space"] = SpaceJson(a, space) });
    }

    void OnSpaceUpdate(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        lock (state.Gate)
        {
            var space = a.Spaces.FirstOrDefault(s => s.Id == J.L(f["space_id"]));
            if (space is null)
            {
                Reply(c, new JsonObject { ["type"] = "space_error", ["request_id"] = requestId, ["error"] = "没有这个空间" });
                return;
            }
            if (J.S(f["name"]) is { Length: > 0 } name) space.Name = name;
            if (J.S(f["purpose"]) is { } purpose) space.Purpose = purpose;
            space.AgentIds = space.AgentIds.Union(J.Strs(f["add"]).Where(id => a.Agent(id) is not null))
                .Except(J.Strs(f["remove"])).ToList();
            Publish(a, new JsonObject { ["type"] = "space_updated", ["request_id"] = requestId, ["space"] = SpaceJson(a, space) });
        }
    }

    void OnSpaceDelete(Connection c, JsonObject f)
    {
        var a = c.Account;
        var requestId = J.S(f["request_id"]);
        var id = J.L(f["space_id"]);
        bool removed;
        lock (state.Gate) removed = a.Spaces.RemoveAll(s => s.Id == id) > 0;
        Publish(a, removed
            ? new JsonObject { ["type"] = "space_deleted", ["request_id"] = requestId, ["space_id"] = id }
            : new JsonObject { ["type"] = "space_error", ["request_id"] = requestId, ["space_id"] = id, ["error"] = "没有这个空间" });
    }

    /// <summary>space_api 隧道：把几条共享空间的网页 API 在内存里答掉，其余回 404。</summary>
    void OnSpaceApi(Connection c, JsonObject f)
    {
        var a = c.Account;
        var method = (J.S(f["method"]) ?? "GET").ToUpperInvariant();
        var path = (J.S(f["path"]) ?? "").Split('?')[0].TrimEnd('/');
        var body = f["body"] as JsonObject ?? [];
        const string Root = "/api/admin/shared-workspaces";
        (int Status, JsonNode Data) result;
        lock (state.Gate)
        {
            var tail = path.StartsWith(Root, StringComparison.Ordinal) ? path[Root.Length..].Trim('/') : null;
            var parts = tail?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];
            var space = parts.Length > 0 && long.TryParse(parts[0], out var sid) ? a.Spaces.FirstOrDefault(s => s.Id == sid) : null;
            JsonObject Share(SpaceRow s) => new()
            {
                ["id"] = s.Id, ["node_id"] = 0, ["name"] = s.Name, ["display_name"] = s.Name, ["members"] = J.Arr(s.AgentIds),
            };
            result = (method, tail, parts.Length) switch
            {
                ("GET", "", _) => (200, new JsonObject
                {
                    ["shares"] = J.Arr(a.Spaces.Select(s => (JsonNode)Share(s))),
                    ["agents"] = J.Arr(a.Agents.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name })),
                    ["boxAgents"] = new JsonArray(), ["nodeIsBox"] = false, ["nodes"] = new JsonArray(),
                }),
                ("GET", "invite-directory", _) => (200, new JsonObject { ["people"] = Directory(a, J.S(f["query"]?["q"]) ?? J.S(f["query"]?["query"]) ?? "",
                    a.Spaces.FirstOrDefault(s => s.Id == J.L(f["query"]?["share_id"]))) }),
                ("POST", "", _) => CreateSpace(a, J.S(body["name"]), J.Strs(body["agent_ids"] ?? body["members"]), J.S(body["purpose"])) switch
                {
                    ({ } s, _) => (200, Share(s)),
                    (_, var error) => (400, new JsonObject { ["error"] = error }),
                },
                ("PATCH", _, 1) when space is not null => Rename(space),
                ("POST", _, 2) when space is not null && parts[1] == "destroy" => (a.Spaces.Remove(space) ? 200 : 404, new JsonObject { ["ok"] = true }),
                ("GET", _, 2) when space is not null && parts[1] == "inspect" => (200, Share(space)),
                _ => (404, new JsonObject { ["error"] = $"替身服务器没有 {method} {path}" }),
            };
            // 通讯录：替身上的其他账号（按 q 过滤用户名/昵称/邮箱），带上他们的智能体；给了 share_id 时标出已在/待定。
            JsonArray Directory(Account me, string q, SpaceRow? share) => J.Arr(state.Accounts.Values
                .Where(x => x != me && (q.Length == 0 || x.Username.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || x.Nickname.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Email.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id, ["username"] = x.Username, ["name"] = x.Nickname, ["email"] = x.Email,
                    ["agents"] = J.Arr(x.Agents.Select(g => (JsonNode)new JsonObject
                    {
                        ["agent_id"] = g.Id, ["name"] = g.Name, ["title"] = g.Title,
                        ["state"] = share?.AgentIds.Contains(g.Id) == true ? "member"
                            : share?.Invites.Values.Any(i => J.S(i["agent_id"]) == g.Id) == true ? "pending" : "available",
                        ["owners"] = new JsonArray(new JsonObject { ["id"] = x.Id, ["name"] = x.Nickname }),
                    })),
                }));
            (int, JsonNode) Rename(SpaceRow s)
            {
                if (J.S(body["name"]) is { Length: > 0 } n) s.Name = n;
                return (200, Share(s));
            }
        }
        Reply(c, new JsonObject
        {
            ["type"] = "space_api_result", ["request_id"] = J.S(f["request_id"]), ["status"] = result.Status,
            ["ok"] = result.Status is >= 200 and < 300, ["data"] = result.Data,
        });
    }

    // ---- 语音输入与语音通话 --------------------------------------------------------

    void OnVoice(Connection c, string type, JsonObject f)
    {
        var requestId = J.S(f["request_id"]) ?? "";
        JsonObject reply;
        lock (_voiceBytes)
        {
            var known = _voiceBytes.TryGetValue(requestId, out var bytes);
            if (type == "voice_start")
            {
                _voiceBytes[requestId] = 0;
                reply = new JsonObject { ["type"] = "voice_ready", ["request_id"] = requestId, ["sample_rate"] = 16000 };
            }
            else if (!known)
                reply = new JsonObject { ["type"] = "voice_error", ["request_id"] = requestId, ["code"] = "not_started", ["message"] = "没有这次录音" };
            else if (type == "voice_audio")
            {
                var chunk = J.S(f["audio"]) is { } b64 ? Convert.FromBase64String(b64).LongLength : 0;
                _voiceBytes[requestId] = bytes + chunk;
                reply = new JsonObject
                {
                    ["type"] = "voice_result", ["request_id"] = requestId, ["final"] = false,
                    ["text"] = $"（已收到 {(bytes + chunk) / 32000.0:0.0} 秒语音）",
                };
            }
            else
            {
                _voiceBytes.Remove(requestId);
                reply = type == "voice_cancel"
                    ? new JsonObject { ["type"] = "voice_cancelled", ["request_id"] = requestId }
                    : new JsonObject
                    {
                        ["type"] = "voice_result", ["request_id"] = requestId, ["final"] = true, ["origin"] = "asr",
                        ["text"] = $"（语音 {bytes / 32000.0:0.0} 秒，{bytes} 字节）",
                    };
            }
        }
        Reply(c, reply);
    }

    void OnCall(Connection c, string type, JsonObject f)
    {
        var callId = J.S(f["call_id"]) ?? "";
        JsonObject reply;
        lock (_calls)
        {
            var live = _calls.TryGetValue(callId, out var call);
            if (type == "call_start")
            {
                var agentId = J.S(f["agent_id"]);
                if (!KnownAgent(c, agentId))
                {
                    Reply(c, new JsonObject { ["type"] = "call_error", ["call_id"] = callId, ["code"] = "agent_not_found", ["message"] = "没有这个智能体" });
                    return;
                }
                _calls[callId] = (agentId!, J.NowMs);
                reply = new JsonObject
                {
                    ["type"] = "call_state", ["call_id"] = callId, ["agent_id"] = agentId, ["state"] = "live",
                    ["max_ms"] = 600_000, ["voice"] = J.S(f["voice"]) ?? "standin",
                };
            }
            else if (!live)
                reply = new JsonObject { ["type"] = "call_error", ["call_id"] = callId, ["code"] = "no_call", ["message"] = "没有这通电话" };
            else
                reply = type switch
                {
                    // 回声：把对方的声音原样送回去，当作智能体在说话。
                    "call_audio" => new JsonObject
                    {
                        ["type"] = "call_audio", ["call_id"] = callId, ["agent_id"] = call.AgentId, ["role"] = "assistant",
                        ["audio"] = J.S(f["audio"]),
                    },
                    "call_text" => new JsonObject
                    {
                        ["type"] = "call_transcript", ["call_id"] = callId, ["agent_id"] = call.AgentId, ["role"] = "assistant",
                        ["text"] = "echo: " + J.S(f["text"]),
                    },
                    "call_voice" => new JsonObject
                    {
                        ["type"] = "call_state", ["call_id"] = callId, ["agent_id"] = call.AgentId, ["state"] = "live",
                        ["voice"] = J.S(f["voice"]),
                    },
                    _ => EndCall(callId, call),
                };
        }
        Reply(c, reply);
    }

    JsonObject EndCall(string callId, (string AgentId, long StartedMs) call)
    {
        _calls.Remove(callId);
        return new JsonObject
        {
            ["type"] = "call_state", ["call_id"] = callId, ["agent_id"] = call.AgentId, ["state"] = "ended",
            ["reason"] = "hangup", ["duration_ms"] = J.NowMs - call.StartedMs,
        };
    }
}
