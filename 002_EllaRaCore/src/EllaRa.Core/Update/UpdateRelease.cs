using EllaRa.Core.App;

namespace EllaRa.Core.Update;

/// <summary>The engine-neutral meaning of one update-feed entry, independent of the format it is read from.</summary>
public sealed record UpdateRelease
{
    /// <summary>Human-facing version: <c>0.6.2</c> or <c>0.7.0-beta.1</c>. Validated by <see cref="AppVersion.Parse"/> before it is compared.</summary>
    public required string Version { get; init; }

    /// <summary>Build number of the release; breaks ties between releases of the same version.</summary>
    public required int Build { get; init; }

    /// <summary>Where the release installer can be fetched. Checked against the official release host.</summary>
    public required Uri Url { get; init; }

    /// <summary>Exact byte length of the installer.</summary>
    public long Length { get; init; }

    /// <summary>SHA-256 of the installer.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Signature over the installer bytes.</summary>
    public required string Signature { get; init; }

    /// <summary>When the release was published. Informational.</summary>
    public DateTimeOffset? PublishedAt { get; init; }

    /// <summary>
    /// The lowest operating-system build this release runs on; <c>null</c> means the feed
    /// did not publish one.
    /// </summary>
    public int? MinimumOsBuild { get; init; }

    /// <summary>Release notes.</summary>
    public string Notes { get; init; } = string.Empty;

    /// <summary>Product name on the prompt and in success messages.</summary>
    public string ProductName => Brand.WindowName;
}
