/*
 * Decides whether the app runs with the preview or the production profile by checking an optional
 * marker file in a given directory. Detect returns Production when the file is absent and Preview
 * only for an exact one-field JSON object. Anything else throws InvalidDataException, so a stray
 * or damaged marker shows up as an error instead of quietly choosing a profile.
 */
using System.Text.Json;

namespace EllaRa.Core.Storage;

/// <summary>
/// 预发布版的判断：安装目录里放一个 dou-flavor.json。没有这个文件 → 按正式版处理。
/// 文件存在但不是合法的预发布标记 → 抛 <see cref="InvalidDataException"/>。
/// </summary>
public static class AppFlavor
{
    public const string FileName = "dou-flavor.json";
    public const string IconFileName = "EllaRa-Preview.ico";

    // 构建脚本要打进预发布包的固定内容。
    public const string PreviewContent = "{\"flavor\":\"preview\"}";

    /// <summary>
    /// <paramref name="baseDirectory"/>：要查找标记文件的目录。
    /// </summary>
    public static AppProfile Detect(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, FileName);
        if (!File.Exists(path))
        {
            return AppProfile.Production;
        }

        // 先量大小再读：不能让一个误指过来的大文件先顶进内存。
        var length = new FileInfo(path).Length;
        // Files over 1024 bytes are rejected before any read. The expected marker is far smaller
        // than this.
        if (length > 1024)
        {
            throw new InvalidDataException("dou-flavor.json 不对（太大）");
        }

        try
        {
            // An empty or malformed file makes Parse throw JsonException, which is turned into
            // InvalidDataException below. File I/O errors are not caught here and pass through.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // 严格：顶层就是 {"flavor":"preview"}，多一个字段都不认。
            if (root.ValueKind == JsonValueKind.Object &&
                root.EnumerateObject().Count() == 1 &&
                root.TryGetProperty("flavor", out var flavor) &&
                flavor.ValueKind == JsonValueKind.String &&
                flavor.GetString() == "preview")
            {
                return AppProfile.Preview;
            }
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("dou-flavor.json 读不懂：" + exception.Message, exception);
        }

        // Reached when the JSON parses but is not exactly the marker, for example
        // {"flavor":"beta"} or the marker with an extra field.
        throw new InvalidDataException("dou-flavor.json 不是预发布标记");
    }
}
