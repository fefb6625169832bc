using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;
namespace EllaRa.Core.Workspace;
public sealed record WorkspaceDevice(
    string DeviceId,
    string Name,
    string Platform,
    bool Online = false,
    bool Granted = false,
    DateTimeOffset? LastSeenAt = null,
    IReadOnlyList<string>? Methods = null,
    bool IsCurrent = false)
{
    public IReadOnlyList<string> Methods
    {
        get; init;
    } = Methods ?? Array.Empty<string>();

    /// Agent ids allowed to use this computer. Never expose this across accounts.
    public IReadOnlyList<string> SharedAgentIds
    {
        get; init;
    } = Array.Empty<string>();

    /// Only computers can receive capabilities. Phones and browsers are controllers,
    /// not execution candidates.
    public bool IsWeb => Platform.Trim().ToLowerInvariant() is "web" or "browser";
    /// <summary>
    /// Phones, tablets and browsers can never be shared to agents, whatever their Online or Granted
    /// state.
    /// </summary>
    public bool CanShareToAgents => !IsHandheld && !IsWeb;

    public bool IsSharedWith(string? agentId)
    {
        var id = DeviceShare.NormalizeAgentId(agentId);
        // Ids are normalized before comparing. An id that normalizes to empty never matches, and
        // the comparison is ordinal after normalization.
        return id.Length > 0 && SharedAgentIds.Contains(id, StringComparer.Ordinal);
    }

    /// <summary>
    /// With a blank name, the first 8 characters of DeviceId are shown. A shorter id is shown
    /// whole.
    /// </summary>
    public string DisplayName => Name.Trim().Length > 0 ? Name.Trim() : DeviceId[..Math.Min(DeviceId.Length, 8)];

    /// <summary>
    /// An unrecognized platform is shown as given, trimmed and lowercased.
    /// </summary>
    public string PlatformLabel => Platform.Trim().ToLowerInvariant() switch
    {
        "windows" or "win32" or "win" => "Windows",
        "macos" or "mac" or "osx" or "darwin" => "macOS",
        "ios" or "iphone" or "ipad" => "iOS",
        "android" => "Android",
        "linux" => "Linux",
        "browser" or "web" => "网页",
        "" => "未知系统",
        var value => value
    };

    /// "在线" and "离线" mean one thing for every device: whether the device
    /// can be reached over the network right now. That is separate from
    /// whether one can be controlled — a phone is never controllable, and a
    /// computer that has not granted approval is online even though it cannot
    /// be driven yet.
    public string StatusText
    {
        get
        {
            if (!Online)
            {
                return LastSeenAt is { } ago
                    ? "离线 · " + WorkspaceSize.TimeLabel(ago.ToLocalTime(), DateTimeOffset.Now.ToLocalTime())
                    : "离线";
            }
            if (IsHandheld)
            {
                return "在线";
            }
            return Granted ? "在线 · 可控制" : "在线 · 未授权控制";
        }
    }

    /// Short enough for the narrow phone layout where the detail line has no room.
    public string ShortStatus => Online
        ? IsHandheld ? $"{PlatformLabel} · 在线" : $"{PlatformLabel} · {(Granted ? "可控制" : "未授权")}"
        : StatusText;

    /// Long form for the picker, the device detail page, and the done sheet.
    public string DetailText => $"{DisplayName} · {PlatformLabel} · {StatusText}";
    public bool IsHandheld => Platform.Trim().ToLowerInvariant() is "ios" or "iphone" or "ipad" or "android";
    public bool CanControl => Online && Granted;
}

public readonly record struct DeviceBands(
    IReadOnlyList<WorkspaceDevice> Online,
    IReadOnlyList<WorkspaceDevice> Offline);

