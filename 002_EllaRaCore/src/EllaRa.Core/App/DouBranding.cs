namespace EllaRa.Core.App;

using EllaRa.Core.Storage;

/// <summary>The DOU product voice for user-facing Core strings.</summary>
public static class Brand
{
    // Display names differ by build so the stable and preview builds can be told apart.
    public const string Name = "DOU";
    public const string PrereleaseName = "DOU 预发布";
    public static string WindowName => PrereleaseBadge.Shown ? PrereleaseName : Name;
}

/// <summary>The 预发布 badge.</summary>
public static class PrereleaseBadge
{
    /// <summary>Shown when the build's configuration profile is the preview one.</summary>
    public static bool Shown => AppPaths.Profile.IsPreview;
}
