/*
 * Produces a smaller JPEG copy of an image attachment for upload. Reduce checks
 * ImagePreview.ShouldReduce and skips GIFs, decodes the first frame and scales it to
 * ImagePreview.TargetSize. It then flattens any transparency onto white, encodes at quality 82
 * into a temp upload-preview folder, and returns a copy of the attachment that points at the new
 * file. A null result means the original is sent: the image was not eligible or not decodable, the
 * JPEG was not smaller, or an exception occurred.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.Core.Chat;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

// 图片压到发送用的分辨率（AI-LOG-127）。WPF 解不了的格式
// 换不了上传版就原样走，和原来完全一致。
public sealed class WpfImageReducer : IImageReducer
{
    /// <summary>
    /// A per-profile temp subfolder; each output gets a new GUID name, so reductions do not
    /// overwrite each other.
    /// </summary>
    static string Folder => Path.Combine(AppPaths.Profile.TempRoot(Path.GetTempPath(), "EllaRa"), "upload-preview");

    public DraftAttachment? Reduce(DraftAttachment item)
    {
        if (!ImagePreview.ShouldReduce(item.ContentType, item.Name, item.ByteCount)) return null;
        // GIF 压成 JPEG 会丢动画：只剩第一帧，传的人预期的是会动的图。
        if (item.ContentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase)
            || item.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            BitmapSource frame;
            using (var stream = LocalFile.OpenRead(item.Path, false))
            {
                // OnLoad decodes everything before the stream is disposed, so the frame stays
                // usable after the using block.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;
                frame = decoder.Frames[0];
            }
            var (width, height) = ImagePreview.TargetSize(frame.PixelWidth, frame.PixelHeight);
            BitmapSource scaled = frame;
            // The separate X and Y factors land exactly on the target pixels. Example: 4000×3000
            // to 2000×1500 gives 0.5 on both axes.
            if (width != frame.PixelWidth || height != frame.PixelHeight)
            {
                scaled = new TransformedBitmap(frame, new ScaleTransform(
                    (double)width / frame.PixelWidth, (double)height / frame.PixelHeight));
            }
            // 透明 PNG 压成 JPEG 会得到全黑：先铺白。
            var flat = OnWhite(scaled);

            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(flat));
            Directory.CreateDirectory(Folder);
            var target = Path.Combine(Folder, $"{Guid.NewGuid():N}.jpg");
            using (var output = File.Create(target)) encoder.Save(output);

            var size = new FileInfo(target).Length;
            // An empty or not-smaller output is deleted, and the original is kept.
            if (size <= 0 || size >= item.ByteCount) { TryDelete(target); return null; }
            // The with-expression copies the record and replaces only the path, name, size and
            // content type.
            return item with { Path = target, Name = ImagePreview.PreviewName(item.Name), ByteCount = size, ContentType = "image/jpeg" };
        }
        catch (Exception ex)
        {
            // 压不动就传原图：图片压缩是省带宽，不是能不能上传。
            DiagnosticLog.Write("upload", $"图片压缩失败，原样上传：{item.Name} {ex.Message}");
            return null;
        }
    }

    static BitmapSource OnWhite(BitmapSource source)
    {
        // Conversion to Bgra32 gives a fixed B, G, R, A order of straight, non-premultiplied bytes
        // for the blend loop.
        var bgra = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte alpha = pixels[i + 3];
            if (alpha == 255) continue;
            // This blends over white: c' = (c·a + 255·(255−a)) / 255. With a = 0 the pixel becomes
            // 255 (white); with a = 128 and c = 0 it becomes 127.
            for (int c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * alpha + 255 * (255 - alpha)) / 255);
            pixels[i + 3] = 255;
        }
        // Bgr32 has the same 4-byte pixels with the fourth byte unused, so the buffer is reused
        // unchanged.
        var flat = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
        flat.Freeze();
        return flat;
    }

    static void TryDelete(string path)
    {
        // Delete errors are ignored; the file then stays in the temp folder.
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