public static class WorkspaceDevices
{
    /// <summary>
    /// A null payload gives an empty list. Items that are not objects, or have no id under any of
    /// the three keys, are skipped.
    /// </summary>
    public static IReadOnlyList<WorkspaceDevice> Parse(JsonObject? payload, string currentDeviceId = "")
    {
        if (payload is null)
        {
            return Array.Empty<WorkspaceDevice>();
        }
        var result = new List<WorkspaceDevice>();
        foreach (var node in Json.Array(payload["devices"]) ?? new JsonArray())
        {
            if (node is not JsonObject item)
            {
                continue;
            }
            // The first of the three id spellings that is present wins.
            var id = Json.String(item["device_id"]) ?? Json.String(item["deviceId"]) ?? Json.String(item["id"]);
            if (id is null)
            {
                continue;
            }
            var methods = (Json.Array(item["methods"]) ?? new JsonArray())
                .Select(method => Json.String(method))
                .Where(method => method is { Length: > 0 })
                .Select(method => method!)
                .ToList();
            var shared = (Json.Array(item["shared_agent_ids"]) ?? new JsonArray())
                .Select(agent => DeviceShare.NormalizeAgentId(Json.String(agent)))
                .Where(agent => agent.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Unlike Granted, a missing "online" field counts as online; only an explicit false
            // marks the device offline.
            result.Add(new WorkspaceDevice(
                id,
                Json.String(item["device_name"]) ?? Json.String(item["name"]) ?? Json.String(item["hostname"]) ?? string.Empty,
                Json.String(item["platform"]) ?? string.Empty,
                item["online"] is null || Json.Bool(item["online"]),
                Json.Bool(item["granted"]) || methods.Contains("exec.run") || methods.Contains("files.write"),
                ParseStamp(item["last_seen"] ?? item["last_seen_at"] ?? item["seen"]),
                methods,
                currentDeviceId.Length > 0 && string.Equals(id, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                SharedAgentIds = shared
            });
        }
        // The result goes through Sort, so duplicates are already collapsed and the current device
        // is first.
        return Sort(result);
    }

    public static string Summary(IEnumerable<WorkspaceDevice> devices)
    {
        // Materializes once so the two counts below do not enumerate a lazy sequence twice.
        var items = devices as IReadOnlyCollection<WorkspaceDevice> ?? devices.ToList();
        // No devices gives an empty summary, not "全部离线".
        if (items.Count == 0)
        {
            return string.Empty;
        }
        var online = items.Count(device => device.Online);
        return online > 0 ? $"{online} 台在线" : "全部离线";
    }

    /// The current device first, online before offline, then by name, so two
    /// listings of the same account never disagree about the order.
    ///
    /// Offline machines are kept, not dropped, so they stay visible rather
    /// than silently disappearing from the list.
    public static DeviceBands Band(IEnumerable<WorkspaceDevice> devices)
    {
        // Banding after Sort keeps the current device at the top of its band and keeps name order
        // within each band.
        var ordered = Sort(devices);
        return new DeviceBands(
            ordered.Where(device => device.Online).ToList(),
            ordered.Where(device => !device.Online).ToList());
    }

    public static string OfflineFoldTitle(int count) => count > 0 ? $"已离线 · {count}" : string.Empty;

    public static IReadOnlyList<WorkspaceDevice> Sort(IEnumerable<WorkspaceDevice> devices)
    {
        // Collapse runs before ordering, so duplicates are removed before the display order is
        // decided.
        return Collapse(devices)
            .OrderBy(device => device.IsCurrent ? 0 : 1)
            .ThenBy(device => device.Online ? 0 : 1)
            .ThenBy(device => device.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// Folds rows that are the same physical computer into one. The relay keeps
    /// a row for every device id a machine has ever signed in from, so a single
    /// install left to idle can accumulate dozens of offline duplicates.
    /// Identity is name + platform; within a group the row that is live,
    /// currently in use, or most recently seen wins.
    public static IReadOnlyList<WorkspaceDevice> Collapse(IEnumerable<WorkspaceDevice> devices)
    {
        // This ordering puts the preferred row of each identity first: current, then online, then
        // most recently seen. A row with no timestamp sorts last.
        var ordered = devices
            .OrderBy(device => device.IsCurrent ? 0 : 1)
            .ThenBy(device => device.Online ? 0 : 1)
            .ThenByDescending(device => device.LastSeenAt ?? DateTimeOffset.MinValue)
            .ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<WorkspaceDevice>(ordered.Count);
        foreach (var device in ordered)
        {
            var key = IdentityKey(device);
            // Online and current rows are always kept, even when their key was already seen. Two
            // live machines that share a name and platform both stay listed; only offline,
            // non-current repeats are dropped.
            if (device.Online || device.IsCurrent || key is null || !seen.Contains(key))
            {
                if (key is not null)
                {
                    seen.Add(key);
                }
                result.Add(device);
            }
        }
        return result;
    }

    /// Null when the device has no usable name to identify it by; such rows are
    /// never collapsed away.
    private static string? IdentityKey(WorkspaceDevice device)
    {
        var name = device.Name.Trim();
        // The key uses PlatformLabel, so "mac" and "darwin" rows group together. The "\0"
        // separator keeps name and platform from running into each other.
        return name.Length > 0 ? device.PlatformLabel.ToLowerInvariant() + "\0" + name.ToLowerInvariant() : null;
    }

    private static DateTimeOffset? ParseStamp(JsonNode? node)
    {
        var value = Json.Long(node);
        // Null, zero and negative stamps all mean "not seen".
        if (value is not > 0)
        {
            return null;
        }
        try
        {
            // Values at or above 10^12 are read as milliseconds. A current stamp in seconds is
            // near 1.7×10^9, far below the cut. Values out of DateTimeOffset range give null.
            return value >= 1_000_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(value.Value) : DateTimeOffset.FromUnixTimeSeconds(value.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
