/*
 * Immutable input for one exec.run call. A null SandboxWritableRoots means no sandbox, while the
 * deny and readable lists default to empty rather than null.
 */
namespace EllaRa.Core.LocalHost;

/// <summary>一次 exec.run 的输入：命令、工作目录、超时；工作区写入档下附带沙箱范围。</summary>
public sealed record ExecRequest(string Command, string WorkingDirectory, int TimeoutMs)
{
    // 当前工作区与家目录，给执行器做环境与审计
    public string? Workspace { get; init; }
    public string? Home { get; init; }

    // null 表示不加沙箱（全部可写或完全访问）；非 null 时只允许写这些根
    public IReadOnlyList<string>? SandboxWritableRoots { get; init; }
    public IReadOnlyList<string> SandboxDenyWrite { get; init; } = [];
    public IReadOnlyList<string> SandboxReadable { get; init; } = [];
    public IReadOnlyList<string> SandboxDenyRead { get; init; } = [];
}
