/*
 * Turns raw console output bytes into a string. It picks the encoding from a BOM, then from UTF-8
 * validity, then from the given OEM code page. It falls back to UTF-8 when that code page cannot
 * be loaded.
 */
using System.Text;
using System.Text.Unicode;

namespace EllaRa.Platform.Windows;

/// <summary>把控制台输出字节解码成文本：带 BOM 的按 BOM；整体是合法 UTF-8 的按 UTF-8（Python 等已设 UTF-8）；否则按 OEM 代码页（cmd 内建命令）。</summary>
public static class ConsoleOutputDecoder
{
    /// <summary>
    /// Registering the code-pages provider lets GetEncoding resolve legacy OEM code pages beyond
    /// the few built into .NET.
    /// </summary>
    static ConsoleOutputDecoder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static string Decode(byte[] bytes, int oemCodePage)
    {
        if (bytes.Length == 0) return string.Empty;
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        // Masking with ~1 drops a trailing odd byte, so UTF-16 decoding only gets whole code
        // units.
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, (bytes.Length - 2) & ~1);
        // 截断可能切断最后一个多字节字符：末尾至多 3 字节不完整仍算 UTF-8
        for (var cut = 0; cut <= Math.Min(3, bytes.Length - 1); cut++)
            if (Utf8.IsValid(bytes.AsSpan(0, bytes.Length - cut)))
                return Encoding.UTF8.GetString(bytes);
        try
        {
            return Encoding.GetEncoding(oemCodePage).GetString(bytes);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
