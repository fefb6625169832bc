using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// The local capabilities, performed by the host itself whenever this computer is the
/// target: in the desktop process for a local link, in the server process when the tool is given
/// `device:"server"`.
///
/// The transport is the caller's business: connected device links and the server's own tool
/// route both call <see cref="Perform(string,byte[],string?,string?)"/>. Both entries bottom into
/// <see cref="Perform(LocalMethod,JsonObject,string?,string?)"/>, so a tool behaves identically on
/// either machine: workspace relative, work denied outside it, `~` meaning the person's home, two
/// path spellings for one file being one file everywhere.
/// </summary>
public sealed partial class LocalHostService
{
    /// <summary>
    /// A whole-file read returns "text" only when the file is at most 524,288 bytes; larger files
    /// get the line window alone.
    /// </summary>
    public const int DefaultReadLimit = 512 * 1024;
    /// <summary>Largest file a read window will even look at.</summary>
    public const int WindowFileByteLimit = 8 * 1024 * 1024;
    /// <summary>Largest text a window returns on a reply — the whole point of windowing is that this one is small.</summary>
    public const int WindowOutputByteLimit = 50 * 1024;
    public const int DefaultLineLimit = 2000;
    /// <summary>
    /// Counted in UTF-16 chars. At most 3 UTF-8 bytes each, or 4 per surrogate pair, a clipped line
    /// costs at most 6,000 bytes. So at least 8 lines always fit the 51,200-byte window.
    /// </summary>
    public const int MaxLineChars = 2000;
    /// <summary>
    /// 32,768 UTF-8 bytes; exec output above this is clipped inline and spilled to a file.
    /// </summary>
    public const int InlineOutputLimit = 32 * 1024;
    public const int OutputLimit = 1_000_000;
    /// <summary>
    /// Also the ceiling for grep's max_matches.
    /// </summary>
    public const int GlobLimit = 200;
    public const int DefaultGrepMatches = 50;
    /// <summary>
    /// Larger files are skipped by grep without notice.
    /// </summary>
    public const int GrepFileByteLimit = 1_000_000;
    public const int DefaultExecTimeoutMs = 30_000;
    /// <summary>
    /// A requested timeout is clamped to 1–120,000 ms, with 30,000 ms when none is given.
    /// </summary>
    public const int MaxExecTimeoutMs = 120_000;

    /// <summary>
    /// 20,971,520 bytes.
    /// </summary>
    public const long SendMaxBytes = 20 * 1024 * 1024;

    private readonly IExecRunner execRunner;
    private readonly INotifier notifier;
    /// <summary>The consent posture is the person's switch, not the tool's.</summary>
    public LocalConsentGate Consent { get; }

    /// <summary>Network as an ability the server performs for its own agent, beside the local
    /// operations it performs for another machine.</summary>
    public LocalHttpRequester Http { get; }

    public LocalHandsState State { get; }

    public LocalHostService(
        LocalHandsState state,
        IExecRunner? execRunner = null,
        INotifier? notifier = null,
        LocalConsentGate? consent = null,
        LocalHttpRequester? http = null)
    {
        // The placeholder types are what Implemented tests for, so exec and notify drop out of
        // Capabilities when nothing real is given.
        this.execRunner = execRunner ?? UnsupportedExecRunner.Instance;
        this.notifier = notifier ?? UnsupportedNotifier.Instance;
        Http = http ?? LocalHttpRequester.Shared;
        State = state;
        // With no gate handed in, the shared Unguarded gate is used: tools on and every prompt
        // answered AllowOnce.
        Consent = consent ?? LocalConsentGate.Unguarded;
    }

    /// <summary>
    /// The tools this host can actually serve today — narrower than <see cref="LocalMethods.All"/>
    /// when exec or notify have no runner / notifier configured, or when tools are switched off
    /// (switch-exempt methods stay). A device must not advertise the rest.
    /// </summary>
    public IReadOnlyList<string> Capabilities => LocalMethods.All
        .Where(wire => Implemented(wire) && (Consent.ToolsEnabled || IsSwitchExempt(wire)))
        .ToArray();

    private static bool IsSwitchExempt(string wire)
        => LocalMethods.Parse(wire) is { } method && LocalMethods.IsSwitchExempt(method);

    private bool Implemented(string wire) => LocalMethods.Parse(wire) switch
    {
        LocalMethod.ExecRun => execRunner is not UnsupportedExecRunner,
        LocalMethod.Notify => notifier is not UnsupportedNotifier,
        _ => true,
    };

