using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EllaRa.Core.Net;

/// <summary>The three user-visible outcomes of deleting the account.</summary>
public enum AccountDeletionKind
{
    /// <summary>The account no longer exists. Every device is signed out.</summary>
    Deleted,

    /// <summary>The server did not confirm. The account is untouched.</summary>
    Failed,

    /// <summary>The token was already dead, so no deletion happened.</summary>
    Unauthorized,
}

/// <summary>
/// Outcome of fetching the client notice document.
/// </summary>
public enum ClientNoticeFetchStatus
{
    /// <summary>
    /// Ok is the default value. Unauthorized and NotFound are separate outcomes from Failed.
    /// </summary>
    Ok,
    Unauthorized,
    NotFound,
    Failed,
}
