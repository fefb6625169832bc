/*
 * Keeps one process-wide window-placement flag in a small JSON file under the data directory. The
 * lazy singleton reads the file on first access, and the property setter rewrites it only when the
 * value changes. A failed read or write falls back to defaults or is dropped instead of throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

// 主窗口摆放偏好（上次关窗时是不是最大化）。
// UiPreferences 是两端共用的界面偏好，窗口摆放只有桌面有，单独存一个小文件。
public sealed class Preferences
{
    private const string FileName = "window-prefs.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Lazy makes the first Current access construct and load; every later access shares that
    /// instance and its in-memory state.
    /// </summary>
    private static readonly Lazy<Preferences> s_current = new(() => new Preferences(AppPaths.Default));

    // 磁盘格式；老文件缺字段按默认补。
    private sealed record State
    {
        [JsonPropertyName("window_maximized")]
        public bool WindowMaximized { get; init; }
    }

    private readonly string _path;
    private State _state;

    // 进程内唯一一份，第一次取用时从数据目录读。
    public static Preferences Current => s_current.Value;

    private Preferences(string root)
    {
        _path = Path.Combine(root, FileName);
        _state = Load(_path);
    }

    // 主窗口上次是不是最大化关掉的；设值即落盘，相等不写。
    public bool WindowMaximized
    {
        get => _state.WindowMaximized;
        set
        {
            if (_state.WindowMaximized == value) return;
            _state = _state with { WindowMaximized = value };
            Save();
        }
    }

    private static State Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new State();
            // A file holding a JSON null deserializes to null, which is mapped to defaults just
            // like a missing or unreadable file.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(path), Options) ?? new State();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new State();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a side file and then moving it over the target means a failure while writing
            // leaves the previous file untouched rather than a truncated document.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 落不上盘只影响下次启动是否最大化。
        }
    }
}
