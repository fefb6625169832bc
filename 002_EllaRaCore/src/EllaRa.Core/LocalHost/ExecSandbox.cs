namespace EllaRa.Core.LocalHost;

/// <summary>Filesystem scope for one foreground exec child.</summary>
public sealed record ExecSandboxScope(
    System.Collections.Generic.IReadOnlyList<string> Writable,
    System.Collections.Generic.IReadOnlyList<string> DenyWrite,
    System.Collections.Generic.IReadOnlyList<string> Readable,
    System.Collections.Generic.IReadOnlyList<string> DenyRead);
