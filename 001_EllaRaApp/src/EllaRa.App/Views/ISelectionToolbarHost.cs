namespace EllaRa.App.Views;

/// <summary>
/// Actions the selection toolbar can perform, and the reason asking about a
/// selection is currently blocked.
/// </summary>
public interface ISelectionToolbarHost
{
    void CopySelection(string text);
    void QuoteSelection(string text);
    void AskAboutSelection(string prompt);
    string SelectionAskBlockedReason { get; }
}
