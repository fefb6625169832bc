namespace EllaRa.Core.App;

using System.Collections.Generic;
using EllaRa.Core.Protocol;

// Results of the follow-ups that may run after a publish. They are kept apart from
// `BotPublishResult` because sharing and enabling routines are separate steps.

/// <summary>Result of publishing the agent's Bot Card (create or new version). Carries
/// the share URL and the explicit <c>Visibility</c> of the published card.</summary>
public sealed record BotPublishResult(
    string TemplateId, int Version, string ShareUrl, string Visibility,
    IReadOnlyList<string> Warnings);

/// <summary>The agent's Bot Card as it currently stands: id, name, version, visibility
/// and share link.</summary>
public sealed record BotDraftExisting(
    string Id, string Name, int Version, string Visibility, string ShareUrl);

/// <summary>Result of enabling the agent's routines: the agent id, whether they were
/// enabled, and the outcome for each routine.</summary>
public sealed record BotRoutinesResult(
    string AgentId, bool Enabled,
    IReadOnlyList<BotRoutineOutcome> Routines);
