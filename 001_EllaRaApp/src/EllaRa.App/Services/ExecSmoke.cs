/*
 * Runs a headless self-test of the real command runner. It builds an isolated temp tree with an
 * audit log and a sandbox, runs five commands through WindowsExecRunner, and records each check as
 * ok or FAIL in a report. The temp tree is deleted afterwards whatever happened, the report is
 * written next to the executable, a summary goes to the diagnostic log, and the return value
 * becomes the process exit code.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using EllaRa.Core.LocalHost;
using EllaRa.Platform.Windows;

namespace EllaRa.App.Services;

/// <summary>
/// <c>--smoke-exec</c> 自检：不开界面，直接用正式的 <see cref="WindowsExecRunner"/>（Job Object、受限令牌沙箱、
/// OEM 解码、审计日志）跑几条命令，核对输出、退出码、沙箱拦写和审计行数。
/// 所有东西都落在一个临时目录里，跑完删掉；报告写到程序目录的 exec-smoke.txt，并记一行诊断日志。
/// 返回进程退出码：0 全部通过，1 有失败。
/// </summary>
[SupportedOSPlatform("windows")]
public static class ExecSmoke
{
    private const string Marker = "ellara-exec-smoke";
    private const int TimeoutMs = 30_000;

    public static int Run()
    {
        var report = new StringBuilder();
        var failures = 0;
        var checks = 0;
        // A 12-hex-character suffix taken from a fresh GUID gives each run its own directory.
        var root = Path.Combine(Path.GetTempPath(), "EllaRa-ExecSmoke-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
            var auditPath = Path.Combine(root, "exec-audit.log");
            // The audit log lives inside the temp tree, so its line count reflects only the
            // commands of this run.
            var audit = new ExecAudit(auditPath, 64 * 1024, 2, FileGuard.RestrictToCurrentUser);
            var runner = new WindowsExecRunner(audit, "smoke", new ExecSandbox(Path.Combine(root, "sandbox"), false));

            // Local helper for one check. The probe returns null for a pass or a message for a
            // failure; a thrown exception is also recorded as a failure, and the remaining checks
            // still run.
            void Check(string name, Func<string?> probe)
            {
                checks++;
                string? problem;
                try { problem = probe(); }
                catch (Exception ex) { problem = $"{ex.GetType().Name}: {ex.Message}"; }
                if (problem is null) report.AppendLine("ok   · " + name);
                else
                {
                    failures++;
                    report.AppendLine($"FAIL · {name}: {problem}");
                }
            }

            Check("标准输出", () =>
            {
                var result = runner.Run(new ExecRequest("echo " + Marker, work, TimeoutMs));
                return result.ExitCode != 0 ? $"退出码 {result.ExitCode}"
                    : !result.Stdout.Contains(Marker, StringComparison.Ordinal) ? $"输出里没有标记：{Clip(result.Stdout)}"
                    : null;
            });
            Check("标准错误", () =>
            {
                var result = runner.Run(new ExecRequest($"echo {Marker} 1>&2", work, TimeoutMs));
                return !result.Stderr.Contains(Marker, StringComparison.Ordinal) ? $"错误流里没有标记：{Clip(result.Stderr)}" : null;
            });
            Check("退出码", () =>
            {
                var result = runner.Run(new ExecRequest("exit /b 7", work, TimeoutMs));
                return result.ExitCode == 7 ? null : $"期望 7，得到 {result.ExitCode}";
            });
            Check("沙箱内可写", () =>
            {
                var target = Path.Combine(work, "inside.txt");
                var result = runner.Run(new ExecRequest($"echo {Marker}> \"{target}\"", work, TimeoutMs)
                {
                    SandboxWritableRoots = [work],
                });
                return File.Exists(target) ? null : $"写不进可写根（退出码 {result.ExitCode}）：{Clip(result.Stderr)}";
            });
            // Only whether the file appeared decides this check; the run result is not inspected.
            Check("沙箱外拦写", () =>
            {
                var target = Path.Combine(outside, "escaped.txt");
                runner.Run(new ExecRequest($"echo {Marker}> \"{target}\"", work, TimeoutMs)
                {
                    SandboxWritableRoots = [work],
                });
                return File.Exists(target) ? "沙箱外的目录也写进去了" : null;
            });
            Check("审计日志", () =>
            {
                var lines = File.Exists(auditPath) ? File.ReadAllLines(auditPath).Length : 0;
                // The check expects one audit line per run. Five runs come before it (stdout,
                // stderr, exit code, inside write, outside write), so the expected count is five.
                return lines == 5 ? null : $"期望 5 行，得到 {lines} 行";
            });
        }
        catch (Exception ex)
        {
            // A setup failure, such as the temp directories not being created, counts as one
            // failure. Checks that never ran are simply missing from the count.
            failures++;
            report.AppendLine($"FAIL · 准备：{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            try { Directory.Delete(root, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // The header with the totals goes in at the top once those totals are known.
        report.Insert(0, $"exec smoke: {checks} 项，{failures} 项失败\n");
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "exec-smoke.txt"), report.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Fault("smoke", ex);
        }
        DiagnosticLog.Write("smoke", $"执行层冒烟：{checks} 项，{failures} 项失败");
        return failures == 0 ? 0 : 1;
    }

    private static string Clip(string text)
    {
        var line = text.ReplaceLineEndings(" ").Trim();
        // Keeps report lines short: the output is flattened to one line and cut to 200 characters
        // plus an ellipsis.
        return line.Length <= 200 ? line : line[..200] + "…";
    }
}
