namespace EllaRa.Core.LocalHost;

/// <summary>一次 exec.run 的结果：退出码与已捕获的输出。</summary>
public sealed record ExecResult(int ExitCode, string Stdout, string Stderr)
{
    // 输出超过捕获上限被截断
    public bool CaptureTruncated { get; init; }
    // 超时被强行结束
    public bool TimedOut { get; init; }
}
