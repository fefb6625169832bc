/*
 * Pure helpers that turn workspace list responses into what the collaboration-space screens show.
 * A role picks the tabs, and ResolveView normalizes the requested view. ApiViews maps that view to
 * one or more API views, and Merge combines the fetched pages into one page. AllShares, Filter,
 * GroupBy and CountText then work on that merged page. The directory, time, byte, file-bucket and
 * role-table helpers are independent of each other, and the class holds no mutable state.
 */
using System.Globalization;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>协作空间浏览的纯逻辑——角色说明、视图选择、筛选、时间格式。</summary>
public static class SharedWorkspacePage
{
    public const string CentralNodeName = "中心";

    /// <summary>
    /// Shown for agents that IsUnownedAgent reports as unowned.
    /// </summary>
    public const string UnownedNote = "这只 Agent 已不在任何人名下（可能已删除），平台还没把它从空间里清掉，暂时改不了角色、也移不出。";

    public const string MatrixFootnote = "总负责人和组长只能看、改成员放在空间里的文件；每个 Agent 的记忆和私人设置谁都看不到。";

    /// <summary>
    /// Value is the view key that ResolveView and ApiViews accept; Label is the tab text.
    /// </summary>
    public sealed record Tab(string Value, string Label);

    /// <summary>
    /// Each tab Value is one of the views ResolveView can return for the same role, so a tab click
    /// always survives normalization.
    /// </summary>
    public static IReadOnlyList<Tab> Tabs(string role) => CanViewAll(role)
        ? new Tab[] { new("mine", "我的"), new("users", "用户空间") }
        : new Tab[] { new("created", "我建的"), new("joined", "别人拉我进的") };

    public static bool CanViewAll(string role) => role is "admin" or "company_admin";

    /// <summary>
    /// Roles that can view all only get "users" or "mine", so an admin asking for "joined" lands on
    /// "mine". Other roles treat both "joined" and the older "participating" as "joined", and
    /// anything else as "created".
    /// </summary>
    public static string ResolveView(string role, string requested)
        => CanViewAll(role)
            ? requested == "users" ? "users" : "mine"
            : requested == "joined" || requested == "participating" ? "joined" : "created";

    /// <summary>
    /// "created" and "joined" each need two fetches, their own list plus the system list, which
    /// Merge later filters. Any other view is fetched as-is.
    /// </summary>
    public static IReadOnlyList<string> ApiViews(string view) => view switch
    {
        "created" => ["mine", "system"],
        "joined" => ["participating", "system"],
        _ => [view],
    };

    /// <summary>系统生成的空间只算"归属给我"的那一份。</summary>
    public static bool SystemShareIsMine(WebShare share, string? myUsername)
        => share.IsSystem
            && !string.IsNullOrEmpty(myUsername)
            && string.Equals(share.SystemForUsername, myUsername, StringComparison.OrdinalIgnoreCase);

    /// <summary>拿回来的各份空间列表合成一份可以直接上屏的：单份的普通视图原样过；
    /// 其余按节点、空间 ID 和 Agent 标识去重合并，系统空间按视图筛选（见 SystemShareIsMine）。</summary>
    public static WebSharesPage Merge(
        string view,
        IReadOnlyList<(string ApiView, WebSharesPage Page)> pages,
        string? myUsername)
    {
        // A lone page for an ordinary view is returned untouched, with no dedup or system
        // filtering. "created" and "joined" always go through the merge so system shares get
        // filtered even when only one page arrived.
        if (pages.Count == 1 && view is not ("created" or "joined"))
            return pages[0].Page;

        var nodes = new List<WebNode>();
        foreach (var (apiView, page) in pages)
        {
            foreach (var node in page.Nodes)
            {
                // Nodes are matched by NodeId across pages, and the first occurrence stays the
                // base record for all its other fields.
                var known = nodes.FindIndex(item => item.NodeId == node.NodeId);
                var mine = node.Shares.Where(share =>
                    IncludeForView(view, apiView, share, myUsername));
                if (known < 0)
                {
                    nodes.Add(node with { Shares = ExceptOwn(mine, view, myUsername) });
                }
                else
                {
                    // Agents from later pages are appended only when their AgentId is not already
                    // on the node, so existing order is kept.
                    var agents = nodes[known].Agents.Concat(
                        node.Agents.Where(agent => nodes[known].Agents.All(item => item.AgentId != agent.AgentId))).ToList();
                    nodes[known] = nodes[known] with
                    {
                        Shares = ExceptOwn(nodes[known].Shares.Concat(mine), view, myUsername),
                        Agents = agents,
                    };
                }
            }
        }
        // Page-level fields other than the four overwritten below come from the first page. With
        // no pages, a default page is used and the lists come out empty.
        var baseFields = pages.Count > 0 ? pages[0].Page : new WebSharesPage();
        return baseFields with
        {
            Nodes = nodes,
            Shares = ExceptOwn(pages.SelectMany(item => item.Page.Shares.Where(share =>
                IncludeForView(view, item.ApiView, share, myUsername))), view, myUsername),
            Agents = pages.SelectMany(item => item.Page.Agents).GroupBy(agent => agent.AgentId).Select(group => group.First()).ToList(),
            BoxAgents = pages.SelectMany(item => item.Page.BoxAgents).GroupBy(agent => agent.AgentId).Select(group => group.First()).ToList(),
        };
    }

