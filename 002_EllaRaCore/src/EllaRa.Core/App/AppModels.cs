namespace EllaRa.Core.App;

/// <summary>Roster operation currently in flight.</summary>
public enum AgentOp
{
    /// <summary>
    /// None means no roster operation is in flight. A single value means Create and Delete never
    /// overlap.
    /// </summary>
    None,
    Create,
    Delete,
}

/// <summary>Color theme choice.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}

/// <summary>Kinds of deep links the app opens.</summary>
public enum DeepLinkKind
{
    BotTemplate,
}

/// <summary>Screen shown while the roster has no agents.</summary>
public enum EmptyRosterScreen
{
    /// <summary>
    /// None is the default value: no empty-roster screen.
    /// </summary>
    None,
    CreateFirst,
    Locked,
}
