using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EllaRa.Core.Update;

/// <summary>A signed-in EllaRa identity projected into the allow-list's hashed ID space.</summary>
public sealed record PrereleaseIdentity(string DeviceId, string UserId);

/// <summary>
/// Preview users get a separate appcast plus a device/account allow-list. The
/// allow-list lives outside the installer on purpose: adding a second tester is
/// a write to the server, not a new package. IDs are SHA-256 hex and are never
/// stored in plaintext on the client.
/// </summary>
public static class PrereleaseChannel
{
    public const string InstallerPrefix = "EllaRa-Preview-Setup-";

    public static readonly Uri FeedUrl = new("https://updates.example/app/win/preview/appcast-win.xml");
    public static readonly Uri AllowListUrl = new("https://updates.example/app/win/preview/allow.json");
    public static readonly TimeSpan AllowListTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True only for a release whose package file name carries the preview
    /// installer prefix.
    /// </summary>
    public static bool IsPreviewInstaller(UpdateRelease release) =>
        Path.GetFileName(release.Url.AbsolutePath)
            .StartsWith(InstallerPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lower-case SHA-256 of an already-normalised identifier.</summary>
    public static string Hash(string id) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())));

    /// <summary>
    /// Fail-closed for every parse error, unknown schema, absent identity, or
    /// failed fetch. A false result must never mutate appcast validation.
    /// </summary>
    public static bool IsAllowed(string? allowListJson, PrereleaseIdentity? identity)
    {
        if (identity is null || string.IsNullOrWhiteSpace(allowListJson)) return false;
        try
        {
            using var document = JsonDocument.Parse(
                allowListJson, new JsonDocumentOptions { MaxDepth = 5 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetInt32() != 1)
            {
                return false;
            }
            return Contains(root, "devices", identity.DeviceId)
                || Contains(root, "accounts", identity.UserId);
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool Contains(JsonElement root, string property, string? id)
    {
        if (string.IsNullOrWhiteSpace(id)
            || !root.TryGetProperty(property, out var values)
            || values.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        var normalised = Hash(id);
        foreach (var value in values.EnumerateArray())
        {
            var stored = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Object when value.TryGetProperty("hash", out var explicitHash)
                    || value.TryGetProperty("sha256", out explicitHash) => explicitHash.ValueKind == JsonValueKind.String
                        ? explicitHash.GetString()
                        : null,
                _ => null,
            };
            var candidate = stored?.Trim();
            if (candidate is not null
                && candidate.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate["sha256:".Length..];
            }
            if (string.Equals(candidate, normalised, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
