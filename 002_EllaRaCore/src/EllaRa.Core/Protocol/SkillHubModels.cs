/*
 * Holds one skill-hub listing as an immutable record and derives an owner handle, a reference, an
 * audit flag and a parsed update time from its raw fields.
 */
namespace EllaRa.Core.Protocol;

using System.Globalization;

public sealed record SkillHubInfo(
    string Owner,
    string OwnerName,
    string Slug,
    string OriginalName,
    string Url,
    long Downloads,
    int Stars,
    string Version,
    string UpdatedAt,
    string License,
    IReadOnlyList<string> Topics,
    string Audit,
    string AvatarUrl,
    string ReadmeUrl)
{
    public bool? Featured { get; init; }

    public string Handle => "@" + Owner;
    public string Reference => "@" + Owner + "/" + Slug;
    /// <summary>
    /// Compared case-insensitively, so "PASSED" also counts; any other value, including null, gives
    /// false.
    /// </summary>
    public bool AuditPassed => string.Equals(Audit, "passed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or unparseable UpdatedAt gives null; a timestamp without an offset is read as UTC
    /// rather than local time.
    /// </summary>
    public DateTimeOffset? Updated
        => !string.IsNullOrWhiteSpace(UpdatedAt)
           && DateTimeOffset.TryParse(UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
}
