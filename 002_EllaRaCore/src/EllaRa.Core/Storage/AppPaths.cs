/*
 * Holds the process-wide app profile and its data root behind one lock. Default builds the root
 * under local application data on first read and caches it. Initialize swaps the profile and
 * clears the cache, so the next read of Default builds and creates the new profile's directory.
 */
namespace EllaRa.Core.Storage;

/// <summary>
/// 进程级的本机路径：当前身份（正式 / 预发布 / 测试）和它的数据根目录。
/// 启动时由 App 调一次 <see cref="Initialize"/>；没调过时按正式版处理。
/// </summary>
public static class AppPaths
{
    private static readonly Lock Gate = new();
    private static AppProfile _profile = AppProfile.Production;
    private static string? _default;

    /// <summary>当前身份。</summary>
    public static AppProfile Profile
    {
        get { lock (Gate) return _profile; }
    }

    /// <summary>数据根目录（%LOCALAPPDATA% 下按身份分开），第一次取用时建好。</summary>
    public static string Default
    {
        get
        {
            lock (Gate)
            {
                if (_default is not null) return _default;
                var root = _profile.DataRoot(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));
                Directory.CreateDirectory(root);
                return _default = root;
            }
        }
    }

    /// <summary>换成 <paramref name="profile"/> 这个身份；之后的路径都落到它的目录下。</summary>
    public static void Initialize(AppProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        lock (Gate)
        {
            _profile = profile;
            // Clearing the cache is what moves later Default reads to the new profile; paths
            // already handed out still point at the old root.
            _default = null;
        }
    }
}