    /// <summary>
    /// Run a local op with its whole I/O off the calling thread, so a socket read loop never
    /// blocks on local work. The HTTP method is the exception: it awaits natively instead of
    /// parking a pool thread per in-flight request.
    /// </summary>
    public Task<JsonObject> PerformAsync(string rawMethod, byte[]? paramsData,
        string? agentId = null, string? via = null)
    {
        // The HTTP method skips Task.Run and the consent gate; agentId and via are not used for
        // it.
        if (LocalMethods.Parse(rawMethod) == LocalMethod.HttpRequest)
        {
            // Missing params become an empty object rather than an error.
            return Http.SendAsync(Json.Dictionary(paramsData ?? []) ?? [], default);
        }
        return Task.Run(() => Perform(rawMethod, paramsData, agentId, via));
    }

    /// <summary>Perform a local op: validate, run, return a domain result. Throws <see cref="LocalOpException"/>.</summary>
    public JsonObject Perform(string rawMethod, byte[]? paramsData, string? agentId = null, string? via = null)
    {
        // An unknown method name is reported as unsupported before any parameter is parsed.
        if (LocalMethods.Parse(rawMethod) is not { } method) throw LocalOpException.Unsupported("不支持的本机方法");
        return Perform(method, Json.Dictionary(paramsData ?? []) ?? [], agentId, via);
    }

    public JsonObject Perform(LocalMethod method, JsonObject parameters, string? agentId = null, string? via = null)
    {
        // Web capability — one door for every caller: deliberately ahead of the consent gate,
        // since it carries no workspace paths or sensitive files.
        if (method == LocalMethod.HttpRequest) return Http.Send(parameters);

        var resolver = State.Resolver;
        // A call arriving from a remote link does not prompt before writing; the flag flows with this call only.
        promptForWrite.Value = !string.Equals(via, "remote", StringComparison.OrdinalIgnoreCase);
        // Authorize throws on refusal, so nothing below runs. The via from this call replaces
        // whatever Describe put there.
        Consent.Authorize(Describe(method, parameters, resolver) with { Via = via });

        return method switch
        {
            LocalMethod.HostInfo => HostInfo(resolver),
            LocalMethod.WorkspaceInfo => WorkspaceInfo(),
            LocalMethod.WorkspaceSet => WorkspaceSet(parameters, resolver),
            LocalMethod.FilesList => List(parameters, resolver),
            LocalMethod.FilesRead => Read(parameters, resolver),
            LocalMethod.FilesWrite => Write(parameters, resolver),
            LocalMethod.FilesEdit => Edit(parameters, resolver),
            LocalMethod.FilesGlob => Glob(parameters, resolver),
            LocalMethod.FilesGrep => Grep(parameters, resolver),
            LocalMethod.FilesSend => SendFile(parameters, resolver),
            LocalMethod.ExecRun => Exec(parameters, resolver),
            _ => Notify(parameters, agentId),
        };
    }

