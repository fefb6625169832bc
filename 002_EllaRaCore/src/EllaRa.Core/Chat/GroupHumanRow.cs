/*
 * Immutable display data for one human member row, including a one-character avatar initial.
 */
namespace EllaRa.Core.Chat;

/// <summary>布局 ②「人（N）」标题下的一行人类成员。</summary>
public sealed record GroupHumanRow(
    string UserId,
    string Name,
    string RoleLabel,
    string StateLabel,
    bool IsMe,
    bool CanKick)
{
    /// <summary>
    /// Falls back to "?" when the name is blank after trimming.
    /// </summary>
    public string Initial => Name.Trim().Length > 0 ? Name.Trim()[..1] : "?";
}
