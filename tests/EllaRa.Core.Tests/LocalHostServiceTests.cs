using System.Text.Json.Nodes;
using EllaRa.Core.LocalHost;

namespace EllaRa.Core.Tests;

// 本机工具宿主：读文件、搜索不碰凭据文件、写授权之外的写入被拒、运行命令逐次确认、非 Windows 上没有 exec。
public sealed class LocalHostServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp home. Dispose removes
    /// it recursively.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("ellara-home-").FullName;
    readonly string workspace;
    readonly LocalHandsState hands;
    readonly LocalHostService host;

    public LocalHostServiceTests()
    {
        workspace = Directory.CreateDirectory(Path.Combine(home, "work")).FullName;
        // The workspace sits inside home, so paths under home but outside the workspace exist for
        // the grant checks.
        hands = new LocalHandsState(home, workspace);
        host = new LocalHostService(hands);
    }

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void FilesReadAnswersFromTheWorkspace()
    {
        File.WriteAllText(Path.Combine(workspace, "note.txt"), "第一行\n第二行\n");
        // Relative paths resolve against the workspace.
        var result = host.Perform("files.read", """{"path":"note.txt"}"""u8.ToArray());
        Assert.Contains("第二行", result.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        var missing = Assert.Throws<LocalOpException>(() => host.Perform("files.read", """{"path":"gone.txt"}"""u8.ToArray()));
        Assert.Equal("not_found", missing.Wire);
    }

    [Fact]
    public void WriteIsRefusedOutsideTheGrantsAndAllowedInside()
    {
        // Writes need an explicit grant. Reads in the first test worked without one.
        hands.Grants.SetGranted(workspace, true);
        var inside = host.Perform(LocalMethod.FilesWrite, new JsonObject { ["path"] = "out.txt", ["content"] = "ok" });
        Assert.Equal("create", (string?)inside["operation"]);
        Assert.Equal("ok", File.ReadAllText(Path.Combine(workspace, "out.txt")));

        // This is an absolute path under home but outside the granted workspace. It must be
        // refused as "denied" with no file created.
        var outside = Path.Combine(home, "elsewhere", "x.txt");
        var denied = Assert.Throws<LocalOpException>(() =>
            host.Perform(LocalMethod.FilesWrite, new JsonObject { ["path"] = outside, ["content"] = "no" }));
        Assert.Equal("denied", denied.Wire);
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public void GrepFindsWorkspaceTextButNotCredentialFiles()
    {
        File.WriteAllText(Path.Combine(workspace, "note.txt"), "token 在设置页\n");
        // credentials.json also contains "token". Single proves it is skipped rather than matched.
        File.WriteAllText(Path.Combine(workspace, "credentials.json"), "{\"token\":\"s3\"}\n");
        var result = host.Perform(LocalMethod.FilesGrep, new JsonObject { ["pattern"] = "token" });
        var match = Assert.Single(result["matches"]!.AsArray());
        Assert.EndsWith("note.txt", (string?)match!["path"]);
    }

    [Fact]
    public void CommandRunAsksEveryTimeAndIsRefusedWithoutAYes()
    {
        var prompt = new Answer(ConsentDecision.Deny);
        var guarded = new LocalHostService(hands, null, null,
            new LocalConsentGate(new InMemoryToolPreference { ToolsEnabled = true }, prompt));
        File.WriteAllText(Path.Combine(workspace, "note.txt"), "第一行\n");
        // A read must not consult the prompt.
        guarded.Perform("files.read", """{"path":"note.txt"}"""u8.ToArray());
        Assert.Equal(0, prompt.Asked);
        // exec asks on every call. A deny surfaces as wire code "denied" after exactly one prompt.
        var refused = Assert.Throws<LocalOpException>(() =>
            guarded.Perform(LocalMethod.ExecRun, new JsonObject { ["command"] = "echo hi" }));
        Assert.Equal("denied", refused.Wire);
        Assert.Equal(1, prompt.Asked);
    }

    sealed class Answer(ConsentDecision decision) : ILocalConsentPrompt
    {
        public int Asked;
        public ConsentDecision Ask(LocalConsentRequest request) { Asked++; return decision; }
    }

    [Fact]
    public void ExecIsNotOfferedWithoutAPlatformRunner()
    {
        // This host has no platform runner, so exec is left out of the capabilities. Even with a
        // grant, a call answers "unsupported", not "denied".
        Assert.DoesNotContain(LocalMethods.Wire(LocalMethod.ExecRun), host.Capabilities);
        Assert.Contains(LocalMethods.Wire(LocalMethod.FilesRead), host.Capabilities);
        hands.Grants.SetGranted(workspace, true);
        var refused = Assert.Throws<LocalOpException>(() =>
            host.Perform(LocalMethod.ExecRun, new JsonObject { ["command"] = "echo hi" }));
        Assert.Equal("unsupported", refused.Wire);
    }
}
