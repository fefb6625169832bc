using System.Net.Http;
using System.Text.Json;
using System.Windows;
using EllaRa.Core;

namespace EllaRa.App.Services;

public enum UpdateCheckKind
{
    UpToDate,
    /// <summary>The update window is open for the user's decision.</summary>
    Prompted,
    /// <summary>Windows platform update is downloading; not user-driven.</summary>
    Downloading,
    /// <summary>The Windows build is older than the platform floor; the user's OS needs updating.</summary>
    OsTooOld,
    Failed,
    Busy,
}
