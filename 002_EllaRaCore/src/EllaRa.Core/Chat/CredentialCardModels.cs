namespace EllaRa.Core.Chat;

/// <summary>What a credential card asks for.</summary>
public enum CredentialMode
{
    Auth,
    Inputs,
    Install,
}

/// <summary>Lifecycle of a credential card.</summary>
public enum CredentialStatus
{
    /// <summary>
    /// Pending is the first member, so it is the default value.
    /// </summary>
    Pending,
    Authorized,
    Saved,
    Installed,
    Cancelled,
    Expired,
}
