using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Windows = System.Windows;
using Shapes = System.Windows.Shapes;

namespace EllaRa.App.Views;

/// <summary>
/// Annotation layer of the screenshot editor: the primitives, how the mouse draws
/// them, and their undo. None of it knows about windows or the toolbar — hosts
/// route gestures in and hang the layer on the ink canvas.
/// </summary>
public sealed class MarkupLayer
{
    /// <summary>
    /// SizeTier indexes this array, so tier 1, the default, gives 4 screen pixels, scaled to image
    /// units by StrokeWidth.
    /// </summary>
    public static readonly double[] StrokeTiers = { 2, 4, 6 };
    public static readonly int[] TextPoints = { 12, 14, 16, 18, 20, 24, 28, 36 };

    public static readonly Color[] Palette =
    {
        Color.FromRgb(245, 74, 69),    // red
        Color.FromRgb(255, 198, 10),   // yellow
        Color.FromRgb(52, 199, 36),    // green
        Color.FromRgb(51, 112, 255),   // blue
        Color.FromRgb(31, 35, 41),     // dark
        Color.FromRgb(143, 149, 158),  // grey
        Color.FromRgb(255, 255, 255),  // white
    };

    /// <summary>
    /// The selection box and the text editor frame use this blue, which matches the blue entry in
    /// Palette.
    /// </summary>
    private static readonly Color Picked = Color.FromRgb(51, 112, 255);

    private readonly Canvas _ink;
    private readonly Func<double> _imagePerScreen;
    private readonly Func<BitmapSource?> _baseImage;
    private readonly Action _focusHost;

    private bool _dragging;
    private Point _start;
    private UIElement? _live;
    private BitmapSource? _mosaicSource;

    private TextBox? _editor;
    private Border? _editorHost;
    private FrameworkElement? _editingOriginal;
    private Point _editorAt;
    private double _editorPx;
    private bool _editorIsTag;
    private Point _tagAnchor;

    private UIElement? _moving;
    private UIElement? _selected;
    private readonly Shapes.Rectangle _selectionBox;
    private Point _moveFrom;
    private Vector _moveOrigin;
    private bool _moved;
    private readonly List<UIElement> _marks = new();
    /// <summary>
    /// Each entry reverses one change, and Undo runs them last-in first-out. A move, a restyle, an
    /// add and a remove each push exactly one entry.
    /// </summary>
    private readonly List<Action> _undo = new();

    public Color Color { get; private set; } = Palette[0];
    public int SizeTier { get; private set; } = 1;
    public int TextPoint { get; private set; } = 12;
    /// <summary>What the mosaic tool covers: the whole region or a brushed swath.</summary>
    public bool MosaicBrush { get; set; } = true;
    /// <summary>Obscurity of the pixelated patches — 0 light, 1 solid.</summary>
    public double MosaicStrength { get; set; } = 0.5;
    public event Action? Changed;
    public event Action? ToolFollowed;

    // The host's handles into this layer: the active tool and look, the image
    // bounds that clamp drawing, and the dirty flag set by every change.
    public MarkupTool Tool { get; private set; }
    public TextLook Look { get; private set; }
    public Rect Bounds { get; set; }
    public bool Dirty { get; set; }
    /// <summary>
    /// Undo is available while the editor is open because Undo then cancels the edit rather than
    /// popping an entry.
    /// </summary>
    public bool CanUndo => _undo.Count > 0 || _editor is not null;
    public bool IsEditingText => _editor is not null;
    public bool HasMarks => _marks.Count > 0;