    public static JsonObject HostInfo(HomePathResolver resolver) => new()
    {
        ["hostname"] = Environment.MachineName,
        ["user"] = Environment.UserName,
        ["os"] = OperatingSystem.IsWindows() ? $"Windows {Environment.OSVersion.Version}" : Environment.OSVersion.VersionString,
        ["arch"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        ["home"] = resolver.Home,
        ["desktop"] = resolver.Desktop,
    };

    private JsonObject WorkspaceInfo() => new()
    {
        ["path"] = State.Workspace,
        ["home"] = State.Resolver.Home,
        ["desktop"] = State.Resolver.Desktop,
        ["permission"] = LocalPermissions.Wire(State.Permission),
    };

    private JsonObject WorkspaceSet(JsonObject parameters, HomePathResolver resolver)
    {
        var raw = Json.String(parameters["path"]) ?? throw LocalOpException.Unsupported("缺少 path");
        var path = resolver.Resolve(raw);
        // The file test comes first so a file path reports "must be a directory" rather than not
        // found.
        if (File.Exists(path)) throw LocalOpException.Unsupported("工作区必须是目录");
        if (!Directory.Exists(path)) throw LocalOpException.NotFound("找不到工作区目录");
        State.SetWorkspace(path);
        return new() { ["path"] = State.Workspace };
    }

    private static JsonObject List(JsonObject parameters, HomePathResolver resolver)
    {
        var path = resolver.Resolve(Json.String(parameters["path"]));
        if (File.Exists(path)) throw LocalOpException.Unsupported("路径不是目录");
        if (!Directory.Exists(path)) throw LocalOpException.NotFound("找不到路径");

        var entries = new JsonArray();
        // Ordinal sort by name, so order is stable across runs and case-sensitive ("B" before
        // "a").
        foreach (var full in Directory.EnumerateFileSystemEntries(path).OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(full);
            if (name is "." or "..") continue;
            if (IsLinkEscaping(full, resolver))
            {
                // A link out of this person's reach is offered as a file with no size: listing is
                // not a place to follow links. `files.glob` and `files.grep` skip them outright.
                entries.Add(new JsonObject { ["name"] = name, ["type"] = "file" });
                continue;
            }
            // Directory.Exists follows a link, so a link to a directory within reach lists as a
            // dir.
            if (Directory.Exists(full)) entries.Add(new JsonObject { ["name"] = name, ["type"] = "dir" });
            else
            {
                var size = 0L;
                // A file whose size cannot be read still lists, with size 0.
                try { size = new FileInfo(full).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { }
                entries.Add(new JsonObject { ["name"] = name, ["type"] = "file", ["size"] = size });
            }
        }
        return new() { ["path"] = path, ["entries"] = entries };
    }

    /// <summary>Credential files are not readable through the local hands unless full access is on.</summary>
    private static void AssertReadAllowed(string path, HomePathResolver resolver)
    {
        if (resolver.FullAccess) return;
        if (SensitivePaths.IsReadDenied(path, resolver))
        {
            throw LocalOpException.Denied(
                $"「{Path.GetFileName(path)}」是凭据文件，不允许读取或发送——这条没有开关，别让用户去设置里找");
        }
    }

    /// <summary>
    /// Read a file to the person.
    ///
    /// Without offset/limit the whole text is returned when it fits <see cref="DefaultReadLimit"/>,
    /// beside the line window; with offset/limit the window (at most
    /// <see cref="WindowOutputByteLimit"/> bytes of text) is the text. Files larger than
    /// <see cref="WindowFileByteLimit"/> are refused, and `max_bytes` caps whole-file reads.
    /// A file that is not UTF-8 text is refused when a window was asked for; otherwise it is
    /// returned as base64 with its media type.
    /// </summary>
    private JsonObject Read(JsonObject parameters, HomePathResolver resolver)
    {
        var path = resolver.Resolve(Json.String(parameters["path"]) ?? throw LocalOpException.Unsupported("缺少 path"));
        AssertReadAllowed(path, resolver);
        if (Directory.Exists(path)) throw LocalOpException.Unsupported("不能读取目录");
        if (!File.Exists(path)) throw LocalOpException.NotFound("找不到文件");

        // Decided by key presence alone: {"offset": null} still counts as a windowed read.
        var windowed = parameters.ContainsKey("offset") || parameters.ContainsKey("limit");
        var (offset, limit, maxBytes) = (Json.Int(parameters["offset"]), Json.Int(parameters["limit"]), Json.Int(parameters["max_bytes"]));
        // A max_bytes of zero or below becomes 1, so any file longer than one byte is then
        // refused, not left unlimited.
        if (maxBytes is { } explicitMax) maxBytes = Math.Max(explicitMax, 1);

        var size = new FileInfo(path).Length;
        // The 8,388,608-byte ceiling applies to windowed and whole reads alike; max_bytes is
        // ignored for windowed reads.
        if (size > WindowFileByteLimit) throw LocalOpException.TooLarge($"文件超过 {WindowFileByteLimit} 字节");
        if (!windowed && maxBytes is { } whole && size > whole)
        {
            throw LocalOpException.TooLarge($"文件超过 {whole} 字节");
        }

        var data = LocalFile.ReadAllBytes(path);
        // Checked again on the bytes actually read, since the file can grow between the size check
        // and the read.
        if (!windowed && maxBytes is { } limitBytes && data.Length > limitBytes)
        {
            throw LocalOpException.TooLarge($"文件超过 {limitBytes} 字节");
        }
        // Any NUL byte fails the decode, so UTF-8 text containing NUL is treated as binary.
        if (!TryDecodeUtf8(data, out var text))
        {
            // A window was asked for, so a caller thinks this is text: a binary file has no lines
            // to window, and that asking deserves an honest error.
            if (windowed) throw LocalOpException.NotText("文件不是 UTF-8 文本");
            // Whole-file reads of binary content travel as base64, with `media_type` for the
            // renderers that know it.
            var binaryResult = new JsonObject
            {
                ["path"] = path,
                ["base64"] = Convert.ToBase64String(data),
                ["media_type"] = ChatMedia.MimeType(path),
            };
            return binaryResult;
        }
        // Only a successful text decode marks the file observed, which Write and Edit require
        // before touching an existing file.
        State.MarkObserved(path);
        var window = LineWindow(text, offset, limit);
        var result = new JsonObject
        {
            ["path"] = path,
            ["offset"] = window.Offset,
            ["lines"] = window.Lines,
            ["total_lines"] = window.TotalLines,
        };
        if (window.Truncated) result["truncated"] = true;
        // A windowed "text" is built from the clipped lines, so lines longer than 2,000 chars
        // arrive cut.
        if (!windowed && data.Length <= DefaultReadLimit) result["text"] = text;
        else if (windowed) result["text"] = string.Join('\n', window.Lines.Select(line => Json.String(line?["text"]) ?? string.Empty));
        return result;
    }

    private JsonObject Write(JsonObject parameters, HomePathResolver resolver)
    {
        var rawPath = Json.String(parameters["path"]) ?? throw LocalOpException.Unsupported("缺少 path");
        // Content must be a JSON string; a number, object or null is refused.
        if (parameters["content"] is not JsonValue { } value || !value.TryGetValue<string>(out var content))
            throw LocalOpException.Unsupported("缺少 content");
        // allowMissing lets a write name a file that does not exist yet.
        var path = resolver.Resolve(rawPath, allowMissing: true);
        var existed = File.Exists(path);
        // The mutation check runs before the observed and stale rules, which apply only when the
        // file already existed.
        State.AssertMutationAllowed(path, promptForWrite.Value);
        if (existed && !State.HasObserved(path))
        {
            throw LocalOpException.NotObserved("覆盖已存在的文件前必须先成功读取该文件");
        }
        if (existed) State.AssertNotStale(path);

        var parent = Path.GetDirectoryName(path);
        // Missing parent directories are created at any depth.
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
        var bytes = System.Text.Encoding.UTF8.GetBytes(content ?? string.Empty);
        WriteAtomic(path, bytes);
        // The model handed the content over, so the file's current text counts as observed.
        State.MarkObserved(path);
        return new() { ["path"] = path, ["operation"] = existed ? "update" : "create", ["bytes"] = bytes.Length };
    }

    /// <summary>Exact-string edit — old match must be unique unless replace_all. Returns the diff excerpt around the change.</summary>
    private JsonObject Edit(JsonObject parameters, HomePathResolver resolver)
    {
        var rawPath = Json.String(parameters["path"]) ?? throw LocalOpException.Unsupported("缺少 path");
        // An empty old_string is refused up front; it would otherwise count as zero occurrences.
        if (parameters["old_string"] is not JsonValue { } oldValue || !oldValue.TryGetValue<string>(out var oldString) || string.IsNullOrEmpty(oldString))
            throw LocalOpException.Unsupported("old_string 不能为空");
        if (parameters["new_string"] is not JsonValue { } newValue || !newValue.TryGetValue<string>(out var newString))
            throw LocalOpException.Unsupported("缺少 new_string");
        newString ??= string.Empty;

        var path = resolver.Resolve(rawPath);
        if (Directory.Exists(path)) throw LocalOpException.Unsupported("不能编辑目录");
        if (!File.Exists(path)) throw LocalOpException.NotFound("找不到文件");
        State.AssertMutationAllowed(path, promptForWrite.Value);
        if (!State.HasObserved(path)) throw LocalOpException.NotObserved("编辑已存在的文件前必须先成功读取该文件");
        State.AssertNotStale(path);
        // The bytes are read only after the staleness check.
        if (!TryDecodeUtf8(LocalFile.ReadAllBytes(path), out var text)) throw LocalOpException.NotText("文件不是 UTF-8 文本");

        var replaceAll = Json.Bool(parameters["replace_all"]);
        // Occurrences do not overlap: "aa" in "aaa" counts once, matching what Replace does, so
        // the reported count equals the replacements made.
        var occurrences = CountOccurrences(text, oldString);
        if (occurrences == 0) throw LocalOpException.EditNotFound("找不到要替换的原文");
        if (!replaceAll && occurrences > 1) throw LocalOpException.AmbiguousEdit($"原文出现 {occurrences} 处，请改得更具体或使用 replace_all");
        // Taken from the original text at the first occurrence, before any replacement.
        var before = Excerpt(text, oldString);
        var updated = replaceAll ? text.Replace(oldString, newString, StringComparison.Ordinal) : ReplaceFirst(text, oldString, newString);
        WriteAtomic(path, System.Text.Encoding.UTF8.GetBytes(updated));
        // The model now holds the new text from this very diff — it never needs to read the file
        // back to know what it wrote.
        State.MarkObserved(path);
        // A deletion leaves no new text to find, so the first 80 chars of the result anchor the
        // excerpt, which then starts at the top of the file.
        var marker = newString.Length == 0 ? updated[..Math.Min(80, updated.Length)] : newString;
        var after = Excerpt(updated, marker);
        return new()
        {
            ["path"] = path,
            ["replacements"] = replaceAll ? occurrences : 1,
            ["before_excerpt"] = before,
            ["after_excerpt"] = after,
        };
    }

    private static JsonObject Glob(JsonObject parameters, HomePathResolver resolver)
    {
        var pattern = Json.String(parameters["pattern"]) ?? throw LocalOpException.Unsupported("缺少 pattern");
        var root = SearchRoot(parameters["path"], resolver);
        AssertSearchable(root, resolver);
        var matcher = new GlobMatcher(pattern);
        var entries = new JsonArray();
        EnumerateSearch(root, resolver, (path, relative) =>
        {
            // Matched against both the path relative to the named root and the bare file name.
            if (matcher.Matches(relative) || matcher.Matches(Path.GetFileName(path)))
            {
                entries.Add(new JsonObject { ["path"] = path });
            }
            // Stops the walk at 200 entries; the result carries no truncation flag.
            return entries.Count < GlobLimit;
        });
        return new() { ["path"] = root, ["entries"] = entries };
    }

    /// <summary>
    /// Content search; matches a proper regex when the pattern is one, otherwise falls back to
    /// what the caller plainly meant (a literal).
    /// </summary>
    private static JsonObject Grep(JsonObject parameters, HomePathResolver resolver)
    {
        var pattern = Json.String(parameters["pattern"]) ?? throw LocalOpException.Unsupported("缺少 pattern");
        // Example: max_matches 0 becomes 1, and 500 becomes 200.
        var maxMatches = Math.Clamp(Json.Int(parameters["max_matches"]) ?? DefaultGrepMatches, 1, GlobLimit);
        var root = SearchRoot(parameters["path"], resolver);
        AssertSearchable(root, resolver);

        GlobMatcher? globFilter = null;
        if (Json.String(parameters["glob"]) is { } globPattern)
        {
            // A glob filter that fails to parse is dropped, so every file is searched rather than
            // the call failing.
            try { globFilter = new GlobMatcher(globPattern); } catch (LocalOpException) { globFilter = null; }
        }

        System.Text.RegularExpressions.Regex regex;
        try
        {
            // One second per match attempt bounds runaway patterns.
            regex = new System.Text.RegularExpressions.Regex(pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException)
        {
            // A pattern that is not a valid regex, such as "foo(", is searched as literal text.
            regex = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(pattern),
                System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }

        var matches = new JsonArray();
        EnumerateSearch(root, resolver, (path, relative) =>
        {
            if (globFilter is not null && !globFilter.Matches(relative) && !globFilter.Matches(Path.GetFileName(path))) return true;
            long size;
            try { size = new FileInfo(path).Length; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            // Empty files and files over 1,000,000 bytes are skipped without notice.
            if (size <= 0 || size > GrepFileByteLimit) return true;
            // Credential files are skipped quietly here, where read and send refuse them outright.
            if (!resolver.FullAccess && SensitivePaths.IsReadDenied(path, resolver)) return true;
            byte[] data;
            try { data = LocalFile.ReadAllBytes(path); }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            if (!TryDecodeUtf8(data, out var contents)) return true;
            var lines = SplitLines(contents);
            for (var index = 0; index < lines.Count; index++)
            {
                bool hit;
                try { hit = regex.IsMatch(lines[index]); }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return true; }
                if (!hit) continue;
                // Line numbers are one-based; the text is clipped to 2,000 chars.
                matches.Add(new JsonObject { ["path"] = path, ["line"] = index + 1, ["text"] = TruncateLine(lines[index]) });
                // False ends the whole walk, not just this file.
                if (matches.Count >= maxMatches) return false;
            }
            return true;
        });
        return new() { ["matches"] = matches };
    }

    /// <summary>
    /// Ready a local file for the visible transcript tray. No bytes are read: this returns the
    /// absolute handle and metadata, then that machine's next turn upload uses the ordinary file
    /// store and preview pipeline. 20 MB is the hard cap (`SendMaxBytes`).
    /// </summary>
    private JsonObject SendFile(JsonObject parameters, HomePathResolver resolver)
    {
        var path = resolver.Resolve(
            Json.String(parameters["path"]) ?? throw LocalOpException.Unsupported("缺少 path"));
        // Credential files are only sent under full access.
        AssertReadAllowed(path, resolver);
        if (Directory.Exists(path)) throw LocalOpException.Unsupported($"「{Path.GetFileName(path)}」是文件夹，请选择文件");
        if (!File.Exists(path)) throw LocalOpException.NotFound($"无法读取「{Path.GetFileName(path)}」");
        var file = new FileInfo(path);
        // The size is checked now; nothing stops the file changing before the upload reads it.
        if (file.Length > SendMaxBytes) throw LocalOpException.TooLarge($"「{file.Name}」超过 {FileAttach.SizeLabel(SendMaxBytes)}");
        return new()
        {
            ["path"] = path,
            ["name"] = file.Name,
            ["bytes"] = file.Length,
            ["content_type"] = ChatMedia.MimeType(file.Name),
        };
    }

    private JsonObject Exec(JsonObject parameters, HomePathResolver resolver)
    {
        var command = Json.String(parameters["command"]) ?? throw LocalOpException.Unsupported("缺少 command");
        var rawCwd = Json.String(parameters["cwd"]);
        var cwd = resolver.Resolve(rawCwd);
        // With nothing set and the default directory not granted, let the grants pick a
        // directory for the command.
        if (string.IsNullOrWhiteSpace(rawCwd)
            && State.Permission == LocalPermission.WorkspaceWrite
            && !State.Grants.Allows(cwd, resolver)
            && State.Grants.DefaultExecDirectory(command, resolver) is { } dest)
            cwd = dest;
        // Checked after any substitution, so it applies to the directory the grants chose.
        if (!Directory.Exists(cwd)) throw LocalOpException.NotFound("工作目录不存在");
        // The working directory must pass the mutation check, since a command can write there.
        State.AssertMutationAllowed(cwd, promptForWrite.Value);
        var timeout = Math.Clamp(Json.Int(parameters["timeout_ms"]) ?? DefaultExecTimeoutMs, 1, MaxExecTimeoutMs);
        // A workspace-write run is sandboxed to the scope its grants allow.
        // Full access needs no sandbox.
        var scope = State.Permission == LocalPermission.WorkspaceWrite ? State.Grants.SandboxScope(resolver) : null;
        var run = execRunner.Run(new ExecRequest(command, cwd, timeout)
        {
            Workspace = resolver.Workspace,
            Home = resolver.Home,
            SandboxWritableRoots = scope?.Writable,
            SandboxDenyWrite = scope?.DenyWrite ?? [],
            SandboxReadable = scope?.Readable ?? [],
            SandboxDenyRead = scope?.DenyRead ?? [],
        });
        var result = PackageExecOutput(run.ExitCode, run.Stdout, run.Stderr, run.CaptureTruncated, resolver.Workspace);
        if (run.TimedOut) result["timed_out"] = true;
        return result;
    }

    private JsonObject Notify(JsonObject parameters, string? agentId)
    {
        var title = Json.String(parameters["title"]) ?? throw LocalOpException.Unsupported("缺少 title");
        notifier.Post(title, Json.String(parameters["body"]) ?? string.Empty, agentId);
        return new() { ["ok"] = true };
    }

    /// <summary>
    /// The shape every exec.run result takes, whichever machine ran it: small output rides inline,
    /// everything else is spooled to a file under the workspace and referenced by path so the
    /// conversation never carries a megabyte of build log. Shared with the remote executor so
    /// both sides agree byte for byte.
    /// </summary>
    public static JsonObject PackageExecOutput(int exitCode, string stdout, string stderr, bool captureTruncated, string workspace)
    {
        var result = new JsonObject { ["exit_code"] = exitCode };
        // Each stream is clipped and spilled on its own; one can be inline while the other is
        // spilled.
        var (out_, outPath, outOverflow) = SpillIfNeeded(stdout, "stdout", workspace);
        var (err_, errPath, errOverflow) = SpillIfNeeded(stderr, "stderr", workspace);
        result["stdout"] = out_;
        result["stderr"] = err_;
        if (outPath is not null)
        {
            result["stdout_path"] = outPath;
            // The full UTF-8 size of the captured text, not of the inline part.
            result["stdout_bytes"] = System.Text.Encoding.UTF8.GetByteCount(stdout);
        }
        if (errPath is not null)
        {
            result["stderr_path"] = errPath;
            result["stderr_bytes"] = System.Text.Encoding.UTF8.GetByteCount(stderr);
        }
        if (captureTruncated || outOverflow || errOverflow)
        {
            result["truncated"] = true;
            // A capture cut-off takes precedence over the plain spill note.
            result["note"] = captureTruncated
                ? "输出超过 1MB 捕获上限；stdout_path / stderr_path 保存了已捕获部分。"
                : "已捕获输出写入 stdout_path / stderr_path，请用 files.read 按路径读取。";
        }
        return result;
    }

    private static (string Inline, string? Path, bool Truncated) SpillIfNeeded(string text, string stream, string workspace)
    {
        // Output of at most 32,768 UTF-8 bytes rides inline untouched, with no file.
        if (System.Text.Encoding.UTF8.GetByteCount(text) <= InlineOutputLimit) return (text, null, false);
        // Clipped before the spill is tried, so a failed spill still returns the clipped view.
        var inline = InlineClip(text, InlineOutputLimit);
        try
        {
            var dir = System.IO.Path.Combine(workspace, ".ellara", "exec-output");
            Directory.CreateDirectory(dir);
            // A 15-char timestamp, a hyphen and the first 8 hex digits of the GUID make 24 chars,
            // then "-stdout.txt" or "-stderr.txt".
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24] + $"-{stream}.txt";
            var path = System.IO.Path.Combine(dir, fileName);
            WriteAtomic(path, System.Text.Encoding.UTF8.GetBytes(text));
            return (inline, path, true);
        }
        // Spilling is a convenience; an unwritable spill directory (full disk, no access) must
        // degrade to the clipped inline view with no path rather than failing a finished run.
        catch (IOException) { return (inline, null, true); }
        catch (UnauthorizedAccessException) { return (inline, null, true); }
    }

    /// <summary>UTF-8-safe truncation: the cut backs up past continuation bytes, so the result
    /// never carries a broken sequence into the transcript.</summary>
    private static string InlineClip(string text, int limit)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= limit) return text;
        var end = limit;
        while (end > 0 && (bytes[end] & 0xC0) == 0x80) end--;
        return System.Text.Encoding.UTF8.GetString(bytes, 0, end);
    }

