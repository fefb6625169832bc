/*
 * Holds UI preferences that belong only to this device (currently the ids of collapsed sidebar
 * groups) and loads them from the path DevicePrefsStore provides.
 */
using System.IO;
using System.Text.Json;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 只属于这台设备的界面偏好（不同步到服务器）：哪些侧栏分组折叠着。
/// 由 <see cref="DevicePrefsStore"/> 存在数据根目录下的单独文件里。
/// </summary>
public sealed class DevicePrefs
{
    public List<string> CollapsedSidebarGroups { get; set; } = new();

    /// <summary>读上次存下的偏好；没有或读不懂时是空偏好。</summary>
    public static DevicePrefs Load()
    {
        try
        {
            var path = DevicePrefsStore.PathFor();
            // A missing or unreadable file, or JSON that deserializes to null, gives fresh
            // defaults instead of an error.
            if (File.Exists(path) && JsonSerializer.Deserialize<DevicePrefs>(File.ReadAllText(path)) is { } stored)
                return stored;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new DevicePrefs();
    }
}
