using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.Storage;

namespace EllaRa.App.ViewModels;

/// <summary>
/// One draft attachment with its preview. Images decode their thumbnail on a background thread, shown
/// only once the decode finishes: unreadable picture data falls back to the file card. Videos get a
/// probed frame as thumbnail and their duration.
/// </summary>
public sealed class DraftItem : Observable
{
    private const int ThumbnailWidth = 160;
    public const double TileSize = 76d;

    private readonly DraftAttachment _item;
    private ImageSource? _thumbnail;
    private string? _durationLabel;

    /// <summary>This draft's neighbours, read at click time so the viewer steps through the current
    /// draft images.</summary>
    private readonly Func<IEnumerable<DraftItem>>? _siblings;

    public DraftItem(
        DraftAttachment item,
        Action<string> remove,
        Func<string, string, bool>? replace = null,
        Func<IEnumerable<DraftItem>>? siblings = null)
    {
        _item = item;
        _siblings = siblings;
        IsVideo = ChatMedia.VideoExtensions.Contains(ChatMedia.ExtensionOf(item.Name))
            && ChatMedia.FileLooksLikeVideo(item.Path) != false;
        RemoveCommand = new RelayCommand(() => remove(item.Id));
        ZoomCommand = new RelayCommand(Zoom, () => IsImage);
        CopyImageCommand = new RelayCommand(() => ImageFiles.CopyFile(_item.Path), () => IsImage);
        EditImageCommand = new RelayCommand(
            () => ImageAnnotatorWindow.EditAndReplace(
                System.Windows.Application.Current?.MainWindow, _item.Path,
                edited => replace?.Invoke(_item.Id, edited) ?? false),
            () => IsImage && replace is not null);
        if (IsImage) _ = LoadAsync(); else if (IsVideo) _ = LoadVideoAsync();
    }

    /// <summary>The domain item this wraps — the rail reads it on send to collect the attachments.</summary>
    public DraftAttachment Value => _item;

    public string Id => _item.Id;
    public string Name => _item.Name;
    public string SizeLabel => FileAttach.SizeLabel(_item.ByteCount);
    public bool IsImage => ChatMedia.ImageExtensions.Contains(ChatMedia.ExtensionOf(_item.Name));
    public bool IsVideo { get; }

    /// <summary>"时长 · 大小": what the card row under the name shows. Null until a video's duration has
    /// been measured, so <see cref="CardDetail"/> falls back to the size alone like other files.</summary>
    public string? DurationLabel
    {
        get => _durationLabel;
        private set
        {
            if (Set(ref _durationLabel, value)) { Raise(nameof(HasDuration)); Raise(nameof(CardDetail)); }
        }
    }

    public bool HasDuration => _durationLabel is not null;
    public string CardDetail => _durationLabel is null ? SizeLabel : $"{_durationLabel} · {SizeLabel}";

    /// <summary>Name split for the card, so the type (zip/csv/epub) stays visible next to a long
    /// name.</summary>
    public string NameStem => FileCardName.Split(_item.Name).Base;
    public string NameExtension => FileCardName.Split(_item.Name).Extension;
    public bool IsArchive => FileCardName.IsArchive(_item.Name);

    public RelayCommand RemoveCommand { get; }
    public RelayCommand ZoomCommand { get; }
    public RelayCommand CopyImageCommand { get; }
    public RelayCommand EditImageCommand { get; }

    /// <summary>Open the image viewer at this image, with the draft's other images beside it.</summary>
    private void Zoom()
    {
        var images = (_siblings?.Invoke() ?? []).Where(item => item.IsImage).ToList();
        var index = images.IndexOf(this);
        if (index < 0) { images = [this]; index = 0; }
        OpenToolTips.Close();
        var viewer = new ImageViewerWindow(
            [.. images.Select(item => new ViewerImage(item.Name, () => Task.FromResult(item.Value.Path)))], index,
            _item.Path);
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is { IsVisible: true }) viewer.Owner = owner;
        viewer.Show();
        viewer.Activate();
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set { if (Set(ref _thumbnail, value)) { Raise(nameof(HasThumbnail)); Raise(nameof(ShowsCard)); } }
    }

    public bool HasThumbnail => _thumbnail is not null;
    public bool ShowsCard => _thumbnail is null;

    private async Task LoadVideoAsync()
    {
        try
        {
            var result = await VideoProbe.ProbeAsync(_item.Path, ThumbnailWidth);
            DurationLabel = VideoDuration.Label(result.Duration);
            if (result.Frame is { } frame) Thumbnail = frame;
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("video", $"待发视频预览失败：{error.GetType().Name}: {error.Message}");
        }
    }

    private async Task LoadAsync()
    {
        var image = await Task.Run(() => Decode(_item.Path)).ConfigureAwait(false);
        if (image is null) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Thumbnail = image;
        else await dispatcher.InvokeAsync(() => Thumbnail = image);
    }

    /// <summary>Decode downscaled to thumbnail width.</summary>
    private static ImageSource? Decode(string path)
    {
        try
        {
            using var stream = LocalFile.OpenRead(path, false);
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;

            BitmapSource frame = decoder.Frames[0];
            if (frame.PixelWidth > ThumbnailWidth && frame.PixelWidth > 0)
            {
                var scale = 160d / frame.PixelWidth;
                frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            }

            frame.Freeze();
            return frame;
        }
        catch (Exception exception) when (exception is IOException or UriFormatException
            or NotSupportedException or ArgumentException or FileFormatException or OutOfMemoryException
            or InvalidOperationException)
        {
            return null;
        }
    }
}
