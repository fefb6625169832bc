/*
 * Tests the rules behind client features that need no server: failed turns, the new-conversation
 * timer, globs, encrypted snapshots, workspace file frames, download placement and write-grant
 * prompts. Each test builds the object under test directly and feeds it parsed frames, a fake
 * clock, paths or temporary files. Tests that create a temporary directory delete it after their
 * assertions.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Protocol;
using EllaRa.Core.Services;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.Core.Tests;

// 各项工作背后的规则：失败轮次、开新对话计时、glob、加密快照、工作区文件解析、下载交付、写入授权询问。
public class RuleTests
{
    /// <summary>
    /// Shorthand for turning a literal frame into a ServerEvent; every literal passed in here is
    /// well-formed JSON.
    /// </summary>
    static ServerEvent Event(string json) => ServerEventParser.Parse(json)!;

    [Fact]
    public void FailedTurnMarksTheSendAndIsWithdrawnWhenTheReplyArrives()
    {
        var user = ChatMessage.User("查一下", [], null);
        // The accepted frame below uses user.Id as its id, so setting the key to the same value is
        // what ties run r1 to this message.
        user.IdempotencyKey = user.Id;
        var messages = new List<ChatMessage> { user };
        ChatReducer.Apply(Event($$"""{"type":"accepted","agent_id":"a","id":"{{user.Id}}","run_id":"r1"}"""), "a", messages);
        // An error for run r1 adds a separate Failed message marked as an error, while the user's
        // own message stays Unprocessed and can be retried.
        ChatReducer.Apply(Event("""{"type":"error","agent_id":"a","run_id":"r1","code":"backend_unavailable","message":"模型暂时不可用"}"""), "a", messages);
        var failure = messages.Single(m => m.TurnRetry == TurnRetryState.Failed);
        Assert.True(failure.IsError);
        Assert.Equal(TurnRetryState.Unprocessed, user.TurnRetry);
        Assert.True(TurnFailure.CanRetry(failure));

        // A final for the same run that arrives after the error withdraws the failure entry and
        // adds the reply, so a late success doesn't sit next to a stale error.
        ChatReducer.Apply(Event("""{"type":"final","agent_id":"a","run_id":"r1","text":"查到了","terminal_reason":"completed","message_id":"m9"}"""), "a", messages);
        Assert.DoesNotContain(messages, m => m.TurnRetry == TurnRetryState.Failed);
        Assert.Contains(messages, m => m.Role == MessageRole.Assistant && m.Text == "查到了");
    }

    [Fact]
    public void NewConversationTimeoutCountsOnlyConnectedTime()
    {
        // The tracker reads time only through this closure, so moving `now` forward is how the
        // test moves the clock.
        var now = DateTimeOffset.Parse("2026-12-10T10:00:00Z");
        var tracker = new NewConversationTracker(() => now);
        tracker.Begin("a", [], out var wait);
        now += TimeSpan.FromSeconds(5);
        tracker.Suspend();                       // 断线：暂停计时，旧票据作废
        now += TimeSpan.FromMinutes(10);
        // While suspended, the ticket from Begin yields null, not a remaining time.
        Assert.Null(tracker.TimeUntilTimeout("a", wait));
        // Resume hands back one (agent, new ticket) pair for each pending conversation; here there
        // is exactly one.
        var (agent, resumed) = Assert.Single(tracker.Resume());
        Assert.Equal("a", agent);
        // Worked numbers: 5 seconds passed while connected and 10 minutes while suspended. Only
        // the 5 seconds count, so the remaining time is Timeout minus 5 s.
        Assert.Equal(NewConversation.Timeout - TimeSpan.FromSeconds(5), tracker.TimeUntilTimeout("a", resumed));

        // Completing with a session-start id ends the wait with zero remaining. After that the
        // agent isn't pending, and Expire has nothing to expire.
        Assert.True(tracker.Completed("a", ["session-start-1"], out var remaining));
        Assert.Equal(TimeSpan.Zero, remaining);
        Assert.False(tracker.IsPending("a"));
        Assert.False(tracker.Expire("a"));
    }

    [Fact]
    public void GlobMatchesNestedPathsAndRejectsABadPattern()
    {
        // "**" stands for zero or more folders, so both the nested path and src/C.cs match. The
        // pattern must cover the whole name, so ".csx" fails against "*.cs".
        var glob = new GlobMatcher("src/**/*.cs");
        Assert.True(glob.Matches("src/a/b/C.cs"));
        Assert.True(glob.Matches("src/C.cs"));
        Assert.False(glob.Matches("src/C.csx"));
        // Braces give alternatives, and '?' stands for exactly one character, so "file10.txt" has
        // one character too many. An unclosed '[' is refused at construction with
        // LocalOpException.
        Assert.True(new GlobMatcher("*.{md,txt}").Matches("notes.txt"));
        Assert.False(new GlobMatcher("file?.txt").Matches("file10.txt"));
        Assert.Throws<LocalOpException>(() => new GlobMatcher("[abc"));
    }

    [Fact]
    public void SnapshotIsEncryptedAndUnreadableWithAnotherKey()
    {
        var root = Directory.CreateTempSubdirectory("ellara-snap-").FullName;
        var key = RandomNumberGenerator.GetBytes(AesGcmProtector.KeyBytes);
        var snapshot = new SessionSnapshot("edc_secret_token_0123456789abcdef", "dev_1",
            new ClientEndpoint(new Uri("wss://app.example/client"), EllaRaApi.ExpectedProtocol),
            new UserProfile("7", "alice", "", "alice", "user"), [], DateTimeOffset.UtcNow);
        // Written by one store and read back by a fresh store over the same folder and key. This
        // shows the snapshot lives on disk, not in the store object.
        new SnapshotStore(new AesGcmProtector(key), root).SaveSession(snapshot);

        Assert.Equal("edc_secret_token_0123456789abcdef", new SnapshotStore(new AesGcmProtector(key), root).LoadSession()?.Token);
        // No file anywhere under root may contain the token's text, so nothing in the snapshot is
        // stored in plain form.
        Assert.DoesNotContain(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories),
            file => File.ReadAllText(file).Contains("edc_secret_token"));
        var otherKey = RandomNumberGenerator.GetBytes(AesGcmProtector.KeyBytes);
        // A wrong key makes LoadSession return null rather than throw, which is what lets a
        // restart with a new key simply start without a session.
        Assert.Null(new SnapshotStore(new AesGcmProtector(otherKey), root).LoadSession());
        Directory.Delete(root, true);
    }

    [Fact]
    public void WorkspaceFileFrameDecodesTextAndImages()
    {
        // A text frame yields its text directly.
        var text = WorkspaceFiles.Parse(JsonNode.Parse("""{"type":"workspace_file","agent_id":"a","path":"notes/a.md","kind":"text","text":"# 标题"}""")!.AsObject())!;
        Assert.Equal("# 标题", text.Text);
        var png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Image frames carry base64 data with an encoding field; Parse decodes it to raw bytes,
        // checked here by count.
        var image = WorkspaceFiles.Parse(JsonNode.Parse($$"""{"type":"workspace_file","agent_id":"a","path":"p.png","kind":"image","mime":"image/png","data":"{{png}}","encoding":"base64"}""")!.AsObject())!;
        Assert.True(image.HasImage);
        Assert.Equal(8, image.Bytes!.Length);
        // A frame without agent_id and kind gives null instead of a half-filled result.
        Assert.Null(WorkspaceFiles.Parse(JsonNode.Parse("""{"type":"workspace_file","path":"x"}""")!.AsObject()));
    }

    [Fact]
    public void TwoDownloadsWithOneNameLandAsTwoFiles()
    {
        var root = Directory.CreateTempSubdirectory("ellara-dl-").FullName;
        var first = Path.Combine(root, "a.bin"); File.WriteAllText(first, "第一份");
        var second = Path.Combine(root, "b.bin"); File.WriteAllText(second, "第二份");
        var downloads = Path.Combine(root, "downloads");
        // Two different sources with the same display name must land in two separate files, each
        // keeping its own content.
        var placedFirst = DownloadHandoff.Prepare(first, downloads, "报表.txt");
        var placedSecond = DownloadHandoff.Prepare(second, downloads, "报表.txt");
        Assert.Equal("第一份", File.ReadAllText(placedFirst));
        Assert.Equal("第二份", File.ReadAllText(placedSecond));
        // Handing off the first source again returns the path it already got, so a repeat doesn't
        // create a third copy.
        Assert.Equal(placedFirst, DownloadHandoff.Prepare(first, downloads, "报表.txt"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void WritePromptForAnotherFolderIsAskedOnItsOwn()
    {
        var home = Directory.CreateTempSubdirectory("ellara-grant-").FullName;
        var first = Directory.CreateDirectory(Path.Combine(home, "a")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(home, "b")).FullName;
        var prompt = new HeldPrompt();
        var grants = new WriteGrants(prompt: prompt);
        var resolver = new HomePathResolver(home, home);
        var firstAnswer = Task.Run(() => grants.TryPrompt(Path.Combine(first, "x.txt"), resolver));
        Assert.True(prompt.Opened.Wait(TimeSpan.FromSeconds(5)));
        // LongRunning gives the second call its own thread, so it runs while the first call is
        // blocked inside the prompt.
        var secondAnswer = Task.Factory.StartNew(() => grants.TryPrompt(Path.Combine(second, "y.txt"), resolver), TaskCreationOptions.LongRunning);
        // Gives the second request time to reach WriteGrants while the first prompt is still open,
        // before the prompt is released.
        Thread.Sleep(200);
        prompt.Release.Set();
        Assert.True(firstAnswer.Result);
        Assert.False(secondAnswer.Result);
        // Both folders were asked about, each with its own directory, so the first folder's answer
        // was not reused for the other.
        Assert.Equal([first, second], prompt.Asked);
        Directory.Delete(home, true);
    }

    // 第一个文件夹的询问开着不答，直到测试放行；只批准第一个文件夹。
    sealed class HeldPrompt : ILocalWriteGrantPrompt
    {
        public readonly ManualResetEventSlim Opened = new(), Release = new();
        public readonly List<string> Asked = [];
        public bool AskWrite(string directory, string target)
        {
            // Each call records its folder, signals Opened, then waits up to 5 s for the test to
            // set Release.
            lock (Asked) Asked.Add(directory);
            Opened.Set();
            Release.Wait(TimeSpan.FromSeconds(5));
            // Only the first recorded question is approved. firstAnswer can only be true if the
            // second AskWrite hasn't run before the first returns, so the test also requires that
            // WriteGrants opens no second prompt while one is open.
            return Asked.Count == 1;
        }
    }
}
