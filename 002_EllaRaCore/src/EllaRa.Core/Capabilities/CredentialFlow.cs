namespace EllaRa.Core.Capabilities;

/// <summary>Credential panel lifecycle shared by chat cards and the local composer.</summary>
public enum CredentialState
{
    Saved,
    Partial,
    Missing,
    Authorized,
    Pending,
    Expired,
}

/// <summary>Whether a moderated credential item captures authorization or inputs.</summary>
public enum CredentialKind
{
    Inputs,
    Oauth,
}

/// <summary>Inline confirmation copy kept in the shared presenter.</summary>
public static class RemoveConfirmCopy
{
    public const string Remove = "移除";
    public const string ConfirmRemove = "确认移除";
    public const string Cancel = "取消";

    /// <summary>
    /// The button metrics sit beside the copy so every surface draws the inline remove-and-confirm
    /// pair at one size.
    /// </summary>
    public const double FontSize = 12;
    public const double PaddingX = 11;
    public const double Height = 26;
    public const double Gap = 6;
}
