using System.Windows;

namespace EllaRa.App.Views;

public enum UpdateChoice
{
    Later,
    Skip,
    /// <summary>Windows platform update: download + install started; dialog closes while work continues.</summary>
    Installing,
}
