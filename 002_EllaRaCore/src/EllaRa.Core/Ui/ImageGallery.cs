using System;
using System.Linq;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Ui;

/// <summary>The prev/next arithmetic of the image preview, headless so the
/// window layer only wires it to arrows and labels.</summary>
public sealed class ImageGallery
{
    public ImageGallery(int count, int index)
    {
        Count = Math.Max(0, count);
        Index = Count == 0 ? 0 : Math.Clamp(index, 0, Count - 1);
    }

    public int Count { get; }
    public int Index { get; private set; }

    public bool CanPrevious => Index > 0;
    public bool CanNext => Index < Count - 1;
    public bool HasMany => Count > 1;

    /// <summary>The one-based position the title shows ("2 / 7"), or empty
    /// when there is nothing to step between.</summary>
    public string Position => HasMany ? $"{Index + 1} / {Count}" : string.Empty;

    /// <summary>Steps by one position, clamped to the ends; False at an end so
    /// the caller knows not to refresh.</summary>
    public bool Move(int delta)
    {
        int next = Index + Math.Sign(delta);
        if (delta == 0 || next < 0 || next >= Count)
            return false;
        Index = next;
        return true;
    }

    /// <summary>Shown where bytes exist but would not decode - a corrupt,
    /// truncated or renamed file.</summary>
    public const string LoadFailedText = "这张图片读不出来。";
}

/// <summary>Marker characters for inline code runs.
///
/// A thin space pads the outside of a run, and a word joiner after each break
/// point character keeps a short run from being split there. [Strip] removes
/// both again wherever text leaves the app.</summary>
public static class InlineCode
{
    /// <summary>Inline code size relative to the body text.</summary>
    public const double Scale = 783d / 986d;

    /// <summary>Thin space (U+2009), the padding character of a code run.</summary>
    public const char Pad = '\u2009';

    /// <summary>Word joiner (U+2060), invisible and break-forbidding.</summary>
    public const char Joiner = '\u2060';

    /// <summary>The longest text [Atomic] inserts joiners into; longer text is
    /// returned unchanged.</summary>
    const int AtomicLimit = 32;
    const string BreakPoints = "-/\\.:,?&=";

    public static double FontSize(double body) => Math.Round(body * Scale, 1);

    /// <summary>Keeps a short run together: a word joiner follows every break
    /// point character that is not the last one, so the line is not broken
    /// there. Empty text and text over [AtomicLimit] are returned as they are.</summary>
    public static string Atomic(string text)
    {
        if (text.Length == 0 || text.Length > AtomicLimit)
            return text;
        var result = new System.Text.StringBuilder(text.Length + 8);
        for (int i = 0; i < text.Length; i++)
        {
            result.Append(text[i]);
            if (i < text.Length - 1 && BreakPoints.Contains(text[i]))
                result.Append(Joiner);
        }
        return result.ToString();
    }

    /// <summary>Removes both marker characters, so text handed on carries
    /// neither padding nor joiners.</summary>
    public static string Strip(string text)
    {
        if (text.IndexOf(Pad) < 0 && text.IndexOf(Joiner) < 0)
            return text;
        var result = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
            if (c != Pad && c != Joiner)
                result.Append(c);
        return result.ToString();
    }
}