    /// <summary>系统视图的回答里，"我建的"只留归属给我的系统空间，其余视图只留别人的。</summary>
    private static bool IncludeForView(string view, string apiView, WebShare share, string? myUsername)
    {
        // Only answers from the "system" API view are filtered. For "created" only the system
        // shares assigned to me remain; for any other view only other people's remain. Results
        // from non-system views pass through whole.
        if (apiView == "system")
            return view == "created"
                ? SystemShareIsMine(share, myUsername)
                : !SystemShareIsMine(share, myUsername);
        return true;
    }

    /// <summary>按空间 ID 去重，保留首次出现的顺序；"我建的"里系统空间排在前面。</summary>
    private static IReadOnlyList<WebShare> ExceptOwn(
        IEnumerable<WebShare> shares, string view, string? myUsername)
    {
        // Dedup keeps the first share per Id. OrderBy is stable, so for "created" [A, S(system),
        // A] becomes [S, A] with relative order otherwise unchanged.
        var merged = shares.GroupBy(share => share.Id).Select(group => group.First()).ToList();
        return view == "created"
            ? merged.OrderBy(share => share.IsSystem ? 0 : 1).ToList()
            : merged;
    }

    public static string DisplayName(WebSharesPage page, WebShare? share, string agentId)
    {
        // The name is looked up in order: the share's per-agent people record, then page agents,
        // node agents and box agents. If none has a non-empty name, the raw agentId is returned.
        if (share is not null && share.AgentPeople.TryGetValue(agentId, out var people) && people.Name.Length > 0)
            return people.Name;
        var agent = page.Agents.Concat(CompanyAgents(page)).Concat(page.BoxAgents)
            .FirstOrDefault(item => item.AgentId == agentId);
        return !string.IsNullOrEmpty(agent?.Name) ? agent.Name : agentId;
    }

    /// <summary>
    /// True only when my id is known (&gt; 0), the agent has a people record with at least one
    /// owner, and none of those owners is me. An agent with no record counts as not someone else's.
    /// </summary>
    public static bool IsOthersAgent(WebShare share, string agentId, long myUserId)
        => myUserId > 0
            && share.AgentPeople.TryGetValue(agentId, out var people)
            && people.Owners.Count > 0
            && people.Owners.All(owner => owner.Id != myUserId);

    /// <summary>
    /// An agent missing from AgentPeople is not unowned; only a record with zero owners counts.
    /// </summary>
    public static bool IsUnownedAgent(WebShare share, string agentId)
        => share.AgentPeople.TryGetValue(agentId, out var people) && people.Owners.Count == 0;

    /// <summary>
    /// Owner names are joined with "、". The result is empty when there is no record or no owners.
    /// </summary>
    public static string OwnersLabel(WebShare share, string agentId)
        => share.AgentPeople.TryGetValue(agentId, out var people) && people.Owners.Count > 0
            ? "来自 " + string.Join("、", people.Owners.Select(owner => owner.Name))
            : "";

    /// <summary>
    /// The query is trimmed and matched case-insensitively as a substring of name, username,
    /// department, or any agent's name or id. A blank query returns the same list instance.
    /// </summary>
    public static IReadOnlyList<WebDirectoryPerson> FilterDirectory(IReadOnlyList<WebDirectoryPerson> people, string? search)
    {
        var query = (search ?? "").Trim();
        if (query.Length == 0) return people;
        bool Hit(string? text) => !string.IsNullOrEmpty(text) && text.Contains(query, StringComparison.OrdinalIgnoreCase);
        return people.Where(person => Hit(person.Name) || Hit(person.Username) || Hit(person.Department)
            || person.Agents.Any(agent => Hit(agent.Name) || Hit(agent.AgentId))).ToList();
    }

