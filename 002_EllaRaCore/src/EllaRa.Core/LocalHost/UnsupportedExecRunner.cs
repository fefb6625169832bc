/*
 * Placeholder runner whose only method, Run, always throws an Unsupported local-op error; share
 * the single Instance.
 */
namespace EllaRa.Core.LocalHost;

/// <summary>没有配置执行器时的占位：exec.run 不对外宣告，真被调到就如实回答“本平台不支持”。</summary>
public sealed class UnsupportedExecRunner : IExecRunner
{
    public static readonly UnsupportedExecRunner Instance = new();

    private UnsupportedExecRunner() { }

    public ExecResult Run(ExecRequest request)
        => throw LocalOpException.Unsupported("这个平台不支持运行命令");
}
