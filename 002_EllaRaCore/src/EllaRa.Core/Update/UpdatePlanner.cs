namespace EllaRa.Core.Update;

/// <summary>The outcome of checking the feed against the running build.</summary>
public enum UpdateVerdict
{
    /// <summary>The running build is the newest, or nothing trustworthy is on offer.</summary>
    UpToDate,
    /// <summary>A newer release exists but this operating-system build is below its minimum.</summary>
    OsTooOld,
    /// <summary>A newer release the user has already declined, silently.</summary>
    Skipped,
    /// <summary>A newer release to ask about.</summary>
    Prompt,
}

/// <summary>The verdict of an update check and the release it refers to.</summary>
/// <param name="Release">Set when the verdict is <see cref="UpdateVerdict.Prompt"/> or <see cref="UpdateVerdict.Skipped"/>.</param>
public sealed record UpdatePlan(UpdateVerdict Verdict, UpdateRelease? Release)
{
    /// <summary>The no-candidate plan.</summary>
    public static readonly UpdatePlan None = new(UpdateVerdict.UpToDate, null);
}

/// <summary>
/// Picks the newest release the feed offers and names it as a prompt or not,
/// the automatic check's one decision. Pure: no network, no clock, no disk.
/// </summary>
public static class UpdatePlanner
{
    /// <summary>
    /// Releases that cannot be the basis for a prompt: unparseable versions, a
    /// host that is not the official release host, and versions the running build
    /// is not actually behind. Dropping all three is what keeps a hostile feed from
    /// pointing the prompt at an arbitrary download URL.
    /// </summary>
    public static UpdatePlan Plan(
        IReadOnlyList<UpdateRelease> releases, AppVersion current, string? skippedVersion, int osBuild)
    {
        ArgumentNullException.ThrowIfNull(releases);
        UpdateRelease? best = null;
        var bestVersion = current;
        var osTooOld = false;
        foreach (var release in releases)
        {
            // Parse comes first, because an unparseable version cannot be compared. An equal or
            // older version, or an untrusted host, is never a candidate.
            if (AppVersion.Parse(release.Version) is not { } version || version <= current || !IsAllowed(release.Url))
                continue;
            // An osBuild of 0 or less means the build is unknown, so the floor is not enforced. A
            // release that is too new is remembered: if nothing else qualifies, the verdict is
            // OsTooOld rather than UpToDate.
            if (release.MinimumOsBuild is { } floor && osBuild > 0 && osBuild < floor)
            {
                osTooOld = true;
                continue;
            }
            // For the same version, the higher build wins. For example, 0.6.2 build 7 beats 0.6.2
            // build 5.
            if (best is null || version > bestVersion || (version == bestVersion && release.Build > best.Build))
                (best, bestVersion) = (release, version);
        }
        if (best is null)
            return osTooOld ? new UpdatePlan(UpdateVerdict.OsTooOld, null) : UpdatePlan.None;
        // A skip covers versions only, not builds. With 0.6.2 declined, 0.6.2 build 9 stays
        // Skipped while 0.6.3 prompts. An unparseable stored skip declines nothing.
        if (AppVersion.Parse(skippedVersion) is { } skipped && bestVersion <= skipped)
            return new UpdatePlan(UpdateVerdict.Skipped, best);
        return new UpdatePlan(UpdateVerdict.Prompt, best);
    }

    /// <summary>
    /// The release that supersedes <paramref name="held"/>, or <c>null</c> when the
    /// held release is still the newest the feed offers.
    /// </summary>
    public static UpdateRelease? Supersedes(
        UpdateRelease held, IReadOnlyList<UpdateRelease> releases, AppVersion current, int osBuild)
    {
        ArgumentNullException.ThrowIfNull(held);
        // No skipped version is passed, so a release the user declined can still supersede the
        // held one.
        var plan = Plan(releases, current, null, osBuild);
        // Only a Prompt plan carries a candidate worth comparing; OsTooOld and UpToDate never
        // supersede.
        if (plan.Verdict != UpdateVerdict.Prompt || plan.Release is not { } candidate)
            return null;
        var heldVersion = AppVersion.Parse(held.Version);
        // If the held version is unparseable, any prompt candidate replaces it.
        return AppVersion.Parse(candidate.Version) is { } version &&
               (heldVersion is not { } h || version > h || (version == h && candidate.Build > held.Build))
            ? candidate
            : null;
    }

    private static bool IsAllowed(Uri? url) => UpdateFeed.IsTrustedUrl(url);
}
