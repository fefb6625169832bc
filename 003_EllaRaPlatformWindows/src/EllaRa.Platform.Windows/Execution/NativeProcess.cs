/*
 * Starts a command line as a Windows process with redirected output and places it in a job before
 * it runs. StartInJob creates three pipes and closes the stdin writer. It builds a one-entry
 * attribute list that limits inheritance to the child's pipe ends. It then creates the process
 * suspended, with the sandbox token when one is given, assigns it to the job and resumes its main
 * thread. The finally block closes the parent's copies of the child ends and frees the unmanaged
 * buffers. The read ends survive only on success; the returned instance owns them and releases
 * them with the process handle in Dispose.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace EllaRa.Platform.Windows;

/// <summary>CreateProcess 的薄封装：挂起启动 → 放进 Job → 恢复；stdin 立即 EOF，stdout/stderr 重定向到管道。
/// 给了沙箱时以其受限令牌启动（CreateProcessAsUser）。只继承这三个管道端，不漏其它可继承句柄。</summary>
[SupportedOSPlatform("windows")]
public sealed class NativeProcess : IDisposable
{
    /// <summary>
    /// Creation flags combined in StartInJob. The extended-startup flag is what makes CreateProcess
    /// read the AttributeList in StartupInfoEx.
    /// </summary>
    private const uint CreateSuspended = 0x00000004;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateNoWindow = 0x08000000;
    private const int StartfUseStdHandles = 0x00000100;
    private const uint HandleFlagInherit = 0x00000001;
    /// <summary>
    /// PROC_THREAD_ATTRIBUTE_HANDLE_LIST: its value is an array of the handles that may be
    /// inherited.
    /// </summary>
    private const nint ProcThreadAttributeHandleList = 0x00020002;
    private const uint WaitObject0 = 0x00000000;
    /// <summary>
    /// The failure return of WaitForSingleObject. Any other non-zero result, such as a timeout,
    /// makes WaitForExit return false.
    /// </summary>
    private const uint WaitFailed = 0xFFFFFFFF;

    /// <summary>
    /// Mirrors SECURITY_ATTRIBUTES. Only InheritHandle is set, which makes both pipe ends
    /// inheritable until Pipe clears one of them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }

    /// <summary>
    /// Mirrors STARTUPINFOW; the field order and sizes must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int cb;
        public nint lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// STARTUPINFOEXW. cb is set to the size of this struct so the attribute list is picked up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(nint applicationName, nint commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory, ref StartupInfoEx startupInfo, out ProcessInformation information);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(KernelHandle token, nint applicationName, nint commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory, ref StartupInfoEx startupInfo, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(KernelHandle thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(KernelHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(KernelHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(KernelHandle process, out uint exitCode);

    private readonly KernelHandle _process;

    private NativeProcess(KernelHandle process, Stream stdOut, Stream stdErr)
    {
        _process = process;
        StdOut = stdOut;
        StdErr = stdErr;
    }

    /// <summary>当前 OEM（控制台）代码页，cmd 内建命令按它输出。</summary>
    public static int OemCodePage => (int)GetOEMCP();

    /// <summary>子进程 stdout 管道的读端；子进程树全部退出后读到 0。</summary>
    public Stream StdOut { get; }

    /// <summary>子进程 stderr 管道的读端。</summary>
    public Stream StdErr { get; }

    /// <summary>退出码；仍在运行时为 259（STILL_ACTIVE）。</summary>
    public int ExitCode => GetExitCodeProcess(_process, out var code)
        ? unchecked((int)code)
        : throw new Win32Exception(Marshal.GetLastPInvokeError(), "GetExitCodeProcess 失败");

    /// <summary>等直接子进程退出，超时返回 false。</summary>
    public bool WaitForExit(int milliseconds)
    {
        // Negative timeouts are clamped to zero, which turns the call into a non-blocking poll,
        // and the uint cast never wraps.
        var result = WaitForSingleObject(_process, (uint)Math.Max(0, milliseconds));
        if (result == WaitFailed) throw new Win32Exception(Marshal.GetLastPInvokeError(), "WaitForSingleObject 失败");
        return result == WaitObject0;
    }

    /// <summary>在 <paramref name="job"/> 里启动一条命令行；<paramref name="sandbox"/> 非空时用它的受限令牌。</summary>
    public static NativeProcess StartInJob(string commandLine, string workingDirectory, IReadOnlyDictionary<string, string> environment,
        JobObject job, PreparedSandbox? sandbox)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        ArgumentNullException.ThrowIfNull(job);
        // Every handle and buffer is declared up front so the finally block can release whatever
        // was created before a failure.
        SafeFileHandle? inRead = null, inWrite = null, outRead = null, outWrite = null, errRead = null, errWrite = null;
        nint attributes = 0, handles = 0, command = 0, block = 0;
        // Set only after a successful start; until then the finally block also closes the parent's
        // read ends.
        var started = false;
        try
        {
            // 子进程端可继承，父进程端不可继承
            Pipe(out inRead, out inWrite, parentReads: false);
            Pipe(out outRead, out outWrite, parentReads: true);
            Pipe(out errRead, out errWrite, parentReads: true);
            // stdin 立即 EOF：需要输入的命令不会挂住
            inWrite.Dispose();

            // 只让这三个句柄被继承
            handles = Marshal.AllocHGlobal(3 * nint.Size);
            // The buffer holds the three raw handle values. It is freed in finally, so it outlives
            // CreateProcess, which reads it through the attribute list.
            Marshal.WriteIntPtr(handles, 0, inRead.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, nint.Size, outWrite.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, 2 * nint.Size, errWrite.DangerousGetHandle());
            nint size = 0;
            // Called with a null list, this call only reports the required size and fails by
            // design, so its result is ignored.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            // On failure the buffer is freed and zeroed here, so the finally block never calls
            // DeleteProcThreadAttributeList on an uninitialized list.
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size))
            {
                var error = Marshal.GetLastPInvokeError();
                Marshal.FreeHGlobal(attributes);
                attributes = 0;
                throw new Win32Exception(error, "InitializeProcThreadAttributeList 失败");
            }
            // Registers the handle list; its size is three pointers, matching the buffer filled
            // above.
            if (!UpdateProcThreadAttribute(attributes, 0, ProcThreadAttributeHandleList, handles, 3 * nint.Size, 0, 0))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "UpdateProcThreadAttribute 失败");

            // StartfUseStdHandles makes the child use these three handles, which are also the
            // entries of the inherit list.
            var startup = new StartupInfoEx
            {
                StartupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf<StartupInfoEx>(),
                    dwFlags = StartfUseStdHandles,
                    hStdInput = inRead.DangerousGetHandle(),
                    hStdOutput = outWrite.DangerousGetHandle(),
                    hStdError = errWrite.DangerousGetHandle()
                },
                AttributeList = attributes
            };
            command = Marshal.StringToHGlobalUni(commandLine);
            block = Marshal.StringToHGlobalUni(EnvironmentBlock(environment));
            const uint flags = CreateSuspended | CreateNoWindow | CreateUnicodeEnvironment | ExtendedStartupInfoPresent;
            // An empty working directory becomes null, so the child starts in the parent's current
            // directory.
            var cwd = string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory;
            ProcessInformation info;
            // inheritHandles is true so the handle list applies; that list then narrows
            // inheritance to the three pipe ends.
            var ok = sandbox is null
                ? CreateProcessW(0, command, 0, 0, true, flags, block, cwd, ref startup, out info)
                : CreateProcessAsUserW(sandbox.Token, 0, command, 0, 0, true, flags, block, cwd, ref startup, out info);
            if (!ok) throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateProcess 失败");

            // Wrapped at once so the process handle is owned even if job assignment fails. The
            // thread handle is only needed to resume the thread and is released when the method
            // leaves.
            var process = new KernelHandle(info.Process);
            using var thread = new KernelHandle(info.Thread);
            try
            {
                // 先进 Job 再放行：孙进程不会有漏出 Job 的窗口
                job.Assign(process);
                if (ResumeThread(thread) == uint.MaxValue)
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "ResumeThread 失败");
            }
            catch
            {
                // A failed assign or resume leaves a process that is suspended or outside the job.
                // It is therefore terminated with exit code 1 before its handle is released.
                TerminateProcess(process, 1);
                process.Dispose();
                throw;
            }
            started = true;
            // A buffer size of 1 turns off FileStream buffering, so reads return as soon as the
            // pipe delivers data.
            return new NativeProcess(process, new FileStream(outRead, FileAccess.Read, 1), new FileStream(errRead, FileAccess.Read, 1));
        }
        finally
        {
            // 子进程端在父进程里必须关掉，否则管道永远读不到结尾
            inRead?.Dispose();
            // inWrite is normally disposed already; disposing it again does no harm, and this
            // covers a throw before that point.
            inWrite?.Dispose();
            outWrite?.Dispose();
            errWrite?.Dispose();
            if (!started) { outRead?.Dispose(); errRead?.Dispose(); }
            // Deletion runs only for an initialized list, because the initialization failure path
            // zeroes attributes.
            if (attributes != 0) { DeleteProcThreadAttributeList(attributes); Marshal.FreeHGlobal(attributes); }
            if (handles != 0) Marshal.FreeHGlobal(handles);
            if (command != 0) Marshal.FreeHGlobal(command);
            if (block != 0) Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>
    /// Both ends start inheritable. Clearing the flag on the parent's end (read for output pipes,
    /// write for stdin) leaves only the child's end inheritable.
    /// </summary>
    private static void Pipe(out SafeFileHandle read, out SafeFileHandle write, bool parentReads)
    {
        var attributes = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), InheritHandle = 1 };
        if (!CreatePipe(out read, out write, ref attributes, 0))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreatePipe 失败");
        if (!SetHandleInformation(parentReads ? read : write, HandleFlagInherit, 0))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetHandleInformation 失败");
    }

    /// <summary>Unicode 环境块：按名字排序的 name=value，各以 \0 结尾，整体再以 \0 结尾（StringToHGlobalUni 补最后一个）。</summary>
    private static string EnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        var text = new StringBuilder();
        // Sorted case-insensitively by name, the order Windows expects in an environment block.
        foreach (var (name, value) in environment.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Skips entries that would corrupt the block: empty names, '=' after the first
            // character, or embedded NULs. A leading '=' is allowed.
            if (name.Length == 0 || name.IndexOf('=', 1) >= 0 || name.Contains('\0') || value.Contains('\0')) continue;
            text.Append(name).Append('=').Append(value).Append('\0');
        }
        // An empty block still needs a terminator; with the trailing NUL from StringToHGlobalUni
        // it becomes a double NUL.
        if (text.Length == 0) text.Append('\0');
        return text.ToString();
    }

    /// <summary>
    /// Closes both read ends and the process handle; it does not terminate the process.
    /// </summary>
    public void Dispose()
    {
        StdOut.Dispose();
        StdErr.Dispose();
        _process.Dispose();
    }
}
