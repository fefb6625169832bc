/*
 * Rectangle in screenshot pixels with half-open edges: Right and Bottom are exclusive, so Contains
 * accepts x from X up to Right−1. ClipTo clamps each edge to the frame and then rebuilds width and
 * height from the clamped edges.
 */
namespace EllaRa.App.Services;

/// <summary>截图上的一块区域，单位是设备像素，原点是截图的左上角。</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>点 (x, y) 落在这块里。</summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>裁到 <paramref name="width"/>×<paramref name="height"/> 的画面以内；完全在外面时得到空区域。</summary>
    public PixelRect ClipTo(int width, int height)
    {
        var left = Math.Clamp(X, 0, width);
        var top = Math.Clamp(Y, 0, height);
        var right = Math.Clamp(Right, 0, width);
        var bottom = Math.Clamp(Bottom, 0, height);
        // Example: (−10, 5, 30, 20) clipped to 100×100 gives left 0, right 20, top 5, bottom 25,
        // so the result is (0, 5, 20, 20); a rectangle wholly outside ends with zero width or
        // height.
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>两个角点围成的区域（拖拽框选用，起点终点不分先后）。</summary>
    public static PixelRect FromCorners(int x1, int y1, int x2, int y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
}
