/*
 * Prepares the colleague list for the add-to-group picker. FromDirectoryResponse turns a directory
 * API response either into a deduplicated list without the current user or into an empty list plus
 * a user-facing error; Filter and Matches narrow that list by keyword, and FormatDisplayName,
 * FormatDetail and ToItem turn a person into a display record. GroupColleagueSession holds one
 * picker's state, namely the person snapshot, the query and the selected ids stored as
 * invariant-culture text of each numeric id, and recomputes visible items and the selection on
 * every read.
 */
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// Display record for one candidate; UserId is the invariant-culture text of Id, and Email is null
/// rather than blank when absent.
/// </summary>
public sealed record GroupColleagueItem(
    long Id,
    string UserId,
    string DisplayName,
    string? Email,
    string DetailText,
    bool IsSelected)
{
    public bool HasEmail => Email is { Length: > 0 };
    /// <summary>
    /// Takes the first UTF-16 code unit of the trimmed name, or "?" when the name is blank.
    /// </summary>
    public string Initial => DisplayName.Trim() is { Length: > 0 } trimmed ? trimmed[..1] : "?";
}

/// <summary>
/// 「加入群」浮窗候选人清单逻辑（纯 domain，可单测）：消费
/// <see cref="App.SpaceApiResponse"/> 里的通讯录快照，过滤、格式化候选人。
/// </summary>
public static class GroupColleaguePicker
{
    public const string UnsupportedDirectoryError = "当前连接不支持加载同事名单，可先建群再在群成员页拉同事";
    public const string DefaultDirectoryError = "同事名单加载失败，可点重试，或先建群再在群成员页拉同事";

    public const string NoEmailLabel = "未填邮箱";

    /// <summary>搜索框占位文案。</summary>
    public const string InviteSearchHint = "搜索姓名、用户名、邮箱或部门";

    /// <summary>把一次通讯录请求的结果整理成「可拉人」的候选清单：
    /// 过滤掉自己、按 user_id 去重；Error 非 null 时 People 必为空。解析直接用
    /// <see cref="SharedWorkspaceWeb.ParseDirectory"/>。</summary>
    public static (IReadOnlyList<WebDirectoryPerson> People, string? Error) FromDirectoryResponse(
        bool supportsSpaceApi, SpaceApiResponse? response, string? myUserId)
    {
        // Without directory API support the response is not inspected at all, and a fixed message
        // is returned.
        if (!supportsSpaceApi)
        {
            return ([], UnsupportedDirectoryError);
        }

        // A null response and one whose Ok is false are both treated as failure.
        if (response is not { Ok: true })
        {
            // 失败原因优先取 data.error，没有再取 Error 字段，都拿来给界面
            // 带上"为什么加载不出来"的原因。
            var detail = Json.String((response?.Data as System.Text.Json.Nodes.JsonObject)?["error"])?.Trim();
            // When the error entry of Data gives nothing after trimming, the response's trimmed
            // Error field is tried instead.
            if (string.IsNullOrEmpty(detail))
            {
                detail = response?.Error?.Trim();
            }

            // A non-empty detail is embedded in parentheses inside the message; otherwise the
            // default message is used.
            var error = detail is { Length: > 0 }
                ? $"同事名单加载失败（{detail}），可点重试，或先建群再在群成员页拉同事"
                : DefaultDirectoryError;
            return ([], error);
        }

        // The current user is matched as trimmed text against each numeric id rendered with
        // invariant culture, e.g. " 42 " excludes the person with Id 42; a null or blank myUserId
        // excludes nobody.
        var ownerId = myUserId?.Trim();
        var seen = new HashSet<long>();
        var people = new List<WebDirectoryPerson>();
        foreach (var person in SharedWorkspaceWeb.ParseDirectory(response.Data))
        {
            var idText = person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (ownerId is { Length: > 0 } && string.Equals(idText, ownerId, StringComparison.Ordinal))
            {
                continue;
            }

            // Duplicate numeric ids keep the first occurrence and its position.
            if (!seen.Add(person.Id))
            {
                continue;
            }

            people.Add(person);
        }

        return (people, null);
    }

    /// <summary>候选过滤：null/空白 query 直接返回原集合，不做无谓重排。
    /// 关键词匹配姓名/用户名/邮箱/部门，全部 ordinal-insensitive。</summary>
    public static IReadOnlyList<WebDirectoryPerson> Filter(
        IReadOnlyList<WebDirectoryPerson> people, string? query)
    {
        var keyword = (query ?? string.Empty).Trim();
        if (keyword.Length == 0)
        {
            // A blank query returns the same list instance rather than a copy.
            return people;
        }

        return [.. people.Where(person => Matches(person, keyword))];
    }

