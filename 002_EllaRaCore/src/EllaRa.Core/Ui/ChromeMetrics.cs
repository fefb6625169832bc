namespace EllaRa.Core.Ui;

/// <summary>Footer bar geometry.</summary>
public static class FooterBarLayout
{
    /// <summary>The leftmost user-avatar quick switcher.</summary>
    public const double Avatar = 36;

    /// <summary>Gap between avatar, logo, and the community pill.</summary>
    public const double Gap = 8;

    /// <summary>Bar margin on each side.</summary>
    public const double Margin = 8;

    /// <summary>Pill height — the grid row.</summary>
    public const double PillHeight = 36;

    /// <summary>Horizontal padding inside the pill.</summary>
    public const double PillPadding = 15;

    /// <summary>Logomark diameter.</summary>
    public const double Logo = 18;

    /// <summary>How far each mark tucks under its neighbour.</summary>
    public const double LogoOverlap = 4;

    /// <summary>Number of logo marks in the stack.</summary>
    public const int LogoCount = 3;

    /// <summary>The update button beside the pill.</summary>
    public const double UpdateButton = 36;

    /// <summary>The circular progress drawn while an update downloads.</summary>
    public const double ProgressRing = 30;

    /// <summary>
    /// Cap on the label width inside the pill. With PillPadding on both sides, the label state is
    /// at most 15 + 64 + 15 = 94 wide. The logo stack it trades with is 18 + 2 × (18 − 4) = 46
    /// wide.
    /// </summary>
    public const double LabelMaxWidth = 64;

    /// <summary>When the pill trades the tip for the label, in milliseconds.</summary>
    public const int YieldMs = 200;

    /// <summary>How the tip gives way to the label, and the label back to the tip.</summary>
    public const int LogoFadeMs = 140;

    /// <summary>Pause between one logo vanishing and the next beginning to grow.</summary>
    public const int LogoStaggerMs = 50;
}

/// <summary>Compact user-avatar geometry for surfaces outside the chat sidebar.</summary>
public static class UserAvatarLayout
{
    /// <summary>Footer avatar diameter.</summary>
    public const double Size = 36;

    /// <summary>Workspace rail avatar diameter.</summary>
    public const double RailSize = 28;

    /// <summary>Initial glyph for regular avatar.</summary>
    public const double FontSize = 14;

    /// <summary>Initial glyph for the workspace rail.</summary>
    public const double SmallFontSize = 12;

    /// <summary>Rail avatars below this diameter use the small initial.</summary>
    public const double SmallBelow = 36;

    /// <summary>Usage-alert badge diameter in the footer.</summary>
    public const double Badge = 7;

    /// <summary>Usage-alert badge diameter on the rail.</summary>
    public const double RailBadge = 6;

    /// <summary>Gap stroke between the avatar and its badge.</summary>
    public const double BadgeStroke = 1.5;

    /// <summary>Resource key for the avatar background.</summary>
    public const string FillKey = "UserAvatarFill";

    /// <summary>Resource key for the avatar initial.</summary>
    public const string TextKey = "UserAvatarText";
}
