using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Update;

public static class UpdateFeed
{
    /// The origin whose port an update feed or package URL must use.
    public static readonly Uri AllowedOrigin = new("https://updates.example");

    /// <summary>
    /// True only for an https URL on our own host, with no userinfo smuggled in
    /// front of it. A feed that fails this is ignored outright — never "tried anyway".
    /// </summary>
    public static bool IsTrustedUrl(Uri url) =>
        url.IsAbsoluteUri
        && string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
        && EllaRaApi.IsTrustedHost(url.Host)
        && url.Port == AllowedOrigin.Port
        && string.IsNullOrEmpty(url.UserInfo);

    /// <summary>
    /// Parses an appcast feed. Malformed XML yields an empty list rather than
    /// throwing: a broken update source must never take the caller down with it.
    /// </summary>
    public static IReadOnlyList<UpdateRelease> Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return [];

        XDocument document;
        try
        {
            // DTD processing is prohibited outright: a feed has no business defining
            // entities, and a hostile one could otherwise balloon memory (billion
            // laughs) or fetch an external resource.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true,
            };
            using var stream = new StringReader(xml);
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader);
        }
        catch (Exception error) when (error is XmlException or InvalidOperationException)
        {
            return [];
        }

        var releases = new List<UpdateRelease>();
        foreach (var item in document.Descendants("item"))
        {
            var release = ParseItem(item);
            if (release is not null) releases.Add(release);
        }

        // Newest build first, regardless of feed order. Callers pick [0]; never [^1].
        releases.Sort((left, right) => right.Build.CompareTo(left.Build));
        return releases;
    }

    /// <summary>
    /// The newest release that is actually installable on this platform, or null.
    /// </summary>
    public static UpdateRelease? PickUpdate(IEnumerable<UpdateRelease> releases, int currentBuild, int currentOsBuild)
    {
        UpdateRelease? best = null;
        foreach (var release in releases)
        {
            if (release.Build <= currentBuild) continue;
            if (release.MinimumOsBuild is { } minimum && currentOsBuild < minimum) continue;
            if (best is null || release.Build > best.Build) best = release;
        }
        return best;
    }

    private static UpdateRelease? ParseItem(XElement item)
    {
        // Sparkle-style appcasts carry the payload attributes on <enclosure>.
        var enclosure = item.Element("enclosure");
        if (enclosure is null) return null;

        var url = SafeUrl(Attribute(enclosure, "url"));
        if (url is null) return null;

        var sha256 = NormalizeHex(Attribute(enclosure, "sha256"));
        if (sha256 is null) return null;

        var signature = Attribute(enclosure, "signature").Trim();
        if (signature.Length == 0) return null;

        if (ParseInt(Text(item, "build")) is not { } build || build <= 0) return null;

        var version = Text(item, "version").Trim();
        if (version.Length == 0) version = Text(item, "title").Trim();
        if (version.Length == 0) return null;

        return new UpdateRelease
        {
            Version = version,
            Build = build,
            Url = url,
            Length = ParseLong(Attribute(enclosure, "length")) ?? 0,
            Sha256 = sha256,
            Signature = signature,
            PublishedAt = ParseDate(Text(item, "pubDate")),
            MinimumOsBuild = ParseInt(Text(item, "minimumOsBuild")),
            Notes = Text(item, "description").Trim(),
        };
    }

    /// An advertised URL has to pass the host check — otherwise an appcast is a
    /// redirect to anywhere.
    private static Uri? SafeUrl(string raw)
    {
        var value = raw.Trim();
        if (value.Length == 0 || !Uri.TryCreate(value, UriKind.Absolute, out var url)) return null;
        return IsTrustedUrl(url) ? url : null;
    }

    /// 64 hex characters, nothing else: no whitespace, no base64, no uppercase X.
    private static string? NormalizeHex(string raw)
    {
        var value = raw.Trim();
        if (value.Length != 64) return null;
        foreach (var c in value)
        {
            var hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex) return null;
        }
        return value.ToLowerInvariant();
    }

    private static string Attribute(XElement element, string name) =>
        element.Attribute(name)?.Value ?? string.Empty;

    private static string Text(XElement item, string name) =>
        item.Element(name)?.Value ?? string.Empty;

    private static int? ParseInt(string raw) =>
        int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static long? ParseLong(string raw) =>
        long.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static DateTimeOffset? ParseDate(string raw) =>
        DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
}