    /// <summary>
    /// A null department is grouped with the empty one, that group goes last and is labelled "其他".
    /// The other groups keep their first-appearance order, because OrderBy is stable.
    /// </summary>
    public static IReadOnlyList<(string Department, IReadOnlyList<WebDirectoryPerson> People)> DirectoryGroups(IReadOnlyList<WebDirectoryPerson> people)
        => people.GroupBy(person => person.Department ?? "")
            .OrderBy(group => group.Key.Length == 0 ? 1 : 0)
            .Select(group => (group.Key.Length == 0 ? "其他" : group.Key, (IReadOnlyList<WebDirectoryPerson>)group.ToList()))
            .ToList();

    /// <summary>通讯录排版：有 Agent 的人在前，最近协作过的在前，再按中文名字排；
    /// 都没有部门时不分组。</summary>
    public static IReadOnlyList<(string Department, IReadOnlyList<WebDirectoryPerson> People)> DirectoryLayout(
        IReadOnlyList<WebDirectoryPerson> people, IReadOnlySet<long> recent)
    {
        // This comparer uses zh-CN culture rules and is case-sensitive, so names sort in Chinese
        // collation order.
        var zh = StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), false);
        // Sort keys in order: people with at least one agent, then ids in recent, then name.
        IReadOnlyList<WebDirectoryPerson> Sort(IEnumerable<WebDirectoryPerson> list) => list
            .OrderBy(person => person.Agents.Count == 0 ? 1 : 0)
            .ThenBy(person => recent.Contains(person.Id) ? 0 : 1)
            .ThenBy(person => person.Name, zh)
            .ToList();
        // When nobody has a department, one group with an empty label is returned instead of a
        // single "其他" group.
        if (people.All(person => string.IsNullOrEmpty(person.Department)))
            return [("", Sort(people))];
        // Departments are sorted by name with zh-CN rules, and the empty department goes last as
        // "其他".
        return people.GroupBy(person => person.Department ?? "")
            .OrderBy(group => group.Key.Length == 0 ? 1 : 0)
            .ThenBy(group => group.Key, zh)
            .Select(group => (group.Key.Length == 0 ? "其他" : group.Key, Sort(group)))
            .ToList();
    }

    /// <summary>
    /// Collects every owner id across all shares' agents, dropping ids ≤ 0 and my own. This is the
    /// set DirectoryLayout expects as recent.
    /// </summary>
    public static IReadOnlySet<long> RecentCollaborators(IEnumerable<WebShare> shares, long myUserId)
        => shares.SelectMany(share => share.AgentPeople.Values)
            .SelectMany(people => people.Owners)
            .Select(owner => owner.Id)
            .Where(id => id > 0 && id != myUserId)
            .ToHashSet();

    /// <summary>
    /// Only "users" and "mine" differ between "admin" and other roles. Any unlisted view, including
    /// "system", gets the system-space text.
    /// </summary>
    public static string ViewDescription(string role, string view) => view switch
    {
        "users" => role == "admin"
            ? "底下用户建的项目，按创建账号排列。中心管理员自己的项目在「我的」。"
            : "查看其他账号的项目，按创建账号排列。你自己的项目在「我的」。",
        "mine" => role == "admin"
            ? "同一位中心管理员名下账号建的项目。底下用户的项目在「用户空间」。"
            : "仅显示当前账号主动创建的项目；加入成员不改变项目归属。",
        "participating" => "其他账号创建、我的 Agent 参与的项目；项目仍归创建账号。",
        "created" => "我这个账号建的空间，还有系统给我生成的「我的团队」。别人的 Agent 拉进来也在这里看。",
        "joined" => "别的账号建的空间，我的 Agent 被拉了进去；空间仍归对方。",
        _ => "与我有关的自动团队和公共空间，由系统生成，不算我主动创建的项目。",
    };

    public static string EmptyTitle(string view) => view switch
    {
        "mine" => "还没有我创建的空间",
        "users" => "还没有其他账号的协作空间",
        "participating" => "还没有我参与的项目",
        "system" => "还没有与我有关的系统空间",
        "created" => "还没有我建的空间",
        "joined" => "还没有人把我的 Agent 拉进空间",
        _ => "还没有协作空间",
    };

    /// <summary>
    /// The "mine" hint about switching to 「用户空间」 appears only for roles that can view all. Views
    /// without their own text fall back to the example line.
    /// </summary>
    public static string EmptyBody(string role, string view)
        => view is "mine" && CanViewAll(role)
            ? "需要查看其他账号的项目，请切换到「用户空间」。"
            : view == "users"
            ? "其他账号还没有手建或系统生成的协作空间。"
            : view == "joined"
            ? "同事把你的 Agent 拉进他们的空间、你同意之后，就会出现在这里。"
            : "例如：让总负责人统筹「产品发布」，成员共同整理资料，旁观随时查看进展。";

    /// <summary>聚合视图把各节点的空间摊平，其余角色直接用页面上的空间列表。</summary>
    public static IReadOnlyList<WebShare> AllShares(WebSharesPage page, string role)
        => IsAggregate(role) ? page.Nodes.SelectMany(node => node.Shares).ToList() : page.Shares;

    /// <summary>
    /// For these roles, shares and agents live on the nodes, so AllShares, CompanyAgents and
    /// NameFor read from Nodes rather than the page-level lists.
    /// </summary>
    public static bool IsAggregate(string role) => role is "company_admin" or "user";

    /// <summary>聚合视图把各节点的 Agent 摊平成一个身份池。</summary>
    public static IReadOnlyList<WebAgent> CompanyAgents(WebSharesPage page) => page.Nodes.SelectMany(node => node.Agents).ToList();

    /// <summary>
    /// Returns a lookup reused per agent id. The first choice is a named agent from nodes
    /// (aggregate roles) or the page, then a named box agent, giving "Name (id)". Otherwise it
    /// returns the bare id.
    /// </summary>
    public static Func<string, string> NameFor(WebSharesPage page, string role)
        => agentId =>
            (IsAggregate(role) ? CompanyAgents(page).FirstOrDefault(item => item.AgentId == agentId) : page.Agents.FirstOrDefault(item => item.AgentId == agentId)) is { } agent && !string.IsNullOrEmpty(agent.Name)
                ? $"{agent.Name} ({agentId})"
                : page.BoxAgents.FirstOrDefault(item => item.AgentId == agentId) is { } box && !string.IsNullOrEmpty(box.Name)
                    ? $"{box.Name} ({agentId})"
                    : agentId;

    /// <summary>字段级的搜索：空间名/标识/成员（含成员的名字），在本地列表里滤。</summary>
    public static IReadOnlyList<WebShare> Filter(IReadOnlyList<WebShare> shares, string? search, WebSharesPage page)
    {
        // Both the query and the haystack are lowercased invariantly, so the ordinal Contains
        // below acts case-insensitively.
        var query = (search ?? string.Empty).Trim().ToLowerInvariant();
        if (query.Length == 0) return shares;
        // 标识→名字：搜索要能命中 Agent 名，不只是标识。
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Later writes win, so a node agent overrides a page agent with the same id and box agents
        // override both. A null name maps to the id itself.
        foreach (var agent in page.Agents.Concat(CompanyAgents(page))) names[agent.AgentId] = agent.Name ?? agent.AgentId;
        foreach (var agent in page.BoxAgents) names[agent.AgentId] = agent.Name ?? agent.AgentId;
        return shares.Where(share =>
        {
            // The ids searched are the leader if set, members, one-way entries and box members.
            var ids = new List<string>();
            if (share.Leader is { } leader) ids.Add(leader);
            ids.AddRange(share.Members);
            ids.AddRange(share.Oneway.Select(entry => entry.Agent));
            ids.AddRange(share.BoxMembers.Select(member => member.AgentId));
            // The haystack holds display name, name, raw ids and their resolved names. Searching
            // "ella" therefore hits a share whose member id is unrelated but whose agent is named
            // "Ella".
            var haystack = $"{share.DisplayName ?? ""} {share.Name} {string.Join(' ', ids)} {string.Join(' ', ids.Select(id => names.TryGetValue(id, out var name) ? name : id))}".ToLowerInvariant();
            return haystack.Contains(query, StringComparison.Ordinal);
        }).ToList();
    }

    /// <summary>
    /// A blank search gives "共 {all} 条"; otherwise it shows filtered against all.
    /// </summary>
    public static string CountText(string? search, int filtered, int all)
        => string.IsNullOrWhiteSpace(search) ? $"共 {all} 条" : $"筛选后 {filtered} / {all} 条";

    /// <summary>系统生成的空间记的是"归属给谁"——它不是那个人主动建的项目，
    /// 不能拿来回答"这是谁建的"。</summary>
    public static string CreatorLine(WebShare share, string? myUsername)
    {
        // A system share never reports a creator, only whether it was generated for me.
        if (share.IsSystem)
            return IsMine(share.SystemForUsername) ? "系统给你自动生成" : "系统自动生成";
        // For other shares the fallback chain is: mine gives "你建的", then creator name, then
        // creator username, and the empty string when neither exists.
        return IsMine(share.CreatorUsername) ? "你建的" : share.CreatorName?.Length > 0 ? share.CreatorName + " 建的"
            : !string.IsNullOrEmpty(share.CreatorUsername) ? share.CreatorUsername + " 建的" : "";

        bool IsMine(string? username) =>
            !string.IsNullOrEmpty(username) && string.Equals(username, myUsername, StringComparison.OrdinalIgnoreCase);
    }

    public static string CreatorDisplay(WebShare share)
        => share.CreatorName?.Length > 0 ? share.CreatorName : share.CreatorUsername?.Length > 0 ? share.CreatorUsername : "创建人";

    /// <summary>
    /// Only the "admin" role adds node_id=0 to the list query.
    /// </summary>
    public static Dictionary<string, string> ListQuery(string role, string view)
    {
        var query = new Dictionary<string, string> { ["view"] = view };
        if (role == "admin") query["node_id"] = "0";
        return query;
    }

    public static string CreationLabel(WebShare share)
        => share.IsSystem
            ? string.IsNullOrEmpty(share.SystemForUsername) ? "系统自动生成（非账号主动创建）" : "系统自动生成 · 所属账号：" + share.SystemForUsername
            : string.IsNullOrEmpty(share.CreatorUsername) ? "创建账号未记录" : "创建账号：" + share.CreatorUsername;

    /// <summary>
    /// Text ParseTime cannot read is returned as-is, and null becomes "". The date part is unpadded
    /// while the time is always HH:mm:ss.
    /// </summary>
    public static string LocaleTime(string? value)
        // 所有时间字段都按北京时间（UTC+8）显示。
        => SharedWorkspaceWeb.ParseTime(value) is { } parsed
            ? parsed.ToOffset(TimeSpan.FromHours(8)) is var local
                ? string.Create(CultureInfo.InvariantCulture, $"{local.Year}/{local.Month}/{local.Day} {local:HH:mm:ss}")
                : ""
            : value ?? "";

    /// <summary>
    /// A null timestamp and anything under a minute show "刚刚", and future times clamp to zero.
    /// Integer division floors, so 90 minutes is "1 小时前" and 1500 minutes is "1 天前".
    /// </summary>
    public static string RelativeTime(DateTimeOffset? value, DateTimeOffset now)
    {
        if (value is not { } timestamp) return "刚刚";
        var minutes = (long)Math.Max(0, Math.Floor((now - timestamp).TotalMinutes));
        return minutes < 1 ? "刚刚" : minutes < 60 ? $"{minutes} 分钟前"
            : minutes < 1440 ? $"{minutes / 60} 小时前" : $"{minutes / 1440} 天前";
    }

    /// <summary>
    /// Negative sizes print "0 B". For 1572864 bytes, floor(log₁₀₂₄) is 2, so index 1 is MB and the
    /// value 1.5 prints "1.5 MB". KB is shown without decimals, and sizes beyond TB stay in TB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        var index = Math.Min((int)Math.Floor(Math.Log(bytes) / Math.Log(1024)) - 1, units.Length - 1);
        var value = bytes / Math.Pow(1024, index + 1);
        return $"{(index > 0 ? value.ToString("0.0", CultureInfo.InvariantCulture) : value.ToString("0", CultureInfo.InvariantCulture))} {units[index]}";
    }

    public sealed record FileBucket(string Name, IReadOnlyList<WebInspectFile> Files);

    /// <summary>成员文件按 groups 切成几块：项目标准区、每个小组一块，
    /// 其余（根目录、成员自己的文件）进"根目录"。</summary>
    public static IReadOnlyList<FileBucket> GroupInspectFiles(IReadOnlyList<WebInspectFile> files, IReadOnlyList<WebShareGroup> groups)
    {
        // The root bucket has an empty prefix, so the prefix match below never selects it; it is
        // only the fallback.
        var buckets = new List<(string Name, string Prefix, List<WebInspectFile> Items)>
        {
            ("根目录", "", new()),
            ("项目标准区", "项目标准", new()),
        };
        // Each group's bucket uses the group name as its folder prefix. If two buckets share a
        // prefix, the earlier one wins.
        buckets.AddRange(groups.Select(group => (group.Name, group.Name, new List<WebInspectFile>())));
        foreach (var file in files)
        {
            // Leading slashes are stripped, and a file matches a bucket only at exactly the prefix
            // or under prefix + "/". With no match, FirstOrDefault yields a default tuple whose
            // Items is null, so the file goes to the root bucket.
            var path = file.Path.TrimStart('/');
            (buckets.FirstOrDefault(item => item.Prefix.Length > 0 && (path == item.Prefix || path.StartsWith(item.Prefix + "/", StringComparison.Ordinal))).Items
                ?? buckets[0].Items).Add(file);
        }
        // Empty buckets are dropped. The rest keep the order root, standards area, then groups as
        // given.
        return buckets.Where(bucket => bucket.Items.Count > 0).Select(bucket => new FileBucket(bucket.Name, bucket.Items)).ToList();
    }

    /// <summary>
    /// Keeps the 20 newest files, and files without a modification time sort last.
    /// </summary>
    public static IReadOnlyList<WebInspectFile> RecentActivity(IReadOnlyList<WebInspectFile> recent)
        => recent.OrderByDescending(file => file.Mtime ?? DateTimeOffset.MinValue).Take(20).ToList();

    public sealed record ActivityEvent(DateTimeOffset? At, string Text, string Kind);

    /// <summary>
    /// Shares keep input order within each label, and a null label is treated as empty. Labels are
    /// then sorted with zh-CN rules, with the empty label last.
    /// </summary>
    public static IReadOnlyList<(string Label, IReadOnlyList<WebShare> Shares)> GroupBy(IEnumerable<WebShare> shares, Func<WebShare, string> labelOf)
    {
        var groups = new List<(string Label, List<WebShare> Shares)>();
        foreach (var share in shares)
        {
            var key = labelOf(share) ?? string.Empty;
            var index = groups.FindIndex(item => item.Label == key);
            if (index >= 0) groups[index].Shares.Add(share);
            else groups.Add((key, [share]));
        }
        var zh = StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), false);
        return groups.OrderBy(item => item.Label.Length == 0 ? 1 : 0).ThenBy(item => item.Label, zh)
            .Select(item => ((string Label, IReadOnlyList<WebShare> Shares))(item.Label, item.Shares)).ToList();
    }

    public static readonly IReadOnlyList<(string Name, string Meaning)> RoleLines =
    [
        ("总负责人", "分工、验收：所有成员的文件都能看、能改。一个空间只设一位。"),
        ("成员", "一起干活：公共文件能看能改；成员之间看不到彼此自己的文件。"),
        ("旁观", "只看不改：能看公共文件和进度，什么都改不了。"),
        ("组长", "分了小组才有：本组的文件都能看、能改，看不到别的组。"),
    ];

    public static readonly IReadOnlyList<string> MatrixHeader = ["角色", "公共文件", "项目规范", "小组文件", "各成员自己的文件"];

    /// <summary>
    /// Each row has one cell per MatrixHeader column, in the same order.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> MatrixRows =
    [
        ["总负责人", "能看能改", "能看能改", "全部能看能改", "全部能看能改"],
        ["组长", "能看能改", "只能看", "本组能看能改，别的组看不到", "本组能看能改，别的组看不到"],
        ["成员", "能看能改", "只能看", "本组能看能改，别的组看不到", "只有自己的"],
        ["旁观", "只能看", "只能看", "看不到", "看不到"],
    ];

    /// <summary>
    /// Mode "r" reads as observer and read-only; every other mode is shown as member with
    /// read-write access.
    /// </summary>
    public static string OwnerInviteLabel(WebOwnerInvite row)
        => $"{row.InvitedByUsername ?? "-"} 邀请你的「{row.AgentName ?? row.AgentId}」加入协作空间「{row.ShareDisplayName ?? row.ShareName}」（{(row.Mode == "r" ? "旁观，只读" : "成员，可读写")}）";

    public static string JoinedLabel(WebOwnerInvite row)
        => $"「{row.AgentName ?? row.AgentId}」在「{row.ShareDisplayName ?? row.ShareName}」（{row.InvitedByUsername ?? "-"} 创建）";

    /// <summary>
    /// Only mode "rw" reads as view-and-edit, and anything else is view-only. nameFor is typically
    /// the lookup from NameFor.
    /// </summary>
    public static string ExtraLine(WebShareExtra extra, Func<string, string> nameFor)
        => $"{nameFor(extra.Agent)} 对{extra.Group} 组{(extra.Mode == "rw" ? "可看可改" : "可看")}";
}
