using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// Converts a stored user-avatar string (data URL) into a frozen
/// <see cref="BitmapImage"/>. Returns null for empty/unparseable input so bindings
/// targeting an <c>ImageSource</c> quietly fall back to nothing rather than crashing
/// the bubble template.
/// </summary>
public sealed class UserPhotoConverter : IValueConverter
{
    private static readonly Dictionary<string, BitmapImage?> Cache = new Dictionary<string, BitmapImage?>();

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string raw || raw.Length == 0) return null;
        lock (Cache)
        {
            // Null results are cached too, so an unparseable string is not decoded again on every
            // binding pass until a different string arrives.
            if (Cache.TryGetValue(raw, out var hit)) return hit;
            // A cache miss means the photo changed, so the old entries are dropped
            // and the cache stays bounded. Dictionary has no LRU here; a blunt
            // clear is fine because the cost of re-decoding the few
            // visible-on-screen photos is negligible.
            Cache.Clear();
            var fresh = Load(raw);
            Cache[raw] = fresh;
            return fresh;
        }
    }

    private static BitmapImage? Load(string raw)
    {
        try
        {
            var img = new BitmapImage();
            if (UserAvatar.IsDataUrl(raw))
            {
                var bytes = UserAvatar.DecodeDataUrl(raw);
                if (bytes is null || bytes.Length == 0) return null;
                img.BeginInit();
                // OnLoad reads and decodes the whole stream at EndInit, so the bitmap no longer
                // depends on the stream afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = new MemoryStream(bytes);
                img.DecodePixelWidth = 96;       // bubble is ~34 dip; 96 px decode is 2.8x
                img.EndInit();
                // A frozen bitmap can be read from any thread and shared by every binding that
                // hits the cache.
                img.Freeze();
                return img;
            }
            // Fallback: treat as a file path / URI. Defensive — never blow up the UI.
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Relative paths throw UriFormatException here, which the filter below turns into
            // null.
            img.UriSource = new Uri(raw, UriKind.Absolute);
            img.DecodePixelWidth = 96;
            img.EndInit();
            return img;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UriFormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
