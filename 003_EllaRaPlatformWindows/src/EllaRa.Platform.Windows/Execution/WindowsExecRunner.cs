/*
 * Runs a shell command through cmd.exe inside a job object, optionally under a prepared sandbox,
 * and returns its exit code and decoded output. Run clamps the timeout, builds the environment and
 * starts the process in the job. It pumps stdout and stderr into capped memory streams while
 * waiting, then kills the whole job, records an audit entry and decodes both streams with the OEM
 * code page. Output is bounded twice: by raw bytes while draining and by characters after
 * decoding.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using EllaRa.Core.LocalHost;

namespace EllaRa.Platform.Windows;

/// <summary>Windows 实现 <see cref="IExecRunner"/> 合约：经 cmd.exe 执行命令；Job Object 回收整棵进程树
/// （浏览器/编译器孙进程）；OEM 代码页解码；硬上限截断。无跨平台 shell（目标宿主即 Windows）。</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsExecRunner : IExecRunner
{
    private ExecAudit audit;
    private string agentId;
    private readonly ExecSandbox sandbox;
    // 解码文本封顶 1 Mi 字符、原始字节每流封顶 3 MiB：管道持续排水，无论子进程写多少内存都有界。
    private const int MaxCaptureChars = 1 << 20;
    private const int MaxCaptureBytes = 3 << 20;
    private const int DrainTimeoutMs = 5000;

    public WindowsExecRunner(ExecAudit audit, string agentId = "-", ExecSandbox? sandbox = null)
    { this.audit = audit; this.agentId = agentId; this.sandbox = sandbox ?? new ExecSandbox(null, true); }

    /// <summary>当前 OEM（控制台）代码页，供设置页展示常用 Windows exec 的输出编码提示。</summary>
    public static int OemCodePage => NativeProcess.OemCodePage;

    public ExecResult Run(ExecRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Out-of-range timeouts are pulled into the range 1 ms to 120,000 ms: a request for 0 runs
        // with 1 ms, and one for 300,000 runs with two minutes.
        var timeout = Math.Clamp(request.TimeoutMs, 1, 120_000);

        var stopwatch = Stopwatch.StartNew();
        bool timedOut; bool truncated = false;
        int exitCode;

        using var job = JobObject.Create(64, 2L << 30);
        using var prepared = request.SandboxWritableRoots is { } writableRoots
            ? sandbox.Prepare(writableRoots, request.SandboxDenyWrite, request.SandboxReadable, request.SandboxDenyRead)
            : null;
        // Keys compare case-insensitively, matching how Windows treats environment variable names.
        var environment = ExecEnvironment.Build(null)
            .Concat(ExtraEnvironment)
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);
        if (prepared is not null)
        {
            // With a sandbox in effect, temporary files go to the sandbox's temp directory.
            environment["TEMP"] = sandbox.TempDirectory;
            environment["TMP"] = sandbox.TempDirectory;
        }
        var stdOut = new MemoryStream();
        var stdErr = new MemoryStream();
        using (var process = NativeProcess.StartInJob(BuildCommandLine(request), request.WorkingDirectory, environment, job, prepared))
        {
            // Both pipes are read while the process runs, so a child that fills a pipe can't stall
            // waiting for a reader.
            var outPump = DrainAsync(process.StdOut, stdOut, () => truncated = true);
            var errPump = DrainAsync(process.StdErr, stdErr, () => truncated = true);
            timedOut = !process.WaitForExit(timeout);
            // 整棵树回收：直接子进程退出后其孙进程（若存在）也会被杀掉
            job.KillAll();
            // A timed-out run reports -1 instead of reading ExitCode.
            exitCode = timedOut ? -1 : process.ExitCode;

            // Waits up to five seconds for the pumps to finish. If they don't, the method goes on
            // with whatever was captured.
            Task.WaitAll([outPump, errPump], DrainTimeoutMs);
        }

        stopwatch.Stop();
        // The audit entry is written before decoding, so its OutputTruncated reflects only the
        // byte cap, not the character clip.
        audit.Record(new ExecAuditEntry
        {
            Method = "exec.run",
            Command = request.Command,
            WorkingDirectory = request.WorkingDirectory,
            AgentId = agentId,
            ExitCode = exitCode,
            DurationMs = stopwatch.ElapsedMilliseconds,
            TimedOut = timedOut,
            OutputTruncated = truncated
        });

        // 管道读取完毕后按 OEM 代码页解码
        var codePage = NativeProcess.OemCodePage;
        var stdout = Clip(ConsoleOutputDecoder.Decode(Snapshot(stdOut), codePage), ref truncated);
        var stderr = Clip(ConsoleOutputDecoder.Decode(Snapshot(stdErr), codePage), ref truncated);
        return new ExecResult(exitCode, stdout, stderr) { CaptureTruncated = truncated, TimedOut = timedOut };
    }

    private static readonly KeyValuePair<string, string>[] ExtraEnvironment =
        [new("PYTHONIOENCODING", "utf-8")];

    /// <summary>经 ComSpec（缺失时 cmd.exe）执行：<c>%ComSpec% /d /s /c</c>。</summary>
    private static string BuildCommandLine(ExecRequest request)
    {
        var comSpec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        // /d skips cmd AutoRun commands, and /s with /c makes cmd strip only the outer quotes, so
        // the command text runs as written.
        return $"\"{comSpec}\" /d /s /c \"{request.Command}\"";
    }

    /// <summary>
    /// Locked because a pump may still be writing if the five-second drain wait ran out.
    /// </summary>
    private static byte[] Snapshot(MemoryStream sink) { lock (sink) return sink.ToArray(); }

    private static string Clip(string text, ref bool truncated)
    {
        if (text.Length <= MaxCaptureChars) return text;
        truncated = true;
        return text[..MaxCaptureChars];
    }

    private static Task DrainAsync(Stream pipe, MemoryStream sink, Action onTruncated)
        => Task.Run(() =>
        {
            var buffer = new byte[8192];
            while (true)
            {
                var read = pipe.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                lock (sink)
                    if (sink.Length < MaxCaptureBytes)
                        sink.Write(buffer, 0, (int)Math.Min(read, MaxCaptureBytes - sink.Length));
                    else
                        onTruncated();
            }
        });
}