    // MARK: - Search helpers

    private static string SearchRoot(JsonNode? raw, HomePathResolver resolver)
    {
        var path = resolver.Resolve(Json.String(raw));
        if (Directory.Exists(path)) return path;
        // A file path searches its containing directory; a path with no parent is used as is.
        if (File.Exists(path)) return Path.GetDirectoryName(path) ?? path;
        throw LocalOpException.NotFound("找不到路径");
    }

    /// <summary>Full access searches anywhere; otherwise sensitive directories are refused.</summary>
    private static void AssertSearchable(string path, HomePathResolver resolver)
    {
        if (resolver.FullAccess) return;
        if (SensitivePaths.IsSearchDenied(path, resolver))
        {
            throw LocalOpException.Denied("不能搜索敏感目录");
        }
    }

    /// <summary>
    /// The directories a search actually starts from. Searching a person's whole home
    /// tree stalls: caches and application data are hundreds of thousands of files.
    /// So a home root searches the areas where files live (see
    /// <see cref="SensitivePaths.HomeShallowChildren"/>); a non-home root (a project, a scratch
    /// folder) is searched as is; and a named skip-directory target yields nothing.
    /// </summary>
    private static IReadOnlyList<string> SearchStartRoots(string root, HomePathResolver resolver)
    {
        // A root whose own name is a skip directory yields nothing at all.
        if (SensitivePaths.ShouldSkipDirectory(Path.GetFileName(root))) return [];
        // Compared with the canonicalizer's comparison, so case matters only where the platform's
        // paths are case-sensitive.
        if (!string.Equals(root, resolver.Home, PathCanonicalizer.Default.Comparison)) return [root];
        // Files lying directly in home are not searched, and missing children are left out.
        return SensitivePaths.HomeShallowChildren
            .Select(name => Path.Combine(resolver.Home, name))
            .Where(Directory.Exists)
            .ToList();
    }

