/*
 * Holds the state of a wizard that creates or edits a shared workspace: participants with roles,
 * an optional overall leader, groups, per-group extra observers and box members. Participants live
 * in an ordered list plus a role dictionary that SetRoleRaw keeps in step, and role changes
 * cascade into groups and extras. Create starts empty at step 1, and Edit seeds the state from an
 * existing share at step 2. Validate and ValidateStepOne check name and purpose lengths.
 * BuildPayload filters the state into the JSON object for the transport layer, and Summary renders
 * the same state as text runs for the user.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>创建/修改协作空间向导的纯领域模型。</summary>
public sealed class SharedWorkspaceEditor
{
    /// <summary>
    /// Keeps participants in insertion order, while _roles maps each one to its role string; each
    /// id in _order has a key in _roles, so the role lookups below can index _roles directly.
    /// </summary>
    private readonly List<string> _order = [];
    /// <summary>
    /// Ordinal comparison makes agent ids case-sensitive, so "A" and "a" are two participants.
    /// </summary>
    private readonly Dictionary<string, string> _roles = new(StringComparer.Ordinal);

    /// <summary>创建 / 修改</summary>
    public string Mode { get; private init; } = "create";
    public long? ShareId { get; private init; }
    /// <summary>当前总负责人 agent id；不设总负责人时为 null。</summary>
    public string? Leader { get; private set; }
    public string DisplayName { get; set; } = "";
    public string Purpose { get; set; } = "";
    public List<WebShareGroup> Groups { get; } = [];
    public List<WebShareExtra> Extras { get; } = [];
    public List<WebBoxMember> BoxMembers { get; } = [];
    /// <summary>向导当前步骤（从 1 开始）。</summary>
    public int Step { get; set; } = 1;
    /// <summary>「加入成员」搜索框的输入。</summary>
    public string AddQuery { get; set; } = "";
    /// <summary>
    /// Only the exact string "create" counts as create mode; Edit sets "edit".
    /// </summary>
    public bool IsCreate => Mode == "create";
    /// <summary>
    /// Set only by Edit; it hides the advanced settings in ShowsAdvanced and makes BuildPayload
    /// stop after the basic fields.
    /// </summary>
    public bool Collaborator { get; private init; }

    public static SharedWorkspaceEditor Create()
    {
        return new SharedWorkspaceEditor { Mode = "create", Step = 1 };
    }

    /// <summary>
    /// Falls back to Name when DisplayName is null or empty. Members are applied before oneway
    /// entries, so an agent listed in both keeps its members position but ends with the oneway
    /// role.
    /// </summary>
    public static SharedWorkspaceEditor Edit(WebShare share)
    {
        var editor = new SharedWorkspaceEditor
        {
            Mode = "edit",
            ShareId = share.Id,
            DisplayName = string.IsNullOrEmpty(share.DisplayName) ? share.Name : share.DisplayName,
            Purpose = share.Purpose ?? "",
            Step = 2,
            Collaborator = share.IsCollaborator,
        };
        // Assigned directly rather than through SetRole, so the leader is not added to the
        // participants and its groups and extras are not pruned; if it is absent from _roles,
        // OrderedParticipants ignores it.
        editor.Leader = share.Leader;
        foreach (var member in share.Members)
        {
            editor.SetRoleRaw(member, "member");
        }
        foreach (var oneway in share.Oneway)
        {
            // A oneway mode of "rw" becomes legacy-rw; any other mode becomes observer.
            editor.SetRoleRaw(oneway.Agent, oneway.Mode == "rw" ? "legacy-rw" : "observer");
        }
        editor.Groups.AddRange(share.Groups);
        editor.Extras.AddRange(share.Extras);
        editor.BoxMembers.AddRange(share.BoxMembers);
        return editor;
    }

    /// <summary>
    /// Returns a copy, so callers cannot reorder or change the internal list.
    /// </summary>
    public IReadOnlyList<string> Participants => [.. _order];

    /// <summary>agent 在当前选集内的身份；不在选集内返回 null。</summary>
    public string? RoleOf(string agentId)
    {
        return _roles.TryGetValue(agentId, out var role) ? role : null;
    }

    /// <summary>身份的稳定取值：leader / member / observer / legacy-rw，非选集成员读作 member。</summary>
    public string RoleValue(string agentId)
    {
        // The leader check comes first because SetRole stores the leader's role as "member";
        // without it the leader would read as member.
        return Leader == agentId ? "leader" : (RoleOf(agentId) ?? "member");
    }

    /// <summary>总负责人排首位的选集顺序。</summary>
    public IReadOnlyList<string> OrderedParticipants
    {
        get
        {
            var leader = Leader;
            // With _order [a, b, c] and Leader c this yields [c, a, b]; a leader outside the
            // selection leaves the plain order.
            if (leader is null || !_roles.ContainsKey(leader))
            {
                return [.. _order];
            }
            var ordered = new List<string> { leader };
            ordered.AddRange(_order.Where(agent => agent != leader));
            return ordered;
        }
    }

    /// <summary>
    /// These lists follow _order. MemberIds includes the overall leader, because its stored role is
    /// "member".
    /// </summary>
    public IReadOnlyList<string> MemberIds => _order.Where(agent => _roles[agent] == "member").ToList();
    public IReadOnlyList<string> ObserverIds => _order.Where(agent => _roles[agent] == "observer").ToList();
    public IReadOnlyList<string> LegacyObserverIds => _order.Where(agent => _roles[agent] == "legacy-rw").ToList();
    public bool Has(string agentId) => _roles.ContainsKey(agentId);

    /// <summary>
    /// A new id is appended; an existing id keeps its position and only its role is overwritten.
    /// </summary>
    private void SetRoleRaw(string agentId, string role)
    {
        if (!_roles.ContainsKey(agentId))
        {
            _order.Add(agentId);
        }
        _roles[agentId] = role;
    }

    /// <summary>将 agent 移出所有小组；空组移除，组长被移出则卸任。</summary>
    private void DropFromGroups(string agentId)
    {
        // Walks backwards so RemoveAt does not shift groups that have not been visited yet. A
        // group that loses its last member is deleted; otherwise it is replaced by a copy without
        // the agent, and it loses its leader if that was the agent.
        for (var index = Groups.Count - 1; index >= 0; index--)
        {
            var group = Groups[index];
            var members = group.Members.Where(member => member != agentId).ToList();
            if (members.Count == 0)
            {
                Groups.RemoveAt(index);
            }
            else
            {
                Groups[index] = group with { Members = members, Leader = group.Leader == agentId ? null : group.Leader };
            }
        }
    }

    /// <summary>设置身份；设「总负责人」时原总负责人降级为成员。</summary>
    public void SetRole(string agentId, string role)
    {
        // The new leader is stored as "member" so it still counts in MemberIds; RoleValue reports
        // it as leader. It leaves every extra and every group, because the overall leader stands
        // outside groups.
        if (role == "leader")
        {
            SetRoleRaw(agentId, "member");
            // The old leader is set back to member only if it is still a participant.
            if (Leader is { } old && old != agentId && _roles.ContainsKey(old))
            {
                _roles[old] = "member";
            }
            Leader = agentId;
            Extras.RemoveAll(extra => extra.Agent == agentId);
            DropFromGroups(agentId);
            return;
        }
        // Any other role clears the leadership if this agent held it and drops its extras, even
        // when the new role is member. Only members stay in groups; observers and legacy-rw agents
        // leave them all.
        SetRoleRaw(agentId, role);
        if (Leader == agentId)
        {
            Leader = null;
        }
        Extras.RemoveAll(extra => extra.Agent == agentId);
        if (role != "member")
        {
            DropFromGroups(agentId);
        }
    }

    /// <summary>
    /// A duplicate add is ignored and leaves the search text as it is; a successful add clears it.
    /// </summary>
    public void AddParticipant(string agentId)
    {
        if (_roles.ContainsKey(agentId))
        {
            return;
        }
        SetRoleRaw(agentId, "member");
        AddQuery = "";
    }

    /// <summary>
    /// The leader, extras and group cleanup runs even when the agent was not a participant.
    /// </summary>
    public void RemoveParticipant(string agentId)
    {
        if (_roles.Remove(agentId))
        {
            _order.Remove(agentId);
        }
        if (Leader == agentId)
        {
            Leader = null;
        }
        Extras.RemoveAll(extra => extra.Agent == agentId);
        DropFromGroups(agentId);
    }

    /// <summary>添加盒子成员；加入即为 rw 写者。</summary>
    public void AddBoxMember(long nodeId, string agentId)
    {
        // Box members are unique by the (NodeId, AgentId) pair, so one agent may be added under
        // several nodes.
        if (BoxMembers.Any(member => member.NodeId == nodeId && member.AgentId == agentId))
        {
            return;
        }
        BoxMembers.Add(new WebBoxMember(nodeId, agentId, "rw"));
    }

    public void RemoveBoxMember(WebBoxMember target)
    {
        BoxMembers.RemoveAll(member => member.NodeId == target.NodeId && member.AgentId == target.AgentId);
    }

    public void SetBoxMemberMode(WebBoxMember target, string mode)
    {
        // Matches by the same pair and replaces the record with a copy; an unknown pair does
        // nothing.
        var index = BoxMembers.FindIndex(member => member.NodeId == target.NodeId && member.AgentId == target.AgentId);
        if (index >= 0)
        {
            BoxMembers[index] = BoxMembers[index] with { Mode = mode };
        }
    }

    /// <summary>小组名校验：长度、非法字符、保留名与重名。</summary>
    public static string? GroupNameError(string name, IReadOnlyList<WebShareGroup> groups)
    {
        // All checks use the trimmed name, so "  ab  " counts as 2 characters and is compared with
        // existing names as "ab".
        var trimmed = name.Trim();
        if (trimmed.Length is < 1 or > 20)
        {
            return "小组名称需为 1-20 个字符";
        }
        // The first failing check decides which message is returned; null means the name is
        // acceptable.
        if (trimmed.Contains('/') || trimmed.Contains('\\') || trimmed.StartsWith('.'))
        {
            return "小组名称不能包含 / 或 \\, 也不能以 . 开头";
        }
        if (trimmed is "项目标准" or "skills" or "项目说明.md")
        {
            return "小组名称不能使用「" + trimmed + "」";
        }
        if (groups.Any(group => group.Name == trimmed))
        {
            return "小组名称不能重复";
        }
        return null;
    }

    public string? AddGroup(string name)
    {
        var error = GroupNameError(name, Groups);
        if (error is not null)
        {
            return error;
        }
        // Stores the trimmed name with no leader and no members.
        Groups.Add(new WebShareGroup(name.Trim(), null, []));
        return null;
    }

    public void RemoveGroup(string name)
    {
        Groups.RemoveAll(group => group.Name == name);
        // Extras that point at the removed group are dropped too, so none refers to a missing
        // group.
        Extras.RemoveAll(extra => extra.Group == name);
    }

    private void UpdateGroup(string name, Func<WebShareGroup, WebShareGroup> change)
    {
        // Only the first group with the name is changed; an unknown name does nothing.
        var index = Groups.FindIndex(group => group.Name == name);
        if (index >= 0)
        {
            Groups[index] = change(Groups[index]);
        }
    }

    public void AddGroupMember(string name, string agentId)
    {
        // Appends without checking for duplicates or other groups; AvailableForGroup is what
        // limits the choices offered.
        UpdateGroup(name, group => group with { Members = [.. group.Members, agentId] });
    }

    public void RemoveGroupMember(string name, string agentId)
    {
        UpdateGroup(name, group => group with
        {
            Members = group.Members.Where(member => member != agentId).ToList(),
            Leader = group.Leader == agentId ? null : group.Leader,
        });
    }

    public void SetGroupLeader(string name, string agentId)
    {
        // A null or empty id clears the group leader; the id is not checked against the group's
        // members.
        UpdateGroup(name, group => group with { Leader = string.IsNullOrEmpty(agentId) ? null : agentId });
    }

    /// <summary>可加入某小组的成员：非总负责人、不属于其它小组且尚未在本组（成员至多一组）。</summary>
    public IReadOnlyList<string> AvailableForGroup(string name)
    {
        var group = Groups.FirstOrDefault(item => item.Name == name);
        // MemberIds includes the overall leader, hence its explicit exclusion. Example: members a,
        // b, c; b is in group X; a is already in group Y; then AvailableForGroup("Y") returns only
        // c.
        return MemberIds
            .Where(agent => agent != Leader && !Groups.Any(item => item.Name != name && item.Members.Contains(agent)))
            .Where(agent => group is null || !group.Members.Contains(agent))
            .ToList();
    }

    /// <summary>附属菜单可选小组：agent 不属于的小组（组成员本就看得到本组）。</summary>
    public IReadOnlyList<WebShareGroup> ExtraChoices(string agentId)
    {
        return Groups.Where(group => !group.Members.Contains(agentId)).ToList();
    }

    /// <summary>给小组加观察者的可选组：不含本组成员，且尚未加过的组。</summary>
    public IReadOnlyList<WebShareGroup> ExtraTargetGroups(string agentId)
    {
        // Unlike ExtraChoices, this also leaves out groups the agent already has an extra for.
        return Groups
            .Where(group => !group.Members.Contains(agentId) && !Extras.Any(extra => extra.Agent == agentId && extra.Group == group.Name))
            .ToList();
    }

    /// <summary>给小组加观察者；组名为空或已加过时静默忽略。</summary>
    public void AddExtra(string agentId, string group, string mode)
    {
        // Each (agent, group) pair is kept once; the mode is stored as given.
        if (string.IsNullOrEmpty(group) || Extras.Any(extra => extra.Agent == agentId && extra.Group == group))
        {
            return;
        }
        Extras.Add(new WebShareExtra(agentId, group, mode));
    }

    public void RemoveExtra(string agentId, string group)
    {
        Extras.RemoveAll(extra => extra.Agent == agentId && extra.Group == group);
    }

    /// <summary>盒内协作盘与协作者视角隐藏小组/附属设置。</summary>
    public bool ShowsAdvanced(bool hostIsBox)
    {
        return !hostIsBox && !Collaborator;
    }

    /// <summary>向导最终校验；未确定宿主节点时直接报错。</summary>
    public string? Validate(long? hostNodeId)
    {
        // The host check runs before the name and purpose checks; the first failure is returned.
        if (hostNodeId is null)
        {
            return "请先添加至少一位云端节点成员，协作盘将托管在其所在节点；盒子员工以拉取式成员身份参与";
        }
        var nameLength = DisplayName.Trim().Length;
        if (nameLength is < 1 or > 40)
        {
            return "名称需为 1-40 个字符";
        }
        if (Purpose.Trim().Length > 200)
        {
            return "用途描述最长 200 个字符";
        }
        return null;
    }

    /// <summary>向导第一步的校验：名称与用途描述的长度。</summary>
    public string? ValidateStepOne()
    {
        var nameLength = DisplayName.Trim().Length;
        // Uses the same bounds as Validate but needs no host and returns a single combined
        // message.
        if (nameLength is >= 1 and <= 40 && Purpose.Trim().Length <= 200)
        {
            return null;
        }
        return "请填写 1-40 个字符的名称与不超过 200 字的用途描述";
    }

    /// <summary>传输层载荷；create 时携带节点 id，协作者只提交基本信息与成员。</summary>
    public JsonObject BuildPayload(long? hostNodeId, bool hostIsBox)
    {
        // Observers are always sent with mode "r"; legacy-rw agents are sent as "rw" only when the
        // host is not a box, and are otherwise left out.
        var oneway = new JsonArray();
        foreach (var agent in ObserverIds)
        {
            oneway.Add(new JsonObject { ["agent"] = agent, ["mode"] = "r" });
        }
        if (!hostIsBox)
        {
            foreach (var agent in LegacyObserverIds)
            {
                oneway.Add(new JsonObject { ["agent"] = agent, ["mode"] = "rw" });
            }
        }
        // Each group is first cut down to current members, and only then is its leader checked, so
        // a group leader who is no longer a member becomes null. Groups left empty are dropped.
        var groups = hostIsBox ? [] : Groups
            .Select(group => group with
            {
                Members = group.Members.Where(agent => RoleOf(agent) == "member").ToList(),
            })
            .Select(group => group with
            {
                Leader = group.Leader is { } leader && group.Members.Contains(leader) ? leader : null,
            })
            .Where(group => group.Members.Count > 0)
            .ToList();
        // An extra is kept only if its agent is not the overall leader, is still a participant,
        // and its group survived the filter above without the agent as a member.
        var extras = hostIsBox ? [] : Extras
            .Where(extra => extra.Agent != Leader && Has(extra.Agent) && groups.Any(group => group.Name == extra.Group && !group.Members.Contains(extra.Agent)))
            .ToList();

        var payload = new JsonObject();
        if (IsCreate)
        {
            // Only create mode sends node_id; a null host id is written as JSON null.
            payload["node_id"] = hostNodeId;
        }
        var purpose = Purpose.Trim();
        payload["display_name"] = DisplayName.Trim();
        // A blank purpose is sent as null rather than an empty string.
        payload["purpose"] = purpose.Length > 0 ? purpose : null;
        payload["members"] = new JsonArray(MemberIds.Select(agent => (JsonNode?)JsonValue.Create(agent)).ToArray());
        payload["oneway"] = oneway;
        // Collaborators stop here, so the payload has no leader, groups, extras or box_members
        // keys.
        if (Collaborator)
        {
            return payload;
        }
        payload["leader"] = hostIsBox ? null : Leader;
        payload["groups"] = new JsonArray(groups.Select(group => (JsonNode?)new JsonObject
        {
            ["name"] = group.Name,
            ["leader"] = group.Leader,
            ["members"] = new JsonArray(group.Members.Select(agent => (JsonNode?)JsonValue.Create(agent)).ToArray()),
        }).ToArray());
        payload["extras"] = new JsonArray(extras.Select(extra => (JsonNode?)new JsonObject
        {
            ["agent"] = extra.Agent,
            ["group"] = extra.Group,
            ["mode"] = extra.Mode,
        }).ToArray());
        // A box host always sends an empty box_members array.
        payload["box_members"] = new JsonArray((hostIsBox ? [] : BoxMembers)
            .Select(member => (JsonNode?)new JsonObject
            {
                ["node_id"] = member.NodeId,
                ["agent_id"] = member.AgentId,
                ["mode"] = member.Mode,
            }).ToArray());
        return payload;
    }

    /// <summary>用户可读的摘要：富文本段落与用途行。</summary>
    public (IReadOnlyList<Run>, string) Summary(Func<string, string> nameFor, bool hostIsBox)
    {
        var paragraphs = new List<Run>();
        var members = MemberIds;
        var observers = ObserverIds;
        // The box wording mentions only members and observers; the leader, groups and box members
        // are left out, and an empty selection gets the no-members text.
        if (hostIsBox)
        {
            paragraphs.Add(new Run("将创建盒内协作盘「"));
            paragraphs.Add(new Run(DisplayName.Trim(), Bold: true));
            paragraphs.Add(new Run("」："));
            if (members.Count > 0)
            {
                paragraphs.Add(new Run(string.Join("、", members.Select(nameFor)), Bold: true));
                paragraphs.Add(new Run(" 参与协作"));
            }
            if (members.Count == 0 && observers.Count == 0)
            {
                paragraphs.Add(new Run("暂无成员"));
            }
            if (observers.Count > 0)
            {
                if (members.Count > 0)
                {
                    paragraphs.Add(new Run("，"));
                }
                paragraphs.Add(new Run(string.Join("、", observers.Select(nameFor)), Bold: true));
                paragraphs.Add(new Run(" 仅可看"));
            }
            paragraphs.Add(new Run("，文件保存在盒子本地。"));
        }
        else
        {
            paragraphs.Add(new Run("将创建协作空间「"));
            paragraphs.Add(new Run(DisplayName.Trim(), Bold: true));
            paragraphs.Add(new Run("」："));
            if (Leader is { } leader)
            {
                paragraphs.Add(new Run("由"));
                paragraphs.Add(new Run(nameFor(leader), Bold: true));
                paragraphs.Add(new Run(" 担任总负责人"));
            }
            else
            {
                paragraphs.Add(new Run("不设总负责人，所有成员平等协作"));
            }
            // Writers are members other than the leader plus box members with mode "rw", each with
            // the box suffix; readers are observers plus box members with mode "r". Box members
            // with any other mode appear in neither list.
            var writers = members.Where(agent => agent != Leader).Select(nameFor)
                .Concat(BoxMembers.Where(member => member.Mode == "rw").Select(member => nameFor(member.AgentId) + "（盒子）"))
                .ToList();
            if (writers.Count > 0)
            {
                paragraphs.Add(new Run("，"));
                paragraphs.Add(new Run(string.Join("、", writers), Bold: true));
                paragraphs.Add(new Run(" 参与协作"));
            }
            var readers = observers.Select(nameFor)
                .Concat(BoxMembers.Where(member => member.Mode == "r").Select(member => nameFor(member.AgentId) + "（盒子）"))
                .ToList();
            if (readers.Count > 0)
            {
                paragraphs.Add(new Run("，"));
                paragraphs.Add(new Run(string.Join("、", readers), Bold: true));
                paragraphs.Add(new Run(" 仅可看"));
            }
            paragraphs.Add(new Run("。"));
            if (Groups.Count > 0)
            {
                // Uses the unfiltered Groups, unlike BuildPayload, so it can list groups and
                // members that the payload would drop. Each entry gives the group leader or the
                // no-leader text, then the other members in brackets.
                var groupDescriptions = Groups.Select(group => "「"
                    + group.Name + "」"
                    + (group.Leader is { } groupLeader ? "由" + nameFor(groupLeader) + " 带队" : "未设组长")
                    + (group.Members.Where(agent => agent != group.Leader).Select(nameFor).ToList() is { Count: > 0 } rest
                        ? "（" + string.Join("、", rest) + "）"
                        : ""));
                paragraphs.Add(new Run($"分为{Groups.Count} 个小组：{string.Join("，", groupDescriptions)}。"));
            }
        }
        var customPurpose = Purpose.Trim();
        // A blank purpose is shown with the not-filled text.
        return (paragraphs, "项目用途：" + (customPurpose.Length > 0 ? customPurpose : "未填写"));
    }

    /// <summary>
    /// One piece of summary text; Bold marks the parts to emphasize, such as names.
    /// </summary>
    public sealed record Run(string Text, bool Bold = false);
}
