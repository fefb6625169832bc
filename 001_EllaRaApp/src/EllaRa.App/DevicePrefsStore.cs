using System.IO;
using System.Text.Json;
using EllaRa.App.ViewModels;
using EllaRa.Core.Storage;

namespace EllaRa.App;

/// <summary>
/// 本机偏好单独存一个文件（数据根目录下），不和整份设置一起重写。
/// 先写临时文件再换名，写到一半断电也不会留下半个文件。
/// </summary>
public static class DevicePrefsStore
{
    public const string FileName = "device-prefs.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly object Gate = new();

    public static string PathFor() => Path.Combine(AppPaths.Default, FileName);

    /// <summary>把 <paramref name="prefs"/> 存下来；存不进去返回 false（下次再存，不打断界面）。</summary>
    public static bool Save(DevicePrefs prefs)
    {
        if (prefs is null) return false;
        var path = PathFor();
        var temp = path + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(prefs, Options);
            lock (Gate)
            {
                File.WriteAllText(temp, json);
                File.Move(temp, path, overwrite: true);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