    /// <summary>
    /// Matches checks the empty keyword itself because it is public and can be called without
    /// Filter's trimming; a whitespace-only keyword is not empty here and must appear literally.
    /// </summary>
    public static bool Matches(WebDirectoryPerson person, string keyword)
    {
        if (keyword.Length == 0)
        {
            return true;
        }

        return person.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || person.Username.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || (person.Email is { Length: > 0 } email
                && email.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            || (person.Department is { Length: > 0 } department
                && department.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Falls back from the trimmed name to the trimmed username, then to a label built from the
    /// numeric id.
    /// </summary>
    public static string FormatDisplayName(WebDirectoryPerson person)
    {
        var name = person.Name.Trim();
        if (name.Length > 0)
        {
            return name;
        }

        var username = person.Username.Trim();
        return username.Length > 0
            ? username
            : $"用户 {person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    public static string FormatDetail(WebDirectoryPerson person)
    {
        // Email and department count only when non-blank after trimming.
        var email = person.Email?.Trim() is { Length: > 0 } emailText ? emailText : null;
        var department = person.Department?.Trim() is { Length: > 0 } departmentText ? departmentText : null;
        if (email is not null)
        {
            // With an email, the detail is the email, followed by the department after a middle
            // dot when present.
            return department is null ? email : $"{email} · {department}";
        }

        var username = person.Username.Trim() is { Length: > 0 } usernameText ? usernameText : null;
        // Without an email, the username, or failing that the id, is paired with the no-email
        // label, e.g. username "lee" with department "R&D" gives "lee · 未填邮箱 · R&D".
        var missing = username is not null ? $"{username} · {NoEmailLabel}" : $"ID {person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)} · {NoEmailLabel}";
        return department is null ? missing : $"{missing} · {department}";
    }

    public static GroupColleagueItem ToItem(WebDirectoryPerson person, bool isSelected = false)
    {
        // Uses the same blank-to-null email rule as FormatDetail, so HasEmail agrees with the
        // detail text.
        var email = person.Email?.Trim() is { Length: > 0 } emailText ? emailText : null;
        return new GroupColleagueItem(
            person.Id,
            person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FormatDisplayName(person),
            email,
            FormatDetail(person),
            isSelected);
    }
}

/// <summary>
/// 「加入群」浮窗的查询态：候选人快照、搜索词和已勾选的 user_id。
/// 每个入口各开一个独立实例，互不影响。
/// </summary>
public sealed class GroupColleagueSession
{
    /// <summary>
    /// Replaced wholesale by SetDirectory; this class never mutates the list in place.
    /// </summary>
    private IReadOnlyList<WebDirectoryPerson> _people = [];
    /// <summary>
    /// Selection keyed by id text rather than list position, so it survives filtering and
    /// reordering.
    /// </summary>
    private readonly HashSet<string> _selectedUserIds = new(StringComparer.Ordinal);
    private string _query = string.Empty;

    public string? Error { get; private set; }

    public string Query => _query;
    public int TotalCount => _people.Count;
    public int SelectedCount => _selectedUserIds.Count;

    /// <summary>整份替换候选人快照 + 加载结果提示。已勾选候选人不在新快照里
    /// 的会被静默剔除，免得提交时带上一个实际不存在或无权访问的 user_id。</summary>
    public void SetDirectory(IReadOnlyList<WebDirectoryPerson> people, string? error)
    {
        // Snapshot and error are replaced even when the load failed.
        _people = people;
        Error = error;
        // Pruning runs only on success, so after a failed load the selection is kept and a later
        // successful load decides which ids survive.
        if (error is null)
        {
            var newSelectedUserIds = people
                .Select(person => person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .ToHashSet(StringComparer.Ordinal);
            // E.g. selected {"1","2"} and a new snapshot with ids 2 and 3 leaves {"2"}.
            _selectedUserIds.IntersectWith(newSelectedUserIds);
        }
    }

    /// <summary>更新搜索词，不触发任何副作用。</summary>
    public void SetQuery(string? query) => _query = query ?? string.Empty;

    /// <summary>按 user_id 判断是否已勾选，勾选状态不随候选列表重排而错位。</summary>
    public bool IsSelected(string userId) => _selectedUserIds.Contains(userId);

    /// <summary>
    /// Converts with invariant culture so the key matches the stored strings.
    /// </summary>
    public bool IsSelected(long id) => _selectedUserIds.Contains(id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>勾选/取消勾选一个候选人；只有当前快照里有的 user_id 才能被勾选。</summary>
    public void SetSelected(long id, bool selected) => SetSelected(id.ToString(System.Globalization.CultureInfo.InvariantCulture), selected);

    public void SetSelected(string userId, bool selected)
    {
        // Null or whitespace ids are ignored for both selecting and deselecting.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        var normalized = userId.Trim();
        // Deselecting skips the snapshot check, so ids no longer listed can still be removed.
        if (!selected)
        {
            _selectedUserIds.Remove(normalized);
            return;
        }

        // Selecting requires the id in the current snapshot, found by a linear scan; unknown ids
        // are silently ignored.
        if (_people.Any(person => person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == normalized))
        {
            _selectedUserIds.Add(normalized);
        }
    }

    /// <summary>当前搜索词过滤后的候选清单；每次属性读取重算（调用方读一次
    /// Count/索引结果即可，不存缓存）。委托 <see cref="GroupColleaguePicker.Filter"/>。</summary>
    public IReadOnlyList<GroupColleagueItem> VisibleItems =>
        [.. GroupColleaguePicker.Filter(_people, _query)
            .Select(person =>
            {
                // Selection is looked up by the same invariant-culture id text used as the stored
                // key.
                var userId = person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return GroupColleaguePicker.ToItem(person, _selectedUserIds.Contains(userId));
            })];

    /// <summary>
    /// Lists the selection in snapshot order rather than the order of selecting, and only for ids
    /// present in the snapshot.
    /// </summary>
    public IReadOnlyList<string> SelectedUserIds =>
        [.. _people.Select(person => person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Where(_selectedUserIds.Contains)];
}
