using System.Text.Json;
using System.Text.Json.Serialization;

namespace EllaRa.Core.Capabilities;

/// <summary>Result order shared by local scanning and moderated remote queries.</summary>
public enum SkillHubSort
{
    /// <summary>
    /// Featured is the first member, so it is the default value.
    /// </summary>
    Featured,
    Popular,
    Newest,
}
