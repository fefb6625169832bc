/*
 * Pure rules for drag-reordering sidebar lists and tile grids. During a drag, the platform maps
 * the pointer to a target with DestinationIndex/DestinationSlot or their tile variants. It then
 * asks the SiblingShift family how far each neighbour slides. On release, the slot goes to
 * ResolveDrop or ResolvePinDrop, which return an anchor id, a before/after flag and a pinned flag,
 * or a no-op. StickOverPin and AutoScrollDelta are called repeatedly while dragging. Nothing here
 * keeps state between calls, so callers hold the previous answers.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 侧边栏列表拖拽排序的判定（只有纯函数和常量）。
/// 平台那侧只管把坐标喂进来、把返回值落到 UI 上。
/// </summary>
public static class SidebarSortable
{
    /// <summary>轻点=切会话，拖超过这个距离（指针）才认作排序。</summary>
    public const double Activation = 6;

    /// <summary>拖起那行放大到这个比例。</summary>
    public const double ActiveScale = 1.04;

    /// <summary>悬浮预览本身的不透明度。</summary>
    public const double OverlayOpacity = 0.9;

    /// <summary>会话让位/让回的过渡时长。</summary>
    public const int ShiftMs = 200;

    /// <summary>网格磁贴的重排时长。</summary>
    public const int TileShiftMs = 300;

    /// <summary>跨越进/出"固定"区的淡变时长。</summary>
    public const int CrossMs = 180;

    /// <summary>
    /// 指针离开"固定"分组线后仍算在内的距离（见 <see cref="StickOverPin"/>）。
    /// </summary>
    public const double ZoneHysteresis = 16;

    /// <summary>列表顶/底 36px 区域内自动滚动。</summary>
    public const double AutoScrollEdge = 36;

    /// <summary>每次定时器步进的最大像素。</summary>
    public const double AutoScrollMax = 14;

    /// <summary>自动滚动的步进间隔。</summary>
    public const int AutoScrollMs = 16;

    /// <summary>落定动画的时长。</summary>
    public const int DropMs = 250;

    /// <summary>
    /// "是否在固定分组一侧"的滞后判定：
    /// * <paramref name="pointerOver"/> → 在内。
    /// * 之前在外 → 在外。
    /// * 之前在内且距离在 [0, <see cref="ZoneHysteresis"/>) → 保持在内，否则切外。
    /// </summary>
    /// <param name="wasOver">上一次是否在"固定"区内。</param>
    /// <param name="pointerOver">指针当前是否在"固定"行范围内。</param>
    /// <param name="distBelowPin">指针到分组线的距离（正=低于，负=高于）。</param>
    public static bool StickOverPin(bool wasOver, bool pointerOver, double distBelowPin)
    {
        // Being over the pinned rows always wins, whatever the previous state.
        if (pointerOver)
        {
            return true;
        }

        if (!wasOver)
        {
            return false;
        }

        // Example: if the pointer was inside and is now 10 px below the line, it stays inside. At
        // 16 or more, or at any negative distance (above the line), it flips outside.
        return distBelowPin >= 0 && distBelowPin < ZoneHysteresis;
    }

    /// <summary>
    /// 指针处于滚动区上/下边缘时返回每步要滚的像素，否则 0。
    /// 正值=让下面的行进来。指针离边缘越近越快（线性）。
    /// </summary>
    /// <param name="pointerY">指针 Y（滚动区坐标）。</param>
    /// <param name="viewportHeight">滚动区高度。</param>
    /// <param name="edge">触发区高度。</param>
    /// <param name="max">每步上限。</param>
    public static double AutoScrollDelta(
        double pointerY,
        double viewportHeight,
        double edge = AutoScrollEdge,
        double max = AutoScrollMax)
    {
        // Non-positive sizes disable scrolling instead of dividing by zero.
        if (viewportHeight <= 0 || edge <= 0 || max <= 0)
        {
            return 0;
        }

        if (pointerY < edge)
        {
            // Speed grows linearly toward the edge. With edge 36 and max 14, a pointer at 9 gives
            // t = 0.75 and a step of −10.5. A pointer above the list (negative Y) clamps to full
            // speed, −14.
            var t = 1 - Math.Clamp(pointerY, 0, edge) / edge;
            return -max * t;
        }

        if (pointerY > viewportHeight - edge)
        {
            // The bottom edge mirrors the top. Viewport 400 with the pointer at 391 is 9 from the
            // edge and gives +10.5.
            var t = 1 - Math.Clamp(viewportHeight - pointerY, 0, edge) / edge;
            return max * t;
        }

        return 0;
    }

    /// <summary>指针从按下位移超过 <see cref="Activation"/> 后认作排序。</summary>
    public static bool Activated(double dx, double dy) =>
        dx * dx + dy * dy >= AutoScrollEdge;

    /// <summary>
    /// 同一列表内拖拽时，兄弟行让位/让回的 Y 偏移。
    /// </summary>
    /// <param name="source">拖起行的下标。</param>
    /// <param name="dest">落点下标。</param>
    /// <param name="index">当前被测兄弟行下标。</param>
    /// <param name="height">滚动行高。</param>
    public static double SiblingShift(int source, int dest, int index, double height)
    {
        // The dragged row itself, a non-positive height, or a drop back on its own index moves
        // nothing.
        if (index == source || height <= 0 || source == dest)
        {
            return 0;
        }

        // When moving down, for example source 1 to dest 3, rows 2 and 3 slide up one row while
        // rows 0 and 4 stay.
        if (source < dest)
        {
            if (index <= source || index > dest)
            {
                return 0;
            }

            return -height;
        }

        // When moving up, for example source 3 to dest 1, rows 1 and 2 slide down and the rest
        // stay.
        if (index < dest || index >= source)
        {
            return 0;
        }

        return height;
    }

    /// <summary>拖出到另一个列表时，源列表里兄弟行的偏移。</summary>
    /// <param name="source">拖起行的下标。</param>
    /// <param name="index">当前被测兄弟行下标。</param>
    /// <param name="height">滚动行高。</param>
    public static double SiblingShiftRemove(int source, int index, double height)
    {
        // Rows after the removed one slide up one row to close the gap. A NaN height fails the
        // negated comparison and gives 0.
        if (!(height > 0) || index <= source)
        {
            return 0;
        }

        return -height;
    }

    /// <summary>
    /// 拖入目标列表时的偏移：插入槽 slot（槽 i 的语义是"插在行 i 之前"，
    /// 共 n+1 个槽）。下标 &gt;= slot 的行滑下一格、其余不动。
    /// </summary>
    /// <param name="slot">目标栏的插入槽下标。</param>
    /// <param name="index">当前被测行下标。</param>
    /// <param name="height">滚动行高。</param>
    public static double SiblingShiftInsert(int slot, int index, double height)
    {
        // Rows at or past the slot slide down one row. For example, slot 2 moves rows 2, 3 and so
        // on.
        if (!(height > 0) || index < slot)
        {
            return 0;
        }

        return height;
    }

    /// <summary>同一磁贴网格内拖拽时，兄弟磁贴的位移（X 和 Y 同时动）。</summary>
    /// <param name="source">拖起磁贴的下标。</param>
    /// <param name="dest">落点下标。</param>
    /// <param name="index">当前被测磁贴下标。</param>
    /// <param name="tiles">各磁贴的矩形。</param>
    public static SidebarShift SiblingShiftTile(
        int source,
        int dest,
        int index,
        IReadOnlyList<SidebarTileRect> tiles)
    {
        // An empty list or any out-of-range index gives a zero shift instead of throwing.
        if (index == source || source == dest || tiles.Count == 0 ||
            source < 0 || dest < 0 || source >= tiles.Count || dest >= tiles.Count ||
            index < 0 || index >= tiles.Count)
        {
            return default;
        }

        // Moving dest to source in the rectangle list leaves, at each index, the rectangle that
        // tile's item will occupy. Example: source 0, dest 2 turns the list into t2, t0, t1. Tile
        // 1 then receives t0's position and tile 2 receives t1's, so each steps back one cell.
        var moved = ArrayMove(tiles, dest, source);
        var from = tiles[index];
        var to = moved[index];
        return new SidebarShift(to.Left - from.Left, to.Top - from.Top);
    }

    /// <summary>拖入磁贴网格时，下标 &gt;= slot 的磁贴让到下一格。</summary>
    /// <param name="slot">插入槽下标。</param>
    /// <param name="index">当前被测磁贴下标。</param>
    /// <param name="tiles">各磁贴的矩形。</param>
    public static SidebarShift SiblingShiftInsertTile(
        int slot,
        int index,
        IReadOnlyList<SidebarTileRect> tiles)
    {
        if (index < 0 || index >= tiles.Count || slot < 0)
        {
            return default;
        }

        // Tiles at or after the slot move one cell forward. That cell may lie past the last tile,
        // which is why PredictedSlot is used here.
        var target = index >= slot ? index + 1 : index;
        if (target == index)
        {
            return default;
        }

        var to = PredictedSlot(tiles, target);
        var from = tiles[index];
        return new SidebarShift(to.Left - from.Left, to.Top - from.Top);
    }

    /// <summary>从磁贴网格拖出时，源之后的磁贴退回上一格。</summary>
    /// <param name="source">拖起磁贴的下标。</param>
    /// <param name="index">当前被测磁贴下标。</param>
    /// <param name="tiles">各磁贴的矩形。</param>
    public static SidebarShift SiblingShiftRemoveTile(
        int source,
        int index,
        IReadOnlyList<SidebarTileRect> tiles)
    {
        if (index == source || source < 0 || index < 0 || index >= tiles.Count || source >= tiles.Count)
        {
            return default;
        }

        // Tiles after the source step back into the previous tile's rectangle, and earlier tiles
        // stay put.
        var target = index > source ? index - 1 : index;
        if (target == index)
        {
            return default;
        }

        var to = tiles[target];
        var from = tiles[index];
        return new SidebarShift(to.Left - from.Left, to.Top - from.Top);
    }

    /// <summary>
    /// 槽位 slot 的磁贴矩形；超出现有磁贴时按网格的列距/行距推算。
    /// </summary>
    /// <param name="tiles">各磁贴的矩形。</param>
    /// <param name="slot">槽位下标。</param>
    public static SidebarTileRect PredictedSlot(IReadOnlyList<SidebarTileRect> tiles, int slot)
    {
        if (tiles.Count == 0)
        {
            // With no tiles to measure, a default 80 by 80 cell at the origin is returned.
            return new SidebarTileRect(0, 0, 80, 80);
        }

        if (slot < tiles.Count)
        {
            return tiles[slot];
        }

        var first = tiles[0];
        var last = tiles[^1];
        var columns = 1;
        var stepX = last.Width;
        var stepY = last.Height;
        // Only one or two columns are recognised. If the first two tiles share a row (tops within
        // 8), the column step is the difference of their lefts.
        if (tiles.Count >= 2 && Math.Abs(tiles[1].Top - tiles[0].Top) < 8)
        {
            columns = 2;
            stepX = tiles[1].Left - tiles[0].Left;
        }

        // The row step comes from the first tile clearly below tile 0. If there is none, the last
        // tile's height is used.
        for (var i = 1; i < tiles.Count; i++)
        {
            if (tiles[i].Top > tiles[0].Top + 8)
            {
                stepY = tiles[i].Top - tiles[0].Top;
                break;
            }
        }

        // Example: in a 2-column grid with 80-wide tiles at (0,0), (90,0) and (0,90), slot 3 is
        // column 1, row 1, giving (90, 90, 80, 80).
        var column = slot % columns;
        var row = slot / columns;
        return new SidebarTileRect(
            first.Left + column * stepX,
            first.Top + row * stepY,
            last.Width,
            last.Height);
    }

    /// <summary>
    /// 指针位置映射到目标行下标：指针在某行中线之上即为该行，否则为最后一行。
    /// </summary>
    /// <param name="rows">目标列表各行的（顶边 y，高）。</param>
    /// <param name="pointerY">指针 y（与 rows 同一坐标系）。</param>
    public static int DestinationIndex(
        IReadOnlyList<(double Y, double Height)> rows,
        double pointerY)
    {
        if (rows.Count == 0)
        {
            return 0;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            // The first row whose midpoint lies below the pointer wins, so rows must be given in
            // top-to-bottom order.
            if (pointerY < rows[i].Y + rows[i].Height / 2)
            {
                return i;
            }
        }

        // A pointer past every midpoint maps to the last row, whereas DestinationSlot returns the
        // count in that case.
        return rows.Count - 1;
    }

    /// <summary>
    /// 指针位置映射到插入槽：指针在某行中线之上即插在该行之前，否则插在末尾。
    /// </summary>
    /// <param name="rows">目标列表各行的（顶边 y，高）。</param>
    /// <param name="pointerY">指针 y。</param>
    public static int DestinationSlot(
        IReadOnlyList<(double Y, double Height)> rows,
        double pointerY)
    {
        if (rows.Count == 0)
        {
            return 0;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            if (pointerY < rows[i].Y + rows[i].Height / 2)
            {
                return i;
            }
        }

        // A pointer past the last midpoint inserts after all rows, one more than the highest
        // index.
        return rows.Count;
    }

    /// <summary>磁贴布局的目标下标：最近的磁贴中心；越过最后一格时取最后一格。</summary>
    public static int DestinationIndexTiles(
        IReadOnlyList<(double X, double Y, double Width, double Height)> tiles,
        double x,
        double y)
    {
        if (tiles.Count == 0)
        {
            return 0;
        }

        var last = tiles[^1];
        // A pointer beyond the last tile, either below it or to its right on the same row, maps
        // straight to the last index without the distance search.
        if (y > last.Y + last.Height || (y >= last.Y && x > last.X + last.Width))
        {
            return tiles.Count - 1;
        }

        var best = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            var dx = x - (tile.X + tile.Width / 2);
            var dy = y - (tile.Y + tile.Height / 2);
            // This compares squared distances to each centre. Because the comparison is strict,
            // ties keep the earlier tile.
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>磁贴布局的落点槽：最近的磁贴，越过其中心时前进一格。</summary>
    public static int DestinationSlotTiles(
        IReadOnlyList<(double X, double Y, double Width, double Height)> tiles,
        double x,
        double y)
    {
        if (tiles.Count == 0)
        {
            return 0;
        }

        var last = tiles[^1];
        // Being below the last tile, or past its horizontal middle on its row, means the append
        // slot.
        if (y > last.Y + last.Height || (y >= last.Y && x > last.X + last.Width / 2))
        {
            return tiles.Count;
        }

        var index = DestinationIndexTiles(tiles, x, y);
        var tile = tiles[index];
        // If the pointer is in the lower half of the nearest tile, or its right half on the same
        // row, the slot goes after that tile.
        var advance = y > tile.Y + tile.Height / 2
            || (y >= tile.Y && x > tile.X + tile.Width / 2);
        // The clamp keeps the result within 0..Count.
        return Math.Clamp(index + (advance ? 1 : 0), 0, tiles.Count);
    }

    /// <summary>落点是否会把项钉成"固定"（等同于目标栏本身是收藏栏）。</summary>
    public static bool WouldPin(bool destPinned) => destPinned;

    /// <summary>
    /// 同一列表内拖拽的落点：目标列表里的基点 id + 相对它的前/后。
    /// 槽 0 不带基点；末尾槽取最后一项之后。落回原位或槽非法时是 Noop。
    /// </summary>
    public static SidebarSortDrop ResolveDrop(
        IReadOnlyList<string> destIds,
        string sourceId,
        int slot,
        bool destPinned)
    {
        // A negative slot is always a no-op.
        if (slot < 0)
        {
            return SidebarSortDrop.None;
        }

        // A source found in this list means a same-list move. An index of −1 means the item comes
        // from elsewhere.
        var sourceIndex = IndexOf(destIds, sourceId);
        if (destIds.Count == 0)
        {
            // An empty list accepts only slot 0, and only for an item not already in it.
            if (sourceIndex >= 0 || slot != 0)
            {
                return SidebarSortDrop.None;
            }

            return new SidebarSortDrop(null, false, destPinned, false);
        }

        if (slot > destIds.Count)
        {
            return SidebarSortDrop.None;
        }

        // Slots directly before or after the source leave the order unchanged. For example, source
        // 2 dropped at slot 2 or slot 3 does nothing.
        if (sourceIndex >= 0 && (slot == sourceIndex || slot == sourceIndex + 1))
        {
            return SidebarSortDrop.None;
        }

        if (slot == 0)
        {
            // Slot 0 carries no anchor id.
            return new SidebarSortDrop(null, false, destPinned, false);
        }

        if (slot == destIds.Count)
        {
            // The end slot anchors after the last id, since there is no row at that index to come
            // before.
            return new SidebarSortDrop(
                destIds[^1], true, destPinned, false);
        }

        // Other slots anchor before the id currently at that slot. For example, slot 2 in a, b, c
        // gives c with After false.
        return new SidebarSortDrop(destIds![slot], false, destPinned, false);
    }

    /// <summary>
    /// 放进另一个栏：只切换收藏分组，不改顺序。分组没变时是 Noop。
    /// </summary>
    public static SidebarSortDrop ResolvePinDrop(
        IReadOnlyList<string> destIds,
        string sourceId,
        int slot,
        bool destPinned,
        bool sourcePinned)
    {
        if (slot < 0 || string.IsNullOrEmpty(sourceId))
        {
            return SidebarSortDrop.None;
        }

        // Moving between lists with the same pinned state changes nothing. Apart from the sign
        // check, destIds and slot do not affect the result.
        if (destPinned == sourcePinned)
        {
            return SidebarSortDrop.None;
        }

        return new SidebarSortDrop(null, false, destPinned, false);
    }

    /// <summary>数组里下标合法且两端不同才移（越界/同位原样返回副本）。</summary>
    public static IReadOnlyList<T> ArrayMove<T>(IReadOnlyList<T> items, int from, int to)
    {
        // ToList makes a copy, so the input list is left untouched and a copy is returned even
        // when nothing moves.
        var list = items.ToList();
        if (from < 0 || to < 0 || from >= list.Count || to >= list.Count || from == to)
        {
            return list;
        }

        var moved = list[from];
        list.RemoveAt(from);
        // Remove runs before insert, so to is a position in the shortened list. For example,
        // moving 0 to 2 in a, b, c gives b, c, a.
        list.Insert(to, moved);
        return list;
    }

    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        if (id is null)
        {
            return -1;
        }

        for (var i = 0; i < ids.Count; i++)
        {
            // Uses ordinal string equality; if ids repeat, the first match wins.
            if (ids[i] == id)
            {
                return i;
            }
        }

        return -1;
    }
}

/// <summary>落点解析的结果。Noop=true 时什么都不发。</summary>
public readonly record struct SidebarSortDrop(
    string? TargetId,
    bool After,
    bool Pinned,
    bool Noop)
{
    /// <summary>
    /// The shared no-op value: Noop is true, TargetId is null and both flags are false.
    /// </summary>
    public static SidebarSortDrop None { get; } = new(null, false, false, true);
}

/// <summary>
/// 网格磁贴布局的一格矩形（左上角坐标 + 宽高）。
/// </summary>
public readonly record struct SidebarTileRect(
    double Left,
    double Top,
    double Width,
    double Height);

/// <summary>磁贴让位的位移向量（X 和 Y 同时动）。</summary>
public readonly record struct SidebarShift(double X, double Y);
