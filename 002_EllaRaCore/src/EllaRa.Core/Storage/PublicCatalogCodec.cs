/*
 * Keeps an offline copy of the public capability catalog as JSON at
 * root/cache/public-catalog.json. PublicCatalogStore.Save encodes a snapshot with
 * PublicCatalogCodec and writes it through a temporary file. Load reads and decodes it, turning a
 * missing, unreadable or rejected file into null so callers see no cache. The codec writes a
 * format number, the catalog version, the save time in Unix milliseconds and the items. Decode
 * rejects a different format number, an empty version or an empty item list, and reads items back
 * with the parser used for server catalog events.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Storage;

/// <summary>
/// SavedAt is the local save time, stored in the file as Unix milliseconds.
/// </summary>
public sealed record PublicCatalogSnapshot(
    string Version, IReadOnlyList<PublicCapabilityItem> Items, DateTimeOffset SavedAt);

public sealed class PublicCatalogStore : IPublicCatalogStore
{
    const string CacheDirectory = "cache";
    const string FileName = "public-catalog.json";

    public PublicCatalogStore(string root)
    {
        Path = System.IO.Path.Combine(root, CacheDirectory, FileName);
    }

    /// <summary>
    /// Uses AppPaths.Default as the root.
    /// </summary>
    public PublicCatalogStore() : this(AppPaths.Default) { }

    public string Path { get; }

    public PublicCatalogSnapshot? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }
            // Decode can itself return null, which callers get as "no cache".
            return PublicCatalogCodec.Decode(File.ReadAllBytes(Path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                                or System.Text.Json.JsonException)
        {
            // IO, permission and JSON parse failures read as no cache, just like a missing file.
            // Other exception types propagate.
            return null;
        }
    }

    public void Save(PublicCatalogSnapshot snapshot)
    {
        // Path always has a directory part because it is combined from root and two more segments.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Writing the full content to a .tmp file and then moving it over the target means a
        // failed write leaves the previous cache file untouched, not truncated.
        var temp = Path + ".tmp";
        File.WriteAllBytes(temp, PublicCatalogCodec.Encode(snapshot));
        File.Move(temp, Path, overwrite: true);
    }
}

/// <summary>公开市场的离线快照。设备账号和身份永不入缓存。</summary>
public static class PublicCatalogCodec
{
    /// <summary>
    /// Files carrying any other format number decode to null, so a stale layout is discarded
    /// instead of misparsed.
    /// </summary>
    const int FormatVersion = 2;

    public static byte[] Encode(PublicCatalogSnapshot snapshot)
    {
        var items = new JsonArray();
        foreach (var item in snapshot.Items)
        {
            items.Add(Encode(item));
        }
        return Json.Encode(new JsonObject
        {
            ["format"] = FormatVersion,
            ["version"] = snapshot.Version,
            ["saved_at"] = snapshot.SavedAt.ToUnixTimeMilliseconds(),
            ["items"] = items,
        });
    }

    public static PublicCatalogSnapshot? Decode(ReadOnlySpan<byte> utf8)
    {
        var value = Json.Dictionary(utf8);
        if (value is null || Json.Int(value["format"]) != FormatVersion)
        {
            return null;
        }
        var version = Json.String(value["version"]);
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }
        // Items go through ServerEventParser.ParsePublicCatalog, so the field names written by
        // Encode(item) must stay in step with that parser. If no items come back, the whole
        // snapshot is rejected.
        var items = ServerEventParser.ParsePublicCatalog(value["items"]);
        if (items.Count == 0)
        {
            return null;
        }
        // A saved_at that Json.Long does not yield as a number becomes the Unix epoch, so the
        // snapshot still loads but looks as old as possible.
        var savedAt = Json.Long(value["saved_at"]) is { } milliseconds
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : DateTimeOffset.UnixEpoch;
        return new PublicCatalogSnapshot(version, items, savedAt);
    }

    public static JsonObject Encode(PublicCapabilityItem item)
    {
        var inputs = new JsonArray();
        foreach (var input in item.Inputs)
        {
            inputs.Add(new JsonObject
            {
                ["name"] = input.Name,
                ["title"] = input.Title,
                ["description"] = input.Description,
                ["required"] = input.Required,
                ["secret"] = input.Secret,
                ["help_url"] = input.HelpUrl,
            });
        }
        var value = new JsonObject
        {
            ["key"] = item.Key,
            ["name"] = item.Name,
            ["summary"] = item.Summary,
            ["source"] = item.Source,
            ["auth"] = item.Auth,
            ["icon"] = item.Icon,
            ["doc_url"] = item.DocUrl,
            ["category"] = item.Category,
            ["publisher"] = item.Publisher,
            ["aliases"] = item.Aliases,
            ["review"] = item.Review,
            ["installable"] = item.Installable,
            ["reason"] = item.Reason,
            ["inputs"] = inputs,
            ["oauth"] = item.Oauth,
            ["mcp_servers"] = Names(item.McpServers),
            ["skills"] = Names(item.Skills),
        };
        // The hub object is written only when the item has one. Otherwise the key is absent from
        // the JSON, not null.
        if (item.Hub is { } hub)
        {
            value["hub"] = new JsonObject
            {
                ["owner"] = hub.Owner,
                ["owner_name"] = hub.OwnerName,
                ["slug"] = hub.Slug,
                ["original_name"] = hub.OriginalName,
                ["url"] = hub.Url,
                ["downloads"] = hub.Downloads,
                ["stars"] = hub.Stars,
                ["version"] = hub.Version,
                ["updated_at"] = hub.UpdatedAt,
                ["license"] = hub.License,
                ["topics"] = Names(hub.Topics),
                ["audit"] = hub.Audit,
                ["avatar_url"] = hub.AvatarUrl,
                ["readme_url"] = hub.ReadmeUrl,
                ["featured"] = hub.Featured,
            };
        }
        return value;
    }

    /// <summary>
    /// Used for the MCP server, skill and hub topic lists, copying each string into a JSON array in
    /// order.
    /// </summary>
    static JsonArray Names(IReadOnlyList<string> names)
    {
        var array = new JsonArray();
        foreach (var name in names)
        {
            array.Add(name);
        }
        return array;
    }
}
