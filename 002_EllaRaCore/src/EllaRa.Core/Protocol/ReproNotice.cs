using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>Role constants for group relationship rows and member rosters.</summary>
public static class GroupRoles
{
    /// <summary>The creator, who owns the group link and membership management.</summary>
    public const string Owner = "owner";

    /// <summary>A joined user with the fixed member conversation.</summary>
    public const string Member = "member";
}