    private static void EnumerateSearch(string root, HomePathResolver resolver, Func<string, string, bool> visit)
    {
        foreach (var start in SearchStartRoots(root, resolver))
        {
            if (!EnumerateFiles(start, root, resolver, visit)) return;
        }
    }

    /// <summary>
    /// Walk searchable files under <paramref name="root"/>, reporting each with its path relative
    /// to <paramref name="displayRoot"/> (the path the caller named). Descent refuses links that
    /// leave this person's reach; files outside the accessible area never appear; directories
    /// that almost always name machinery are skipped.
    /// The callback may stop the walk by returning false.
    /// </summary>
    private static bool EnumerateFiles(string root, string displayRoot, HomePathResolver resolver, Func<string, string, bool> visit)
    {
        // Explicit stack, so a deep tree cannot exhaust the call stack; visiting order is
        // depth-first and unsorted.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();
            IEnumerable<string> entries;
            // An unreadable directory is skipped silently.
            try { entries = Directory.EnumerateFileSystemEntries(directory); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                // Directory.Exists follows links, so a linked directory is pushed only if its link
                // stays within reach.
                if (Directory.Exists(entry))
                {
                    if (!SensitivePaths.ShouldSkipDirectory(Path.GetFileName(entry)) && !IsLinkEscaping(entry, resolver)) stack.Push(entry);
                    continue;
                }
                if (!File.Exists(entry) || IsLinkEscaping(entry, resolver)) continue;
                // Paths are reported in canonical form, so two spellings of one file report as one
                // path.
                var canonical = PathCanonicalizer.Default.Canonical(entry);
                if (!resolver.ContainsAccessible(canonical)) continue;
                // Relative to the root the caller named, so a home search reports paths under
                // home, not under the child it started from.
                if (!visit(canonical, RelativePath(canonical, displayRoot))) return false;
            }
        }
        return true;
    }

    private static string RelativePath(string path, string root)
    {
        // A path outside the root, or the root itself, falls back to its bare file name.
        if (string.Equals(path, root, PathCanonicalizer.Default.Comparison)) return Path.GetFileName(path);
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, PathCanonicalizer.Default.Comparison) ? path[prefix.Length..] : Path.GetFileName(path);
    }

    /// <summary>True for a link whose target leaves this person's reach — including a link that cannot be resolved at all.</summary>
    private static bool IsLinkEscaping(string path, HomePathResolver resolver)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            // Only links are judged; a plain entry never counts as escaping.
            if (info.LinkTarget is null) return false;
            return !resolver.ContainsAccessible(PathCanonicalizer.Default.Canonical(path));
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    // MARK: - Text helpers

    /// <summary>A line window: its one-based offset, the selected lines, the file's line count, and whether anything was left out.</summary>
    public readonly record struct ReadWindow(int Offset, JsonArray Lines, int TotalLines, bool Truncated);

    /// <summary>
    /// The line window a `files.read` returns, capped not just in lines but in bytes of text
    /// (<see cref="WindowOutputByteLimit"/>): a file made of a few very long lines — a minified
    /// bundle, a single-line source dump — passes any line cap while carrying megabytes.
    /// </summary>
    public static ReadWindow LineWindow(string text, int? rawOffset, int? rawLimit)
    {
        var lines = SplitLines(text);
        // An offset below 1 becomes 1; the limit is clamped to 1–10,000 lines.
        var offset = Math.Max(rawOffset ?? 1, 1);
        var limit = Math.Clamp(rawLimit ?? DefaultLineLimit, 1, 10_000);
        // An offset past the end gives an empty window with start equal to the line count.
        var start = Math.Min(offset - 1, lines.Count);
        var end = Math.Min(lines.Count, start + limit);
        var truncated = false;
        var selected = new JsonArray();
        var bytes = 0;
        var lastIncluded = 0;
        for (var number = start + 1; number <= end; number++)
        {
            var line = lines[number - 1];
            var clipped = TruncateLine(line);
            if (!string.Equals(clipped, line, StringComparison.Ordinal)) truncated = true;
            // One extra byte per line after the first pays for the '\n' that Read joins the window
            // with.
            var cost = System.Text.Encoding.UTF8.GetByteCount(clipped) + (selected.Count > 0 ? 1 : 0);
            if (bytes + cost > WindowOutputByteLimit)
            {
                // The line that would bust the budget ends the window.
                truncated = true;
                break;
            }
            bytes += cost;
            selected.Add(new JsonObject { ["number"] = number, ["text"] = clipped });
            lastIncluded = number;
        }
        // An empty window past the end is not marked truncated; any window stopping before the
        // last line is.
        if (selected.Count > 0 ? lastIncluded < lines.Count : start < lines.Count) truncated = true;
        // The clamped offset is returned, not the one asked for.
        return new(offset, selected, lines.Count, truncated);
    }

    public static IReadOnlyList<string> SplitLines(string text)
    {
        // CRLF first, so it counts as one break; a lone CR also breaks. Example: "a\r\nb\rc" gives
        // a, b, c, and "a\n" gives "a" and "" (two lines).
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // Empty text is one empty line, never zero lines.
        return normalized.Length == 0 ? [string.Empty] : normalized.Split('\n');
    }

    private static string TruncateLine(string line) => line.Length > MaxLineChars ? line[..MaxLineChars] : line;

    private static bool TryDecodeUtf8(byte[] data, out string text)
    {
        text = string.Empty;
        if (Array.IndexOf(data, (byte)0) >= 0) return false;
        // GetString keeps a leading BOM as U+FEFF at the start of the text.
        try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data); return true; }
        catch (System.Text.DecoderFallbackException) { return false; }
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path);
        // A path with no directory part gets a plain, non-atomic write.
        if (string.IsNullOrEmpty(directory)) { File.WriteAllBytes(path, bytes); return; }
        // The temp file sits in the target's directory so Replace or Move stays on one volume.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Replace for an existing file, Move for a new one.
            if (File.Exists(path)) File.Replace(temp, path, null, ignoreMetadataErrors: true);
            else File.Move(temp, path);
        }
        finally
        {
            // Runs after success too, when the temp name is already gone; a failed delete is
            // ignored.
            if (File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } }
        }
    }

    private static int CountOccurrences(string text, string needle)
    {
        // IndexOf with an empty needle would match at the same index forever.
        if (needle.Length == 0) return 0;
        var count = 0;
        var start = 0;
        while ((start = text.IndexOf(needle, start, StringComparison.Ordinal)) >= 0)
        {
            count++;
            start += needle.Length;
        }
        return count;
    }

    /// <summary>Replace the first occurrence of <paramref name="needle"/> (caller guarantees it exists).</summary>
    private static string ReplaceFirst(string text, string needle, string replacement)
    {
        var index = text.IndexOf(needle, StringComparison.Ordinal);
        // A missing needle leaves the text unchanged.
        return index < 0 ? text : text[..index] + replacement + text[(index + needle.Length)..];
    }

    /// <summary>Narrow diff view around the first occurrence: ~80 chars either side, newlines collapsed to spaces.</summary>
    private static string Excerpt(string text, string anchor)
    {
        var index = text.IndexOf(anchor, StringComparison.Ordinal);
        // An absent anchor gives the first 160 chars.
        if (index < 0) return text[..Math.Min(160, text.Length)];
        var lower = Math.Max(0, index - 80);
        var upper = Math.Min(text.Length, index + anchor.Length + 80);
        // Only '\n' is replaced; a '\r' stays in the excerpt.
        var excerpt = text[lower..upper].Replace('\n', ' ');
        if (lower > 0) excerpt = "…" + excerpt;
        if (upper < text.Length) excerpt += "…";
        return excerpt;
    }

    /// <summary>Whether the current call prompts before writing; flows with the call's async context.</summary>
    private static readonly AsyncLocal<bool> promptForWrite = new();
}
