using EllaRa.Core.App;
using EllaRa.Core.Storage;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EllaRa.Core.Update;

/// <summary>
/// The updater's own preference file: the declined version, the automatic check
/// and install switches, the last check time, a snoozed prompt and the recorded build.
/// </summary>
/// <remarks>
/// Every write rewrites the whole file through a temporary file, so callers own
/// their keys and leave the rest alone. Best-effort throughout: a read that fails
/// reads as the default, and a write that cannot land is dropped.
/// </remarks>
public sealed class UpdatePrefs
{
    private const string SkippedKey = "skippedVersion";
    private const string AutoCheckKey = "autoCheck";
    private const string LastCheckKey = "lastCheckedAt";
    private const string BuildKey = "currentBuild";
    private const string SnoozeKey = "snoozedPrompt";
    private const string AutoInstallKey = "autoInstallWhenIdle";

    /// <summary>How long a dismissed prompt waits before the same release may surface again.</summary>
    public static readonly TimeSpan SnoozeDuration = TimeSpan.FromHours(24);

    /// <param name="path">The update file. Parameterised for tests; defaults under <see cref="EllaRa.Core.Storage.AppPaths.Default"/>.</param>
    public UpdatePrefs(string path) => Path = path;

    /// <summary>Creates the instance bound to the update file under <see cref="EllaRa.Core.Storage.AppPaths.Default"/>.</summary>
    public UpdatePrefs() : this(System.IO.Path.Combine(AppPaths.Default, "update.json")) { }

    /// <summary>The file this instance reads and rewrites whole.</summary>
    public string Path { get; }

    /// <summary>
    /// The declined version, or <c>null</c>; a missing or corrupt file, or a stored value
    /// that is not a parseable version, all read as none declined.
    /// </summary>
    public string? LoadSkippedVersion()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            // A non-string stored value makes GetValue throw InvalidOperationException, which the
            // filter below turns into null.
            var value = (JsonNode.Parse(File.ReadAllText(Path)) as JsonObject)?[SkippedKey]?.GetValue<string>();
            // The raw stored text is returned only when it parses as a version, so Plan never sees
            // junk.
            return AppVersion.Parse(value) is null ? null : value;
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>Persists the declined version.</summary>
    public void SaveSkippedVersion(string version) => Write(node => node[SkippedKey] = version);

    /// <summary>Whether the startup background check is enabled. Defaults to on.</summary>
    public bool LoadAutoCheck()
    {
        var flag = Read(AutoCheckKey) as JsonValue;
        // Only an explicit JSON false disables the check. A missing key, an unreadable file, or a
        // non-boolean value all read as enabled.
        return flag is null || !flag.TryGetValue<bool>(out var value) || value;
    }

    /// <summary>Persists the automatic check preference.</summary>
    public void SaveAutoCheck(bool enabled) => Write(node => node[AutoCheckKey] = enabled);

    /// <summary>Whether full updates install themselves once idle. Defaults to on.</summary>
    public bool LoadAutoInstallWhenIdle()
    {
        var flag = Read(AutoInstallKey) as JsonValue;
        return flag is null || !flag.TryGetValue<bool>(out var value) || value;
    }

    /// <summary>Persists the automatic install preference.</summary>
    public void SaveAutoInstallWhenIdle(bool enabled) => Write(node => node[AutoInstallKey] = enabled);

    /// <summary>The wall-clock moment of the last background check, or <c>null</c> if none has run.</summary>
    public DateTimeOffset? LoadLastChecked()
    {
        var value = Read(LastCheckKey) as JsonValue;
        // Reads the round-trip "o" string written by SaveLastChecked. Any other type or format
        // reads as never checked.
        return value is not null && value.TryGetValue<string>(out var raw) &&
               DateTimeOffset.TryParse(raw, out var at)
            ? at
            : null;
    }

    /// <summary>Records when the background check last ran.</summary>
    public void SaveLastChecked(DateTimeOffset at) => Write(node => node[LastCheckKey] = at.ToString("o"));

    /// <summary>
    /// The end of a dismissal for <paramref name="version"/>, or <c>null</c> when
    /// that version has not been dismissed or its record is unreadable.
    /// </summary>
    public DateTimeOffset? LoadSnoozedUntil(string version)
    {
        // Only one snooze record exists, keyed on the exact version string. A newer snooze
        // replaces it, and a different version reads as not snoozed.
        if (Read(SnoozeKey) is not JsonObject snooze
            || TextOf(snooze["version"]) != version
            || TextOf(snooze["until"]) is not { } raw
            || !DateTimeOffset.TryParse(raw, out var until))
            return null;
        return until;
    }

    /// <summary>Hides <paramref name="version"/>'s prompt until <paramref name="until"/>.</summary>
    public void SaveSnoozed(string version, DateTimeOffset until) =>
        Write(node => node[SnoozeKey] = new JsonObject { ["version"] = version, ["until"] = until.ToString("o") });

    /// <summary>
    /// The build recorded as installed for <paramref name="version"/>, or
    /// <c>null</c> when none has been recorded, the record is for another version,
    /// or the file is unreadable.
    /// </summary>
    public int? LoadCurrentBuild(string version)
    {
        // The build must be a positive int stored beside the matching version string. Zero,
        // negatives or strings read as unrecorded.
        if (Read(BuildKey) is not JsonObject build
            || TextOf(build["version"]) != version
            || build["build"] is not JsonValue value
            || !value.TryGetValue<int>(out var number)
            || number <= 0)
            return null;
        return number;
    }

    /// <summary>Records the build observed for <paramref name="version"/>.</summary>
    public void SaveCurrentBuild(string version, int build) =>
        Write(node => node[BuildKey] = new JsonObject { ["version"] = version, ["build"] = build });

    private static string? TextOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private JsonNode? Read(string key)
    {
        try
        {
            // Every read reparses the whole file, so values written by another instance are seen
            // at once.
            return !File.Exists(Path) ? null : (JsonNode.Parse(File.ReadAllText(Path)) as JsonObject)?[key];
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException or InvalidOperationException or NotSupportedException) { return null; }
    }

    private void Write(Action<JsonObject> mutate)
    {
        try
        {
            JsonObject node;
            try
            {
                // A corrupt file or a non-object root starts fresh. The rewrite then holds only
                // this call's key, and earlier keys are lost. An I/O failure here is not caught by
                // this inner catch, so it reaches the outer catch and drops the write.
                node = File.Exists(Path) ? JsonNode.Parse(File.ReadAllText(Path)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch (JsonException) { node = new JsonObject(); }
            mutate(node);
            // The folder may not exist before the first write.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Writing to a sibling temporary file and moving it over the target means a reader
            // sees either the old file or the new one, never a half-written file.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, node.ToJsonString());
            File.Move(temp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }
}
