using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

/// <summary>One routine a bot import considered.</summary>
public sealed record BotRoutineOutcome(string Name, string Cron, bool Ok, string? Error, bool Enabled = false);

/// <summary>
/// What <c>adl bot import</c> did: one template version, instantiated
/// into one agent.
/// </summary>
public sealed record BotImportResult(
    string TemplateId,
    string TemplateName,
    string AgentId,
    string AgentName,
    bool Instructions,
    bool Memory,
    IReadOnlyList<string> SkillsReady,
    IReadOnlyList<string> SkillsMissing,
    IReadOnlyList<string> Integrations,
    IReadOnlyList<BotRoutineOutcome> Routines,
    IReadOnlyList<string> Errors)
{
    /// <summary>True when the imported routines were admitted paused.</summary>
    public bool RoutinesPaused { get; init; }

    /// <summary>The template version that was imported.</summary>
    public int TemplateVersion { get; init; }
}
