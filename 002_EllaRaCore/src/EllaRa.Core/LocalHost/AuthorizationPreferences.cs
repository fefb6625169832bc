namespace EllaRa.Core.LocalHost;

/// <summary>Authorization mode combining the existing preference fields.</summary>
public enum ComputerAuthMode
{
    /// <summary>Local tools off. <see cref="ILocalToolPreference.ToolsEnabled"/> false.</summary>
    Off,

    /// <summary>On and no write grant.</summary>
    ReadOnly,

    /// <summary>Whole computer writable. All-writable flag.</summary>
    WholeComputer,

    /// <summary>Specific folders writable. The root list carries granted folders.</summary>
    Folders,
}
