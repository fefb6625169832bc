/*
 * Persists the session, per-agent caches and the archive as encrypted files under one root. Each
 * save encodes through SnapshotCodec, encrypts with the protector outside the lock, then writes
 * under the lock. Each load reads the bytes under the lock, decrypts outside it, and lets the
 * codec decode. The lock serializes file access within one instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Storage;

/// <summary>
/// 加密落盘的本机快照：登录会话、每个 Agent 的聊天缓存、归档。
/// 文件内容是 <see cref="SnapshotCodec"/> 的 JSON 经 <see cref="ISecretProtector"/> 加密后的字节；
/// 解不开、读不懂的文件一律当作没有（调用方会重新登录或重新拉历史）。写入先写临时文件再替换，不会留下半截。
/// </summary>
public sealed class SnapshotStore
{
    private const string SessionFile = "session.bin";
    private const string ArchiveFile = "archive.bin";
    private const string AgentFolder = "agents";

    private readonly ISecretProtector _protector;
    private readonly string _root;
    private readonly Lock _gate = new();

    /// <param name="protector">本机加密。</param>
    /// <param name="root">快照目录；默认在 <see cref="AppPaths.Default"/> 下的 snapshots。</param>
    public SnapshotStore(ISecretProtector protector, string? root = null)
    {
        _protector = protector;
        // The default root reads AppPaths.Default, which creates the data directory for the
        // current profile, so AppPaths.Initialize has to run before a store is constructed this
        // way.
        _root = root ?? Path.Combine(AppPaths.Default, "snapshots");
    }

    public SessionSnapshot? LoadSession() => SnapshotCodec.DecodeSession(Read(SessionPath));

    public void SaveSession(SessionSnapshot snapshot) => Write(SessionPath, SnapshotCodec.Encode(snapshot));

    /// <summary>这个 Agent 的缓存；没有、解不开或不是它的都返回 null。</summary>
    public AgentSnapshot? LoadAgent(string agentId)
    {
        var snapshot = SnapshotCodec.DecodeAgent(Read(AgentPath(agentId)));
        // Files are named by a truncated hash, so the stored id is compared ordinally and a file
        // that belongs to another id is not returned.
        return snapshot is not null && string.Equals(snapshot.AgentId, agentId, StringComparison.Ordinal)
            ? snapshot : null;
    }

    public void SaveAgent(AgentSnapshot snapshot) => Write(AgentPath(snapshot.AgentId), SnapshotCodec.Encode(snapshot));

    public void DeleteAgent(string agentId)
    {
        lock (_gate) DeleteFile(AgentPath(agentId));
    }

    public ArchiveState? LoadArchive() => SnapshotCodec.DecodeArchive(Read(ArchivePath));

    public void SaveArchive(ArchiveState state) => Write(ArchivePath, SnapshotCodec.Encode(state));

    /// <summary>退出登录：会话、所有 Agent 缓存和归档全部删掉。</summary>
    public void Clear()
    {
        lock (_gate)
        {
            DeleteFile(SessionPath);
            DeleteFile(ArchivePath);
            try
            {
                var agents = Path.Combine(_root, AgentFolder);
                // Removing the whole agents folder deletes the caches of every agent without
                // enumerating their ids.
                if (Directory.Exists(agents)) Directory.Delete(agents, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 删不掉的下次覆盖 */ }
        }
    }

    private string SessionPath => Path.Combine(_root, SessionFile);
    private string ArchivePath => Path.Combine(_root, ArchiveFile);

    // Agent id 可能含文件名不允许的字符：用它的哈希做文件名。
    private string AgentPath(string agentId)
    {
        // Each id is hashed with SHA-256, and the first 16 bytes become 32 lowercase hex
        // characters, giving agents/<32 hex>.bin.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(agentId));
        return Path.Combine(_root, AgentFolder, Convert.ToHexStringLower(hash.AsSpan(0, 16)) + ".bin");
    }

    private JsonObject? Read(string path)
    {
        byte[] sealedBytes;
        lock (_gate)
        {
            try
            {
                // A missing or unreadable file counts as no snapshot.
                if (!File.Exists(path)) return null;
                sealedBytes = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
        try
        {
            var plain = _protector.Unprotect(sealedBytes);
            // A null from Unprotect, or a decrypt error of the caught kinds, also counts as no
            // snapshot; other exception types propagate.
            return plain is null ? null : Json.Dictionary(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private void Write(string path, JsonObject payload)
    {
        var sealedBytes = _protector.Protect(Json.Encode(payload));
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a .tmp sibling and then moving it over the target means a reader finds
            // either the old file or the new one; the move overwrites any existing target.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, sealedBytes);
            File.Move(temp, path, overwrite: true);
        }
    }

    private static void DeleteFile(string path)
    {
        // File.Delete on a missing file does not throw, so deleting an absent snapshot does
        // nothing.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 删不掉的下次覆盖 */ }
    }
}
