using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// One row of an agent's share list, ready for a share panel to paint: who (<see cref="UserId"/>),
/// their name (<see cref="Name"/>), the role badge they carry (<see cref="RoleLabel"/>), whether
/// they may be removed, and the role they may be switched to (<see cref="SwitchToRole"/>).
/// </summary>
public sealed record AgentShareRow(AgentShare Share, bool CanRemove, string? SwitchToRole)
{
    /// <summary>The targetable id.</summary>
    public string? UserId => Share.UserId;

    /// <summary>The display name.</summary>
    public string Name => Share.DisplayName;

    /// <summary>The role badge, humanized.</summary>
    public string RoleLabel => Share.RoleLabel;

    /// <summary>The avatar initial.</summary>
    public string Initial => Name.Trim().Length > 0 ? Name.Trim()[..1] : "?";

    /// <summary>Whether the switch action is offered at all.</summary>
    public bool CanSwitchRole => SwitchToRole != null;

    /// <summary>The switch action's label.</summary>
    public string SwitchLabel =>
        SwitchToRole is { } role ? "改为" + AgentShareRules.RoleLabel(role) : string.Empty;
}

/// <summary>
/// Builds share rows for a panel, and decides when the add affordance appears.
/// </summary>
public static class AgentShareRows
{
    /// <summary>
    /// The rows for one member's panel: managers first, each group by name. Only the owner is
    /// offered a role switch.
    /// </summary>
    public static IReadOnlyList<AgentShareRow> Build(AgentShareList list)
    {
        var myRole = list.MyRole;
        // Managers sort before everyone else; within each group, names sort by the current
        // culture, so the order can differ between locales.
        return list.Shares
            .OrderBy(share => share.Role == "manager" ? 0 : 1)
            .ThenBy(share => share.DisplayName, StringComparer.CurrentCulture)
            .Select(share => new AgentShareRow(
                share,
                AgentShareRules.CanManage(myRole, share.Role),
                myRole == "owner"
                    ? (share.Role == "manager"
                        ? "collaborator"
                        : "manager")
                    : null))
            .ToList();
    }

    /// <summary>
    /// Whether the add affordance is offered at all: only when the given role may grant some role.
    /// </summary>
    public static bool CanAdd(string? myRole) => AgentShareRules.GrantableRoles(myRole).Count > 0;

    /// <summary>
    /// The people the add flow may offer: everyone given, minus those already on the list, the
    /// owner and the caller — the join is by id, never by name.
    /// </summary>
    public static IReadOnlyList<WebDirectoryPerson> Candidates(
        IEnumerable<WebDirectoryPerson> people, AgentShareList? list, string? myUserId)
    {
        // Ids are compared ordinally. The owner is added on its own, since it may not appear among
        // the shares.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        if (list is not null)
        {
            foreach (var share in list.Shares)
            {
                taken.Add(share.UserId);
            }
            if (list.OwnerUserId is { Length: > 0 } owner)
            {
                taken.Add(owner);
            }
        }
        if (myUserId is { Length: > 0 })
        {
            taken.Add(myUserId);
        }
        // Person ids are formatted with the invariant culture so they match the string user ids in
        // the taken set.
        return people.Where(person => !taken.Contains(person.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
    }
}
