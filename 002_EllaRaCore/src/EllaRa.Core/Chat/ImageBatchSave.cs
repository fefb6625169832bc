/*
 * Computes collision-free file names for saving several images into one folder, in input order,
 * with a running set of names already claimed.
 */
namespace EllaRa.Core.Chat;

/// <summary>
/// 消息气泡「下载原图」（IMAGE_PREVIEW_PLAN §4.3）的纯名字逻辑。
///
/// 目录选择器（NSOpenPanel/IFolderPicker）是纯 UI 层的事，这里只放**不依赖平台**
/// 的部分：文件名冲突消歧。多张（且名字相同）的原图不能静默覆盖彼此 —— 会让用户
/// 误以为只存了一张；也不能改名出乎意料（「photo (1).png」之类）。
/// </summary>
public static class ImageBatchSave
{
    /// <summary>菜单文案：气泡有 ≥2 张图片附件时才出现。</summary>
    public const string MenuLabel = "下载原图";

    /// <summary>目录选择器标题 / 按钮。</summary>
    public const string FolderTitle = "下载原图";
    public const string FolderPrompt = "保存到这里";

    /// <summary>
    /// 给定要保存的文件名（原图原名）序列，返回**写入序列**里的最终落地名：
    /// 冲突时追加 -2/-3…（不改扩展名，不覆盖已存在项）。
    /// </summary>
    public static IReadOnlyList<string> TargetNames(IEnumerable<string> names)
    {
        // The set is case-insensitive, so Photo.PNG and photo.png collide.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in names)
        {
            // Blank names become image, so several unnamed images save as image, image-2, image-3.
            var trimmed = string.IsNullOrWhiteSpace(name) ? "image" : name.Trim();
            var candidate = trimmed;
            // Generated names join the set too, so the input [a.png, a.png, a-2.png] yields a.png,
            // a-2.png, a-2-2.png.
            if (!taken.Add(candidate))
            {
                // The counter goes between the stem and the extension.
                var stem = Path.GetFileNameWithoutExtension(trimmed);
                var extension = Path.GetExtension(trimmed);
                var index = 2;
                while (true)
                {
                    candidate = $"{stem}-{index}{extension}";
                    if (taken.Add(candidate))
                    {
                        break;
                    }
                    index++;
                }
            }
            result.Add(candidate);
        }
        return result;
    }
}
