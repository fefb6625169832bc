/*
 * Keeps per-agent local profiles (alias, title, bio, hidden flag) in a dictionary loaded once from
 * a JSON file and rewritten in full after each change. Update and Forget change the dictionary and
 * save under the lock, then raise Changed, plus HiddenChanged when the hidden flag flipped.
 * Profiles equal to the empty default are removed rather than stored, so the file holds only
 * agents that have something set.
 */
using System.IO;
using System.Text.Json;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.App.ViewModels;

/// <summary>本机给一只助手记的资料：别名、头衔、简介，以及是否从侧栏隐藏。</summary>
public sealed record AgentProfile(string Alias = "", string Title = "", string Bio = "", bool Hidden = false)
{
    public static readonly AgentProfile Empty = new();

    /// <summary>
    /// Record value equality: any profile whose four fields all equal the defaults counts as empty.
    /// </summary>
    public bool IsEmpty => this == Empty;
}

/// <summary>
/// 本机的助手资料（别名、隐藏等），按助手 id 存在 AppPaths.Default 下的一个 JSON 文件里。
/// 改了资料发 <see cref="Changed"/>；隐藏状态变了另发 <see cref="HiddenChanged"/>。
/// </summary>
public sealed class AgentProfileStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, AgentProfile> _profiles;

    public AgentProfileStore() : this(Path.Combine(AppPaths.Default, "agent-profiles.json")) { }

    public AgentProfileStore(string path)
    {
        _path = path;
        _profiles = Load(path);
    }

    public event Action? Changed;
    public event Action? HiddenChanged;

    public AgentProfile Get(string agentId)
    {
        // Keys are compared ordinally and case-sensitively. Unknown ids get the shared Empty
        // instance.
        lock (_gate) return _profiles.TryGetValue(agentId, out var profile) ? profile : AgentProfile.Empty;
    }

    /// <summary>侧栏 / 标题上显示的名字：本机别名优先，否则是服务器给的名字。</summary>
    public string VisibleName(AgentSummary agent)
        => Get(agent.Id).Alias.Trim() is { Length: > 0 } alias ? alias : agent.DisplayName;

    public bool IsHidden(string agentId) => Get(agentId).Hidden;

    /// <summary>改一只助手的资料；真的变了才落盘并通知，返回是否变了。</summary>
    public bool Update(string agentId, Func<AgentProfile, AgentProfile> change)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        AgentProfile before, after;
        lock (_gate)
        {
            before = _profiles.TryGetValue(agentId, out var current) ? current : AgentProfile.Empty;
            after = change(before);
            // An equal record (compared by value) means nothing changed: no save and no events.
            if (after == before) return false;
            if (after.IsEmpty) _profiles.Remove(agentId);
            else _profiles[agentId] = after;
            Save();
        }
        Changed?.Invoke();
        if (before.Hidden != after.Hidden) HiddenChanged?.Invoke();
        return true;
    }

    /// <summary>服务器上已经没有这只助手了：本机资料一并丢掉。</summary>
    public void Forget(string agentId)
    {
        bool wasHidden;
        lock (_gate)
        {
            // An unknown id returns early, without saving or raising events.
            if (!_profiles.Remove(agentId, out var gone)) return;
            wasHidden = gone.Hidden;
            Save();
        }
        Changed?.Invoke();
        if (wasHidden) HiddenChanged?.Invoke();
    }

    private void Save()
    {
        // I/O and permission errors are swallowed. The change stays in memory, and the next
        // successful save writes the whole dictionary.
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The JSON goes to a sibling .tmp file first and is then moved over the target with
            // overwrite. This replaces the real file in one step instead of leaving it
            // half-written.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_profiles, Json));
            File.Move(temp, _path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static Dictionary<string, AgentProfile> Load(string path)
    {
        try
        {
            // A missing, unreadable or malformed file, or one that deserializes to null, yields an
            // empty store. Loaded entries are copied into a dictionary with an ordinal comparer.
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, AgentProfile>>(File.ReadAllText(path)) is { } stored)
                return new Dictionary<string, AgentProfile>(stored, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new Dictionary<string, AgentProfile>(StringComparer.Ordinal);
    }
}
