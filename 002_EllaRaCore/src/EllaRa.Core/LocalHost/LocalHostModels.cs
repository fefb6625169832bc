namespace EllaRa.Core.LocalHost;

/// <summary>The user's answer to a consent prompt.</summary>
public enum ConsentDecision
{
    Deny,
    /// <summary>
    /// The only decision Authorize accepts; Deny and AllowForSession are refused there.
    /// </summary>
    AllowOnce,
    AllowForSession,
}

/// <summary>Methods served by the local host.</summary>
public enum LocalMethod
{
    /// <summary>
    /// Perform sends any member without its own arm to Notify, so a new member needs an arm there.
    /// </summary>
    HostInfo,
    WorkspaceInfo,
    WorkspaceSet,
    FilesList,
    FilesRead,
    FilesWrite,
    FilesEdit,
    FilesGlob,
    FilesGrep,
    FilesSend,
    ExecRun,
    Notify,
    HttpRequest,
    ConsentRequest,
    CanvasAsk,
}

/// <summary>Error codes for a failed local operation.</summary>
public enum LocalOpCode
{
    Denied,
    NotFound,
    TooLarge,
    Unsupported,
    NotText,
    Stale,
    NotObserved,
    AmbiguousEdit,
    EditNotFound,
    WrongDevice,
    HttpFailed,
}

/// <summary>Permission level of the local host.</summary>
public enum LocalPermission
{
    ReadOnly,
    WorkspaceWrite,
    DangerFullAccess,
}
