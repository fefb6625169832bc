namespace EllaRa.App.ViewModels;

/// <summary>抽屉里「电脑」页的状态：这只助手的画面窗现在是什么情形。</summary>
public enum ComputerStatus
{
    /// <summary>可以开，还没开。</summary>
    Idle,

    /// <summary>正在等网关就绪、请 App 开窗。</summary>
    Opening,

    /// <summary>画面窗开着。</summary>
    Open,

    /// <summary>这只助手 / 这台网关没有电脑，或没连上。</summary>
    Unavailable,
}
