namespace EllaRa.Core.Update;

using System;

public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    public static readonly AppVersion Zero = new(0, 0, 0);

    /// <summary>
    /// 读“主.次.修订”：可带前缀 v，修订号可省（按 0），预发布/构建后缀（-beta.1、+5）不参与比较。
    /// 读不出来时返回 null。
    /// </summary>
    public static AppVersion? Parse(string? text)
    {
        var core = text?.Trim();
        if (string.IsNullOrEmpty(core)) return null;
        // Only one leading v is dropped, so "vv1.2" fails.
        if (core[0] is 'v' or 'V') core = core[1..];
        // Everything from the first '-', '+' or space is cut off. For example, "v1.2.3-beta.1"
        // reads as 1.2.3.
        var cut = core.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) core = core[..cut];
        var parts = core.Split('.');
        // "1" alone is rejected. "1.2" is accepted and gets patch 0, because the array starts
        // zeroed.
        if (parts.Length is < 2 or > 3) return null;
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs and inner whitespace, and a number too large for int
            // fails here. Both give null.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new AppVersion(numbers[0], numbers[1], numbers[2]);
    }

    /// <summary>
    /// Suffixes are gone by now, so "1.2.3-beta" compares equal to "1.2.3".
    /// </summary>
    public int CompareTo(AppVersion other)
    {
        var major = Major.CompareTo(other.Major);
        if (major != 0) return major;
        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
