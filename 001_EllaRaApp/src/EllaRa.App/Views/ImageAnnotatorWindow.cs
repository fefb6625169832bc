/*
 * Shows an image on a stage sized to its pixel dimensions and hands all drawing to a MarkupLayer,
 * which reads mouse and key input in Ink coordinates. The toolbar handlers pass the chosen tool,
 * color and size tier to the layer and repaint the button highlights. Copy, download and the
 * primary action all go through Bake, which first commits any text being typed and then renders a
 * new PNG only if the layer has changed. The _ownsSource flag decides whether OnClosed deletes the
 * current file. Bake and ReclaimTempShot change that flag as a file is handed out or comes back.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.App.Services;

namespace EllaRa.App.Views;

/// <summary>
/// 改图窗。在图上画框、箭头、文字、马赛克这些标记，再和底图一起压成 PNG 交出去。
/// </summary>
public partial class ImageAnnotatorWindow : Window
{
    /// <summary>
    /// 文字的三档字号，从小到大。
    /// </summary>
    static readonly int[] TextTierPoints = { 12, 16, 24 };

    /// <summary>
    /// Receives the baked path. Returning true means the image was taken and the window closes;
    /// false keeps the window open.
    /// </summary>
    readonly Func<string, bool> _onPrimary;

    // 说明从截图工具进来，这张图是随手截的，窗口关掉就该删掉。
    readonly bool _tempShot;
    /// <summary>
    /// Built with the Ink canvas, the screen-to-image scale, a getter for the shown bitmap and a
    /// callback that puts keyboard focus back on the window.
    /// </summary>
    readonly MarkupLayer _layer;
    /// <summary>
    /// Index into TextTierPoints. It starts at 1, the middle tier of 16 points.
    /// </summary>
    int _sizeTier = 1;

    /// <summary>当前这张图的路径。</summary>
    string _path;
    /// <summary>
    /// Whether OnClosed deletes _path. It starts equal to _tempShot, and Bake and ReclaimTempShot
    /// change it later.
    /// </summary>
    bool _ownsSource;
    /// <summary>
    /// Stays false when the image fails to load, so OnDown ignores clicks and Bake returns null.
    /// </summary>
    bool _ready;
    int _pixelsWide;
    int _pixelsHigh;

    public ImageAnnotatorWindow(string path, bool ownsSource, string title, string primary,
        string hint, bool offerCopy, Func<string, bool> onPrimary)
    {
        InitializeComponent();
        _path = path;
        _ownsSource = ownsSource;
        _tempShot = ownsSource;
        _onPrimary = onPrimary;
        // ImagePerScreen is passed as a function, so the scale is measured again on each use
        // rather than fixed at construction.
        _layer = new MarkupLayer(Ink, ImagePerScreen, () => Photo.Source as BitmapSource, () => Keyboard.Focus(this));
        // 第一次打字前先告诉图层现在用几号，别等点一下字号按钮
        _layer.SetTextPoint(TextTierPoints[_sizeTier]);
        // Any edit clears an earlier status message such as the copied or saved notice.
        _layer.Changed += () => Status.Text = string.Empty;
        // When the layer switches tool by itself, the toolbar highlight follows it.
        _layer.ToolFollowed += () => HighlightTool(_layer.Tool);
        Title = title;
        PrimaryButton.Content = primary;
        PrimaryButton.ToolTip = hint;
        Hint.Text = hint;
        CopyButton.Visibility = offerCopy ? Visibility.Visible : Visibility.Collapsed;
        // 第一次进来就标明现在用的是哪个颜色，不能一开始谁都没被选中
        MarkSwatch(SwatchRed);

        // 读不出来的图当场说清楚，保存和复制都不让点。
        var bitmap = ImageFiles.Load(path);
        // Returning here leaves _ready false, so the window stays open with drawing and export
        // disabled.
        if (bitmap is null)
        {
            Hint.Text = "这张图打不开。";
            PrimaryButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            return;
        }

        _pixelsWide = bitmap.PixelWidth;
        _pixelsHigh = bitmap.PixelHeight;
        // One layout unit per image pixel. With RenderStage's 96 DPI, the export comes out at the
        // source's exact pixel size.
        Stage.Width = _pixelsWide;
        Stage.Height = _pixelsHigh;
        Photo.Source = bitmap;
        // Limits marks to the image area.
        _layer.Bounds = new Rect(0, 0, _pixelsWide, _pixelsHigh);
        _ready = true;
        SelectTool(ToolRect);
        MarkSize();
    }

    /// <summary>截图编辑。画完点「插入到输入框」。</summary>
    public static void EditAndInsert(Window? owner, string path, Func<string, bool> insert)
        => Show(owner, path, ownsSource: true, title: "截图",
            primary: "插入到输入框",
            hint: "画完点「插入到输入框」。取消的话这张图不会留下。",
            offerCopy: true, onPrimary: insert);

    /// <summary>改输入框里这张图。画完替换掉那处引用，原图不会被删。</summary>
    public static void EditAndReplace(Window? owner, string path, Func<string, bool> replace)
        => Show(owner, path, ownsSource: false, title: "编辑图片",
            primary: "完成",
            hint: "画完点「完成」，输入框里这张就换成画过的。",
            offerCopy: true, onPrimary: replace);

    /// <summary>对话气泡里的图。画完不贴进输入框，复制到剪贴板自己去贴。</summary>
    public static void EditAndCopy(Window? owner, string path, Action<string>? done = null)
        => Show(owner, path, ownsSource: false, title: "编辑图片",
            primary: "完成并复制",
            hint: "画完点「完成并复制」。原来那张图不会被改掉。",
            offerCopy: false, onPrimary: savedPath =>
            {
                // Hands the file to the clipboard, then always returns true so the window closes.
                ImageFiles.CopyFile(savedPath);
                done?.Invoke(savedPath);
                return true;
            });

    static void Show(Window? owner, string path, bool ownsSource, string title, string primary,
        string hint, bool offerCopy, Func<string, bool> onPrimary)
    {
        var window = new ImageAnnotatorWindow(path, ownsSource, title, primary, hint, offerCopy, onPrimary);
        // 主窗口看得见才挂 Owner，居中到它上头；看不见就不挂，免得跟着它一起看不见。
        if (owner is not null && owner.IsVisible) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // Blocks until the window closes. By then OnClosed has already deleted any file the window
        // still owns.
        window.ShowDialog();
    }

    void OnTool(object sender, RoutedEventArgs e)
    {
        if (sender is Button button) SelectTool(button);
    }

    void SelectTool(Button button)
    {
        // The tag must be an enum member name such as "Rect". Anything else is ignored.
        if (button.Tag is not string name || !Enum.TryParse<MarkupTool>(name, out var tool)) return;
        _layer.SetTool(tool);
        HighlightTool(tool);
    }

    void HighlightTool(MarkupTool tool)
    {
        // 工具条的按钮平时是透明底清灰字，当前用着的亮起来
        var strong = (Brush)FindResource("Accent");
        var lit = (Brush)FindResource("AccentSoft");
        var quiet = (Brush)FindResource("SecondaryText");
        foreach (var button in new[] { ToolRect, ToolEllipse, ToolLine, ToolArrow, ToolPen, ToolText, ToolTag, ToolMosaic })
        {
            // A button is lit when its tag text equals the tool's enum name.
            var selected = button.Tag is string name && name == tool.ToString();
            button.Background = selected ? lit : Brushes.Transparent;
            button.Foreground = selected ? strong : quiet;
        }
    }

    void OnColor(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string hex) return;
        try
        {
            // A tag that is not a valid color throws FormatException. That is swallowed, so the
            // color and the swatch mark stay unchanged.
            _layer.SetColor((Color)ColorConverter.ConvertFromString(hex));
            MarkSwatch(button);
        }
        catch (FormatException) { }
    }

    /// <summary>给选中的色块描边，标出现在用的是什么颜色。</summary>
    void MarkSwatch(Button chosen)
    {
        var accent = (Brush)FindResource("Accent");
        foreach (var child in SwatchRow.Children)
            if (child is Button swatch) swatch.BorderBrush = ReferenceEquals(swatch, chosen) ? accent : Brushes.Transparent;
    }

    void OnSize(object sender, RoutedEventArgs e)
    {
        // Tags are tier indexes. A tag of "5" would be clamped to 2 and give 24 points.
        if (sender is not Button { Tag: string name } || !int.TryParse(name, out var tier)) return;
        _sizeTier = Math.Clamp(tier, 0, TextTierPoints.Length - 1);
        MarkSize();
        _layer.SetSizeTier(_sizeTier);
        _layer.SetTextPoint(TextTierPoints[_sizeTier]);
    }

    void MarkSize()
    {
        var strong = (Brush)FindResource("Accent");
        var lit = (Brush)FindResource("AccentSoft");
        var quiet = (Brush)FindResource("SecondaryText");
        var sizes = new[] { SizeSmall, SizeMid, SizeLarge };
        for (var tier = 0; tier < sizes.Length; tier++)
        {
            var selected = tier == _sizeTier;
            sizes[tier].Background = selected ? lit : Brushes.Transparent;
            sizes[tier].Foreground = selected ? strong : quiet;
        }
    }

    /// <summary>
    /// 一个屏幕点合多少图像素。画布还没显示出来、或者量不出来的时候按 1 算。
    /// </summary>
    double ImagePerScreen()
    {
        // Before Ink is connected to a presentation source there is no transform to measure.
        if (PresentationSource.FromVisual(Ink) is null) return 1;
        try
        {
            var map = Ink.TransformToAncestor(this);
            // Measures how many window units 100 Ink units cover. If the image is shown at half
            // size, span is 50 and the result is 2 image pixels per screen point. The 0.5 floor
            // avoids dividing by almost nothing.
            var span = map.Transform(new Point(100, 0)).X - map.Transform(new Point(0, 0)).X;
            return span > 0.5 ? 100 / span : 1;
        }
        catch (InvalidOperationException) { return 1; }
    }

    void OnUndo(object sender, RoutedEventArgs e) => _layer.Undo();

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (!_ready) return;
        // Marked handled only when the layer used the click, so other controls still receive
        // theirs.
        if (_layer.Down(e.GetPosition(Ink), e.OriginalSource)) e.Handled = true;
    }

    void OnMove(object sender, MouseEventArgs e) => _layer.Move(e.GetPosition(Ink));

    void OnUp(object sender, MouseButtonEventArgs e) => _layer.Up(e.GetPosition(Ink));

    void OnWindowKey(object sender, KeyEventArgs e)
    {
        // 正在打字时 Esc 交给图层，别让人一按 Esc 就关窗。
        if (e.Key == Key.Escape && !_layer.IsEditingText)
        {
            Close();
            e.Handled = true;
            return;
        }
        // 别的文本框拿着焦点时按键由框自己处理，不然框和图层会各删一次。
        if (_layer.IsEditingText || Keyboard.FocusedElement is not TextBox)
            e.Handled = _layer.Key(e);
    }

    void OnCopy(object sender, RoutedEventArgs e)
    {
        // A clipboard copy still points at this file, so the window gives up ownership and will
        // not delete it on close.
        var path = Bake(release: true);
        if (path is null) { MessageDialog.Notify(this, "没能复制", "这张图没能写下来。"); return; }
        ImageFiles.CopyFile(path);
        Status.Text = "已复制到剪贴板";
    }

    void OnDownload(object sender, RoutedEventArgs e)
    {
        // Download saves a separate copy, so the baked file stays with the window.
        var path = Bake(release: false);
        if (path is null) { MessageDialog.Notify(this, "没能保存", "这张图没能写下来。"); return; }
        if (ImageFiles.SaveCopy(this, path, Path.GetFileName(path))) Status.Text = "已保存";
    }

    void OnPrimary(object sender, RoutedEventArgs e)
    {
        var path = Bake(release: true);
        if (path is null) { MessageDialog.Notify(this, "没能保存", "这张图没能写下来。"); return; }
        bool done;
        // Only IO and invalid-operation errors are caught here; others propagate.
        try { done = _onPrimary(path); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Bake(release: true) had given up ownership. Taking it back means cancelling still
            // deletes the screenshot.
            ReclaimTempShot();
            MessageDialog.Notify(this, "没能保存", ex.Message);
            return;
        }
        if (done) Close();
        else
        {
            // 向人说清楚：插进去没成你自己去看主窗口，改完再点。
            // 不能像剪贴板复制那样给一句 Toast 就关窗，关了以后这句话就被一起关没了。
            ReclaimTempShot();
            Status.Text = "没放进输入框。看主窗口的提示，改完再点一次。取消会删掉这张图。";
        }
    }

    /// <summary>
    /// 没交出去：从截图来的这张图又归窗口管，关窗时删掉。
    /// </summary>
    void ReclaimTempShot()
    {
        // Only images that came from the screenshot tool are taken back. For other images the flag
        // is left alone.
        if (_tempShot) _ownsSource = true;
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>关窗时删掉还归这个窗口管的那张图。</summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_ownsSource) ImageFiles.TryDelete(_path);
        base.OnClosed(e);
    }

    /// <summary>
    /// 把底图和标记压成一张 PNG。没动过就直接用原图。
    /// release 为真时这张图交给调用方，窗口不再删它；否则新写的这张仍归窗口管。
    /// </summary>
    string? Bake(bool release)
    {
        // 先把正在打的字落下来。
        _layer.Settle();
        if (!_ready) return null;
        if (!_layer.Dirty)
        {
            // With no edits the current file is returned as it is. Release passes it to the caller
            // without writing a copy.
            if (release) _ownsSource = false;
            return _path;
        }

        var rendered = RenderStage();
        if (rendered is null) return null;
        var path = ImageFiles.NewShotPath("图片");
        // A failed write deletes whatever part of the file was written.
        if (!ImageFiles.WritePng(rendered, path))
        {
            ImageFiles.TryDelete(path);
            return null;
        }
        // 改过以后，归窗口管的旧图就没用了，不留着
        if (_ownsSource) ImageFiles.TryDelete(_path);
        _path = path;
        // Clearing Dirty means a second Bake with no new edits returns this same file.
        _layer.Dirty = false;
        _ownsSource = !release;
        return path;
    }

    /// <summary>
    /// 按图的原尺寸把底图和标记一起渲染成一张位图，用于导出。
    /// </summary>
    BitmapSource? RenderStage()
    {
        if (_pixelsWide < 1 || _pixelsHigh < 1) return null;
        // Lays out the stage at full pixel size first, so the render is correct even when the
        // window shows it scaled.
        Stage.Measure(new Size(_pixelsWide, _pixelsHigh));
        Stage.Arrange(new Rect(0, 0, _pixelsWide, _pixelsHigh));
        var target = new RenderTargetBitmap(_pixelsWide, _pixelsHigh, 96, 96, PixelFormats.Pbgra32);
        target.Render(Stage);
        // Freezing makes the bitmap read-only, so it can be passed on for writing to PNG.
        target.Freeze();
        return target;
    }
}