    public MarkupLayer(Canvas ink, Func<double> imagePerScreen, Func<BitmapSource?> baseImage, Action focusHost)
    {
        _ink = ink;
        _imagePerScreen = imagePerScreen;
        _baseImage = baseImage;
        _focusHost = focusHost;
        // The box is never added to _marks, so MarkUnder and FollowTool never treat it as a mark.
        // It joins the canvas lazily in ShowSelectionBox.
        _selectionBox = new Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(Picked),
            StrokeDashArray = { 3, 2 },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>Change the drawing tool, settling any edit in progress.</summary>
    public void SetTool(MarkupTool tool)
    {
        // The open edit is committed first, using the Color and Look still in force. Changing the
        // tool does not touch those.
        CommitEditor();
        Select(null);
        Tool = tool;
        _ink.Cursor = tool switch
        {
            MarkupTool.None => null,                  // the host owns those cases
            MarkupTool.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
    }

    public void SetColor(Color color)
    {
        Color = color;
        // Focus goes back to the editor so typing continues after a toolbar click.
        if (_editor is not null) { StyleEditor(); _editor?.Focus(); }
        else if (_selected is { }) Restyle(_selected, recolor: true);
    }

    public void SetSizeTier(int tier)
    {
        SizeTier = Math.Clamp(tier, 0, StrokeTiers.Length - 1);
        // An arrow is a filled outline with StrokeThickness 0, so giving it a stroke width would
        // thicken its edge instead of resizing it.
        if (_selected is Shapes.Shape shape and not Shapes.Path { Tag: "arrow" })
        {
            double was = shape.StrokeThickness;
            shape.StrokeThickness = StrokeWidth();
            _undo.Add(() => shape.StrokeThickness = was);
            Touch();
        }
    }

    public void SetTextPoint(int point)
    {
        TextPoint = point;
        if (_editor is not null) { _editorPx = TextPx(); StyleEditor(); _editor?.Focus(); }
        else if (_selected is FrameworkElement { Tag: TextSpec }) Restyle(_selected, recolor: false);
    }

    public void SetLook(TextLook look)
    {
        Look = look;
        if (_editor is not null)
        {
            StyleEditor();
            _editor?.Focus();     // the look combo takes focus when the user pulls it
        }
        else if (_selected is FrameworkElement { Tag: TextSpec { IsTag: false } })
            Restyle(_selected, recolor: false);
    }

    /// <summary>
    /// Primary button down at <paramref name="raw"/> in canvas coordinates.
    /// <paramref name="originalSource"/> is the mouse event's hit element: the
    /// editor's host swallows its own clicks, everything else is fair game.
    /// Returns true when the layer took the gesture.
    /// </summary>
    public bool Down(Point raw, object? originalSource)
    {
        // The clamped point places new marks. The raw point decides whether the press lies on the
        // image and where a move starts.
        Point point = Clamp(raw);
        if (_editor is not null)
        {
            // While the editor is open, a press never starts a new mark or a move.
            if (IsInside(originalSource, _editorHost))
                return false;          // clicking inside the textbox keeps caret placement
            CommitEditor();
            return true;               // outside click closes the textbox and stays quiet
        }

        // Existing marks can be picked and moved under any tool, including None.
        if (MarkUnder(originalSource) is { } existing)
        {
            _moving = existing;
            Select(existing);
            FollowTool(existing);      // surface the chosen item's attributes on the toolbar
            _moveFrom = raw;
            _moveOrigin = Offset(existing);
            _moved = false;
            _ink.CaptureMouse();
            return true;
        }

        Select(null);
        if (Tool == MarkupTool.None || !Bounds.Contains(raw))
            return false;              // let the host's grip window drag
        if (Tool == MarkupTool.Text)
        {
            BeginText(point, null, isTag: false);
            return true;
        }
        if (Tool == MarkupTool.Tag)
        {
            // The anchor is where the pin goes and the callout opens beside it,
            // enough right of and above it to clear the point at any tier.
            _tagAnchor = point;
            // With 2 image pixels per screen pixel, enough is 10, so the callout opens 30 right of
            // the anchor and 0.9 of a text height above it.
            double enough = 5 * _imagePerScreen();
            BeginText(new Point(point.X + enough * 3, point.Y - TextPx() * 0.9), null, isTag: true);
            return true;
        }

        _dragging = true;
        _start = point;
        _ink.CaptureMouse();
        _live = Tool switch
        {
            MarkupTool.Arrow => NewPath("arrow"),
            MarkupTool.Line => NewPath("line"),
            MarkupTool.Pen => NewPen(point),
            MarkupTool.Ellipse => Styled(new Shapes.Ellipse()),
            MarkupTool.Mosaic => NewMosaic(point),
            _ => Styled(new Shapes.Rectangle()),
        };
        // A mosaic needs a base image. Without one, the press is swallowed and nothing is drawn.
        if (_live is null)
        {
            _dragging = false;
            _ink.ReleaseMouseCapture();
            return true;
        }
        if (_live is Image)
            // Beneath every mark the user has already drawn — the pixelator
            // looks at the raw page plus what is already mosaiced, so it must
            // cover the current mark too, and never the ones in front of it.
            _ink.Children.Insert(_ink.Children.OfType<Image>().Count(), _live);
        else
            _ink.Children.Add(_live);
        MoveLive(point);
        return true;
    }

    /// <summary>Pointer moved (button held) — stretch the live mark or the move.</summary>
    public void Move(Point raw)
    {
        if (_moving is { } m)
        {
            Vector drift = raw - _moveFrom;
            // The 3-screen-pixel deadzone lets a plain click fall through to Up as a quiet click,
            // which opens text for editing.
            if (!_moved && drift.Length < 3 * _imagePerScreen()) return;  // deadzone
            _moved = true;
            // The offset follows the raw pointer unclamped, and lives in a TranslateTransform, not
            // in Canvas.Left/Top.
            SetOffset(m, _moveOrigin + drift);
            ShowSelectionBox();
        }
        else if (_dragging && _live is not null)
            MoveLive(Clamp(raw));
    }

    /// <summary>Primary button up. Returns true when a mark settled.</summary>
    public bool Up(Point raw)
    {
        if (_moving is { } mark)
        {
            UIElement moved = mark;
            Vector from = _moveOrigin;
            _moving = null;
            _ink.ReleaseMouseCapture();
            // Only a real drag records undo. A click without movement leaves nothing on the stack.
            if (_moved)
            {
                _undo.Add(() => { SetOffset(moved, from); ShowSelectionBox(); });
                Touch();
            }
            else if (moved is FrameworkElement { Tag: TextSpec } text)
                EditText(text);      // a quiet click opens the text for editing
            return true;
        }

        if (!_dragging)
            return false;

        _dragging = false;
        _ink.ReleaseMouseCapture();
        Point end = Clamp(raw);
        if (_live is null)
            return true;
        // The gesture must be big enough to mean something; intent first, so the
        // common case skips geometry. A pen settles with one short segment (a
        // Polyline holds a single point until the second lands).
        bool wide = _live switch
        {
            Shapes.Polyline p => p.Points.Count >= 2,
            // A single click with the mosaic brush is still a mark — a block of
            // pixels at the press point; only a whole-region drag bails on size.
            Image => Tool != MarkupTool.Mosaic || MosaicBrush || BigEnough(_start, end),
            _ => BigEnough(_start, end),
        };
        if (!wide)
        {
            DropLive();
            return true;
        }
        UIElement settled = _live;
        _live = null;
        _mosaicSource = null;       // the snapshot's job is done once this mark is down
        settled.IsHitTestVisible = settled is not Image;   // mosaic patches are never picked
        AddMark(settled, alreadyOnInk: true);
        return true;
    }

    /// <summary>Esc/Delete/Ctrl+Z belong to the layer while it owns a gesture or a mark.</summary>
    public bool Key(KeyEventArgs e)
    {
        if (_editor is not null)
        {
            // Escape commits the text instead of discarding it. All other keys go to the TextBox.
            if (e.Key == System.Windows.Input.Key.Escape) { CommitEditor(); return true; }
            return false;
        }
        // The check matches Ctrl alone, so Ctrl+Shift+Z is not treated as undo.
        if (e.Key == System.Windows.Input.Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Undo();
            return true;
        }
        if ((e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back) && _selected is { } mark)
        {
            RemoveMark(mark);
            return true;
        }
        return false;
    }

    public void Undo()
    {
        if (_editor is not null) { CancelEditor(); return; }
        if (_undo.Count == 0) return;
        Action last = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        last();
        // The selection is cleared because the restored state may no longer contain, or may have
        // replaced, the selected element.
        Select(null);
        Touch();
    }

    /// <summary>The image has moved or the tool changed — settle what is in flight.</summary>
    public void Settle()
    {
        CommitEditor();
        // The live drag is discarded without an undo entry, since it was never added to _marks.
        DropLive();
        Select(null);
    }

    // --- Internals ------------------------------------------------------------

    private void Touch()
    {
        Dirty = true;
        Changed?.Invoke();
    }

    private double StrokeWidth() => StrokeTiers[SizeTier] * _imagePerScreen();

    /// <summary>
    /// Points convert to pixels at 96/72, so 12 pt is 16 DIP, then scaled. At 2 image pixels per
    /// screen pixel that gives 32.
    /// </summary>
    private double TextPx() => TextPoint * 96d / 72d * _imagePerScreen();

    private SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes can be shared. An arrow's Fill reuses its Stroke brush.
        brush.Freeze();
        return brush;
    }

    private T Styled<T>(T shape) where T : Shapes.Shape
    {
        shape.Stroke = Brush(Color);
        shape.StrokeThickness = StrokeWidth();
        shape.StrokeStartLineCap = shape.StrokeEndLineCap = PenLineCap.Round;
        shape.StrokeLineJoin = PenLineJoin.Round;
        shape.IsHitTestVisible = false;          // live mark — settling flips it back on
        shape.Cursor = Cursors.SizeAll;          // the move tool is the arrow
        return shape;
    }

    private Shapes.Path NewPath(string kind)
    {
        var path = Styled(new Shapes.Path());
        path.Tag = kind;
        if (kind == "arrow")
        {
            // The arrow is drawn as a filled polygon in the stroke colour. Thickness 0 keeps the
            // outline from fattening it, which is why FollowTool and Restyle read and write Fill
            // for arrows.
            path.Fill = path.Stroke;
            path.StrokeThickness = 0;
        }
        return path;
    }

    private Shapes.Polyline NewPen(Point start)
    {
        var pen = Styled(new Shapes.Polyline());
        pen.Points.Add(start);
        return pen;
    }

    /// <summary>
    /// A pixelated patch over the raw page, drawn clipped to the brushed shape.
    /// The image is cut once, block-averaged, and drawn at screen scale — the
    /// whole point is that the underlying figures, lines and faint axes can no
    /// longer be read, so this smooths NOTHING (interpolation is off): every
    /// block stays flat and hard-edged.
    /// </summary>
    private Image? NewMosaic(Point at)
    {
        BitmapSource? baseImage = _baseImage();
        if (baseImage is null)
            return null;
        // Strength 0 gives 4 and strength 1 gives 40 screen pixels per block. The default 0.5
        // gives 22, scaled, and never drops below 2.
        int block = (int)Math.Round((4 + MosaicStrength * 36) * _imagePerScreen());
        _mosaicSource = Pixelate(baseImage, Math.Max(2, block));
        // The patch covers the whole image from the canvas origin and only its Clip shows through,
        // so canvas drag points serve directly as clip coordinates.
        var patch = new Image
        {
            Source = _mosaicSource,
            Width = baseImage.PixelWidth,
            Height = baseImage.PixelHeight,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            Tag = new MosaicTrail(at),
        };
        RenderOptions.SetBitmapScalingMode(patch, BitmapScalingMode.NearestNeighbor);
        Canvas.SetLeft(patch, 0);
        Canvas.SetTop(patch, 0);
        return patch;
    }

    private void MoveLive(Point end)
    {
        switch (_live)
        {
            case Shapes.Rectangle box:
                PlaceBox(box, end);
                break;
            case Shapes.Ellipse box:
                PlaceBox(box, end);
                break;
            case Shapes.Path { Tag: "arrow" } arrow:
                arrow.Data = ArrowGeometry(_start, end, StrokeTiers[SizeTier] * _imagePerScreen());
                break;
            case Shapes.Path line:
                line.Data = new LineGeometry(_start, end);
                break;
            case Shapes.Polyline pen:
                // Points less than 1 unit from the last one are skipped, which bounds the point
                // count on slow drags.
                if (pen.Points.Count == 0 || Distance(pen.Points[^1], end) >= 1) pen.Points.Add(end);
                break;
            case Image patch when patch.Tag is MosaicTrail trail:
                // Brush mode reveals the pixelation along the dragged path;
                // region mode reveals it inside the dragged rectangle.
                if (MosaicBrush)
                {
                    if (Distance(trail.Points[^1], end) >= 1)
                        trail.Points.Add(end);
                    // The brush is a pen of a chosen width: both caps round so a
                    // single click still leaves a disc, not a zero-length nothing.
                    patch.Clip = BrushClip(trail.Points, (8 + SizeTier * 8) * _imagePerScreen());
                }
                else
                    patch.Clip = new RectangleGeometry(new Rect(_start, end));
                break;
        }
    }

    /// <summary>
    /// The canvas-space footprint of a brush stroke: the polyline through every
    /// point of the drag, widened to the brush width (round caps, so dots and
    /// single clicks are circles), then frozen — it is cached and handed to the
    /// patch, which never mutates its clip.
    /// </summary>
    private static Geometry BrushClip(List<Point> points, double width)
    {
        var stroke = new StreamGeometry();
        using (StreamGeometryContext context = stroke.Open())
        {
            context.BeginFigure(points[0], isFilled: false, isClosed: false);
            for (int i = 1; i < points.Count; i++)
                context.LineTo(points[i], isStroked: true, isSmoothJoin: true);

            // A click has no segment to round — draw a tiny one instead.
            if (points.Count == 1)
                context.LineTo(new Point(points[0].X + 0.1, points[0].Y), isStroked: true, isSmoothJoin: true);
        }
        var pen = new Pen(Brushes.Black, width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        PathGeometry outline = stroke.GetWidenedPathGeometry(pen);
        outline.Freeze();
        return outline;
    }

    private void PlaceBox(FrameworkElement box, Point end)
    {
        Canvas.SetLeft(box, Math.Min(_start.X, end.X));
        Canvas.SetTop(box, Math.Min(_start.Y, end.Y));
        box.Width = Math.Abs(end.X - _start.X);
        box.Height = Math.Abs(end.Y - _start.Y);
    }

    private static Geometry ArrowGeometry(Point a, Point b, double thickness)
    {
        var geometry = new StreamGeometry();
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        using (StreamGeometryContext context = geometry.Open())
        {
            // A drag under 1 unit yields an empty but valid geometry, avoiding a division by zero.
            if (length >= 1)
            {
                double nx = dx / length, ny = dy / length;
                // With thickness 4 the head is 20 long and 20 wide, and the shaft is 4 wide. A
                // shaft shorter than the head turns the whole arrow into head.
                double head = Math.Min(length, Math.Max(12, thickness * 5));
                double headHalf = head * 0.5;
                // The six points trace one closed outline: shaft side, head barb, tip, other barb,
                // other shaft side, then back to the tail point a.
                double shaftHalf = Math.Max(1, thickness) / 2;
                double bx = b.X - nx * head, by = b.Y - ny * head;   // back of the head
                double px = -ny, py = nx;
                context.BeginFigure(a, isFilled: true, isClosed: true);
                context.LineTo(new Point(bx + px * shaftHalf, by + py * shaftHalf), false, false);
                context.LineTo(new Point(bx + px * headHalf, by + py * headHalf), false, false);
                context.LineTo(b, false, false);
                context.LineTo(new Point(bx - px * headHalf, by - py * headHalf), false, false);
                context.LineTo(new Point(bx - px * shaftHalf, by - py * shaftHalf), false, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    private void DropLive()
    {
        if (_live is not null)
            _ink.Children.Remove(_live);
        _live = null;
        _mosaicSource = null;
        _dragging = false;
    }

    private void AddMark(UIElement mark, bool alreadyOnInk = false)
    {
        if (!alreadyOnInk)
            _ink.Children.Add(mark);
        _marks.Add(mark);
        _undo.Add(() => Detach(mark));
        Touch();
    }

    private void RemoveMark(UIElement mark)
    {
        // The index is taken before Detach so undo can restore the mark at the same z-order.
        int index = _ink.Children.IndexOf(mark);
        Detach(mark);
        _undo.Add(() => Attach(mark, index));
        Touch();
    }

    private void Detach(UIElement mark)
    {
        _ink.Children.Remove(mark);
        _marks.Remove(mark);
        if (ReferenceEquals(_selected, mark))
            Select(null);
    }

    private void Attach(UIElement mark, int index)
    {
        // An index of -1, or one past the current count, falls back to appending, which puts the
        // mark on top.
        if (index >= 0 && index <= _ink.Children.Count)
            _ink.Children.Insert(index, mark);
        else
            _ink.Children.Add(mark);
        _marks.Add(mark);
    }

    /// <summary>
    /// Picking an item surfaces its attributes on the existing controls — the
    /// tool traced to its shape and the color to its ink.
    /// </summary>
    private void FollowTool(UIElement mark)
    {
        // Order matters here. The arrow test must precede the plain Path test, and the tag test
        // must precede plain text.
        MarkupTool? kind = mark switch
        {
            Shapes.Rectangle => MarkupTool.Rect,
            Shapes.Ellipse => MarkupTool.Ellipse,
            Shapes.Path { Tag: "arrow" } => MarkupTool.Arrow,
            Shapes.Path => MarkupTool.Line,
            Shapes.Polyline => MarkupTool.Pen,
            // A callout is a tag; anything else the text tool drew.
            FrameworkElement { Tag: TextSpec { IsTag: true } } => MarkupTool.Tag,
            FrameworkElement { Tag: TextSpec } => MarkupTool.Text,
            _ => null,
        };
        if (kind is not { } chosen)
            return;
        Tool = chosen;
        _ink.Cursor = chosen == MarkupTool.Text ? Cursors.IBeam : Cursors.Cross;

        // Text keeps its color in the Tag, an arrow in its fill, the other
        // shapes in their outline; anything else keeps the current color.
        Color = mark switch
        {
            FrameworkElement { Tag: TextSpec text } => text.Color,
            Shapes.Path { Tag: "arrow", Fill: SolidColorBrush fill } => fill.Color,
            Shapes.Shape shape when shape.Stroke is SolidColorBrush ink => ink.Color,
            _ => Color,
        };
        ToolFollowed?.Invoke();
    }

    private void Select(UIElement? mark)
    {
        _selected = mark;
        ShowSelectionBox();
    }

    private void ShowSelectionBox()
    {
        if (_selected is not FrameworkElement f || !_ink.Children.Contains(f))
        {
            _selectionBox.Visibility = Visibility.Collapsed;
            return;
        }
        if (!_ink.Children.Contains(_selectionBox))
            _ink.Children.Add(_selectionBox);
        Rect b;
        // TransformToAncestor throws when the element is not under _ink. The transform includes
        // the move offset, so the box follows the mark.
        try { b = f.TransformToAncestor(_ink).TransformBounds(VisualTreeHelper.GetDescendantBounds(f)); }
        catch (InvalidOperationException) { _selectionBox.Visibility = Visibility.Collapsed; return; }
        if (b.IsEmpty) { _selectionBox.Visibility = Visibility.Collapsed; return; }
        // The box is padded by 4 screen pixels and uses a 1-screen-pixel stroke, constant at any
        // zoom.
        double pad = 4 * _imagePerScreen();
        b.Inflate(pad, pad);
        _selectionBox.StrokeThickness = 1 * _imagePerScreen();
        Canvas.SetLeft(_selectionBox, b.X);
        Canvas.SetTop(_selectionBox, b.Y);
        _selectionBox.Width = b.Width;
        _selectionBox.Height = b.Height;
        _selectionBox.Visibility = Visibility.Visible;
        // Re-adding the box keeps it above marks added after it was first shown.
        _ink.Children.Remove(_selectionBox);
        _ink.Children.Add(_selectionBox);
    }

    /// <summary>The existing mark under a press, found from the hit element upward.</summary>
    private UIElement? MarkUnder(object? source)
    {
        // The walk stops at _ink. Mosaic patches are excluded so they can never be picked or
        // moved.
        for (var d = source as DependencyObject; d is not null && !ReferenceEquals(d, _ink);
            d = VisualTreeHelper.GetParent(d))
            if (d is UIElement e && _marks.Contains(e) && e is not Image)
                return e;
        return null;
    }

    private static bool IsInside(object? source, DependencyObject? host)
    {
        if (host is null) return false;
        for (var d = source as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
            if (ReferenceEquals(d, host)) return true;
        return false;
    }

    // --- Rich marks: move / edit ---------------------------------------------

    private static Vector Offset(UIElement mark) =>
        mark.RenderTransform is TranslateTransform t ? new Vector(t.X, t.Y) : default;

    private static void SetOffset(UIElement mark, Vector offset)
    {
        // A frozen transform cannot be changed, so it is replaced instead.
        if (mark.RenderTransform is TranslateTransform t && !t.IsFrozen)
        {
            t.X = offset.X;
            t.Y = offset.Y;
        }
        else
            mark.RenderTransform = new TranslateTransform(offset.X, offset.Y);
    }

    /// <summary>Recolor and/or resize a finished mark — text rebuilds, shapes restyle.</summary>
    private void Restyle(UIElement mark, bool recolor)
    {
        switch (mark)
        {
            case FrameworkElement { Tag: TextSpec spec } text:
                var restyled = spec with
                {
                    Color = recolor ? Color : spec.Color,
                    Px = recolor ? spec.Px : TextPx(),
                };
                // Tags always render filled, so a look change does not apply to them.
                if (!recolor && !spec.IsTag)
                    restyled = restyled with { Look = Look };
                int at = _ink.Children.IndexOf(text);
                Vector keep = Offset(text);
                // The offset and canvas index are carried over so the rebuilt text sits in the
                // same place and layer.
                UIElement rebuilt = BuildText(restyled);
                SetOffset(rebuilt, keep);
                Detach(text);
                Attach(rebuilt, at);
                Select(rebuilt);
                // Undo swaps the original back into the rebuilt mark's current slot.
                _undo.Add(() =>
                {
                    int index = _ink.Children.IndexOf(rebuilt);
                    Detach(rebuilt);
                    Attach(text, index);
                });
                break;

            case Shapes.Path { Tag: "arrow" } arrow when recolor:
                Brush? oldArrow = arrow.Fill;
                arrow.Fill = Brush(Color);
                _undo.Add(() => arrow.Fill = oldArrow);
                break;

            case Shapes.Shape shape when recolor:
                Brush? oldStroke = shape.Stroke;
                shape.Stroke = Brush(Color);
                _undo.Add(() => shape.Stroke = oldStroke);
                break;

            default:
                return;
        }
        Touch();
    }

    private void BeginText(Point at, TextSpec? original, bool isTag, FrameworkElement? originalMark = null)
    {
        CommitEditor();
        _editorAt = at;
        _editorIsTag = isTag;
        if (original is not null)
        {
            Color = original.Color;
            Look = original.Look;
            _tagAnchor = original.Anchor;
        }
        double px = _imagePerScreen();
        _editor = new TextBox
        {
            Text = original?.Text ?? string.Empty,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            AcceptsReturn = true,       // editing a bigger note relies on real line breaks
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(40 * px, Bounds.Right - at.X - 8 * px),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        TextOptions.SetTextFormattingMode(_editor, TextFormattingMode.Ideal);
        _editorHost = new Border
        {
            BorderBrush = Brush(Picked),
            BorderThickness = new Thickness(1 * px),
            CornerRadius = new CornerRadius(4 * px),
            Padding = new Thickness(4 * px, 2 * px, 4 * px, 2 * px),
            Child = _editor,
        };
        _editorPx = original is null ? TextPx() : original.Px;
        StyleEditor();
        // The 1-pixel border plus 4/2 padding cancels these -5/-3 shifts, so the caret sits at
        // `at`. BuildText's filled bubble uses -5/-2 with 5/2 padding for the same reason.
        Canvas.SetLeft(_editorHost, at.X - 5 * px);
        Canvas.SetTop(_editorHost, at.Y - 3 * px);
        _editingOriginal = originalMark;
        _ink.Children.Add(_editorHost);
        // Focus and caret-to-end are repeated on Loaded, since focusing an element not yet in the
        // tree may not stick.
        _editor.Loaded += (_, _) => { _editor?.Focus(); _editor?.Select(_editor.Text.Length, 0); };
        _editor.Focus();                // needs the capture the press arranged
    }

    /// <summary>The editor wears the chosen look: filled enamel, outlined glyphs.</summary>
    private void StyleEditor()
    {
        if (_editor is null) return;
        // Tags are always filled, whatever Look says.
        bool filled = _editorIsTag || Look == TextLook.Filled;
        _editor.FontSize = _editorPx;
        _editor.MinWidth = _editorPx * 1.2;     // an empty box still shows where it is
        _editor.Foreground = Brush(filled ? OnFill(Color)
            : Look == TextLook.Outlined ? Colors.White : Color);
        _editor.CaretBrush = _editor.Foreground;
        _editor.Background = filled ? Brush(Color) : Brushes.Transparent;
        // White glyphs with a zero-depth, blurred shadow of the colour read as outlined text.
        _editor.Effect = Look == TextLook.Outlined && !filled ? Outline(Color) : null;
    }

    private static DropShadowEffect Outline(Color color) =>
        new() { Color = color, BlurRadius = 3, ShadowDepth = 0, Opacity = 1 };

    /// <summary>Ink that sits LEGIBLY on the fill: light on dark, near-black on light.</summary>
    private static Color OnFill(Color fill)
    {
        // The weights are Rec. 601 luma. Yellow (255,198,10) scores about 193 and gets dark ink.
        // Red (245,74,69) scores about 125 and gets white.
        double luminance = (fill.R * 0.299 + fill.G * 0.587 + fill.B * 0.114);
        return luminance > 186 ? Color.FromRgb(31, 35, 41) : Colors.White;
    }

    /// <summary>Open a text mark for editing; the layer hides it until the edit settles.</summary>
    private void EditText(FrameworkElement mark)
    {
        if (mark.Tag is not TextSpec spec)
            return;
        Vector moved = Offset(mark);
        // The mark leaves the canvas with no undo entry. CommitEditor or CancelEditor always puts
        // it back or replaces it.
        _ink.Children.Remove(mark);
        _marks.Remove(mark);
        Select(null);
        // The move offset is baked into At and Anchor, so the rebuilt text needs no transform.
        TextSpec placed = spec with { At = spec.At + moved, Anchor = spec.Anchor + moved };
        BeginText(placed.At, placed, spec.IsTag, mark);
    }

    private void CommitEditor()
    {
        if (_editor is null || _editorHost is null)
            return;
        string text = _editor.Text.TrimEnd();
        var spec = new TextSpec(text, _editorAt, _editor.FontSize, Color, Look, _editorIsTag, _tagAnchor);
        FrameworkElement? original = _editingOriginal;
        CloseEditor();

        // The original's At and Anchor lack the baked-in offset, so both are copied over before
        // the record comparison. An unchanged edit records no undo.
        if (original is not null
            && original.Tag is TextSpec before
                && before with { At = spec.At, Anchor = spec.Anchor } == spec)
        {
            // The original still carries its TranslateTransform, so it reappears where it was, but
            // on top.
            Attach(original, -1);   // nothing changed — put the mark back untouched
            return;
        }

        FrameworkElement? mark = null;
        // Emptying an existing text deletes it. Undo then brings the original back.
        if (!string.IsNullOrWhiteSpace(text))
        {
            mark = BuildText(spec);
            _ink.Children.Add(mark);
            _marks.Add(mark);
        }
        if (mark is null && original is null)
            return;               // an empty new box — nothing was ever in it

        _undo.Add(() =>
        {
            if (mark is not null) Detach(mark);    // the brand-new edit vanishes…
            if (original is not null) Attach(original, -1);  // …and the original returns
        });
        Touch();
    }

    private void CancelEditor()
    {
        if (_editor is null)
            return;
        FrameworkElement? original = _editingOriginal;
        CloseEditor();
        if (original is not null)
            Attach(original, -1);
    }

    private void CloseEditor()
    {
        if (_editorHost is not null)
            _ink.Children.Remove(_editorHost);
        _editor = null;
        _editorHost = null;
        _editingOriginal = null;
        // Focus returns to the host so keyboard shortcuts reach Key again.
        _focusHost();
    }

    private FrameworkElement BuildText(TextSpec spec)
    {
        double px = _imagePerScreen();
        var group = new Canvas
        {
            Tag = spec,
            Cursor = Cursors.SizeAll,
            Background = Brushes.Transparent,   // hit-test by bounds, not just glyphs
        };

        bool filled = spec.IsTag || spec.Look == TextLook.Filled;      // the pin prompt reads as one
        var block = new TextBlock
        {
            Text = spec.Text,
            FontSize = spec.Px,
            Foreground = Brush(filled ? OnFill(spec.Color)
                : spec.Look == TextLook.Outlined ? Colors.White : spec.Color),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(40 * px, Bounds.Right - spec.At.X - 8 * px),
        };
        TextOptions.SetTextFormattingMode(block, TextFormattingMode.Ideal);
        if (spec.Look == TextLook.Outlined && !filled)
            block.Effect = Outline(spec.Color);

        FrameworkElement face = block;
        if (filled)
        {
            // The filled look sits on a rounded bubble of the chosen color.
            var bubble = new Border
            {
                Background = Brush(spec.Color),
                CornerRadius = new CornerRadius(4 * px),
                Padding = new Thickness(5 * px, 2 * px, 5 * px, 2 * px),
                Child = block,
            };
            face = bubble;
            Canvas.SetLeft(face, spec.At.X - 5 * px);
            Canvas.SetTop(face, spec.At.Y - 2 * px);
        }
        else
        {
            Canvas.SetLeft(face, spec.At.X);
            Canvas.SetTop(face, spec.At.Y);
        }

        if (spec.IsTag)
        {
            // A callout carries its point too: a rule from the prompt down to
            // the anchor and a dot on the exact spot.
            double arm = 5 * px;
            // The rule and dot are added before the face so the prompt draws over the rule's end.
            var rule = new Shapes.Line
            {
                X1 = spec.Anchor.X, Y1 = spec.Anchor.Y,
                X2 = spec.At.X - arm, Y2 = spec.At.Y + spec.Px * 0.7,
                Stroke = Brush(spec.Color), StrokeThickness = 1.5 * px,
            };
            var dot = new Shapes.Ellipse
            {
                Width = arm * 2, Height = arm * 2,
                Fill = Brush(spec.Color),
                Stroke = Brushes.White, StrokeThickness = 1.5 * px,
            };
            Canvas.SetLeft(dot, spec.Anchor.X - arm);
            Canvas.SetTop(dot, spec.Anchor.Y - arm);
            group.Children.Add(rule);
            group.Children.Add(dot);
        }
        group.Children.Add(face);
        return group;
    }

    /// <summary>Canvas coordinate kept inside the image.</summary>
    private Point Clamp(Point point)
    {
        if (Bounds.IsEmpty)
            return point;
        // Bounds' right and bottom edges are inclusive here.
        return new Point(Math.Clamp(point.X, Bounds.Left, Bounds.Right),
                         Math.Clamp(point.Y, Bounds.Top, Bounds.Bottom));
    }

    private bool BigEnough(Point a, Point b) =>
        Distance(a, b) >= 2 * _imagePerScreen();

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Average every block×block cell of the image into one flat colour —
    /// coarse enough that nothing underneath reads.
    /// </summary>
    internal static BitmapSource Pixelate(BitmapSource source, int block)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight;
        // Bgra32 is 4 bytes per pixel with no row padding, so stride is width × 4.
        int stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        block = Math.Max(1, block);
        for (int top = 0; top < height; top += block)
        {
            int bottom = Math.Min(height, top + block);
            for (int left = 0; left < width; left += block)
            {
                // Edge cells are clipped. A 100-pixel width with 22-pixel blocks ends in a
                // 12-pixel cell from 88.
                int right = Math.Min(width, left + block);
                long b = 0, g = 0, r = 0, alpha = 0, count = 0;
                for (int y = top; y < bottom; y++)
                    for (int x = left; x < right; x++)
                    {
                        int i = y * stride + x * 4;
                        b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; alpha += pixels[i + 3];
                        count++;
                    }
                if (count == 0)
                    continue;
                // Each channel, including alpha, is averaged separately with integer division,
                // which truncates.
                byte ab = (byte)(b / count), ag = (byte)(g / count), ar = (byte)(r / count), aa = (byte)(alpha / count);
                for (int y = top; y < bottom; y++)
                    for (int x = left; x < right; x++)
                    {
                        int i = y * stride + x * 4;
                        pixels[i] = ab; pixels[i + 1] = ag; pixels[i + 2] = ar; pixels[i + 3] = aa;
                    }
            }
        }
        // Written at 96 DPI, the bitmap's DIP size matches its pixel size, which NewMosaic relies
        // on for Width and Height.
        var patch = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        patch.Freeze();
        return patch;
    }

    /// <summary>
    /// A colour as text — uppercase hex, or the plain comma triple
    /// ("63,120,240"), both in invariant culture.
    /// </summary>
    public static string ColorText(Color color, bool hex) => hex
        ? string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}")
        : string.Create(CultureInfo.InvariantCulture, $"{color.R},{color.G},{color.B}");

    /// <summary>A mosaic stroke's collected drag points, shared into its Tag.</summary>
    private sealed class MosaicTrail(Point start)
    {
        /// <summary>
        /// The list is shared with the patch's Tag, so MoveLive appends to it in place.
        /// </summary>
        public List<Point> Points { get; } = [start];
    }

    /// <summary>
    /// Record equality covers every field, including exact Px and Color, which CommitEditor uses to
    /// detect an unchanged edit.
    /// </summary>
    private sealed record TextSpec(string Text, Point At, double Px, Color Color, TextLook Look, bool IsTag, Point Anchor);
}
