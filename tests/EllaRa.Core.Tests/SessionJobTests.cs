using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Tests;

// 会话的各项工作，对着本机替身服务器端到端地跑。
public class SessionJobTests
{
    static IEnumerable<ChatMessage> Replies(Desk desk) =>
        desk.Session.MessagesOf(desk.AgentId).Where(m => m.Role == MessageRole.Assistant && !m.IsStreaming);

    [Fact]
    public async Task SignInConnectsAndReceivesTheRoster()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignInAsync();
        Assert.Equal(ConnectionPhase.Ready, desk.Session.Phase);
        Assert.Equal(["助手", "写手"], desk.Session.Agents.Select(a => a.DisplayName));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServerMessage()
    {
        await using var desk = await Desk.StartAsync();
        var refused = await Assert.ThrowsAsync<AuthException>(() => desk.Auth.LoginAsync(Desk.User, "not-the-password", "pc"));
        Assert.Equal(401, refused.Status);
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));
    }

    [Fact]
    public async Task SentMessageGetsTheStreamedReplySettled()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        Assert.True(await desk.Session.SendAsync("你好"));
        await Desk.Until(() => Replies(desk).Any(m => m.Text.Contains("你好")));
        var user = desk.Session.MessagesOf(desk.AgentId).Single(m => m.Role == MessageRole.User);
        Assert.Equal(MessageDelivery.Sent, user.Delivery);
        Assert.Equal("echo: 你好", Replies(desk).Single().Text);
    }

    static async Task<ChatMessage> TurnAsync(Desk desk, string text)
    {
        Assert.True(await desk.Session.SendAsync(text));
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: " + text));
        return desk.Session.MessagesOf(desk.AgentId).Last(m => m.Role == MessageRole.User && m.Text == text);
    }

    [Fact]
    public async Task HistoryPagesBackAfterARestartFromTheSnapshot()
    {
        var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        foreach (var text in new[] { "一", "二", "三" }) await TurnAsync(desk, text);
        await desk.DisposeAsync();

        ClientSession.TestHistoryPage = 2;
        try
        {
            await using var again = await Desk.StartAsync(desk.Server, desk.Root, desk.Key);
            var restored = again.Session.TryRestore();
            Assert.NotNull(restored);
            again.Session.Start(restored);
            await Desk.Until(() => again.Session.Phase == ConnectionPhase.Ready);
            await again.Session.FocusAsync(again.AgentId);
            await Desk.Until(() => again.Session.CanLoadOlder(again.AgentId));
            await Desk.Until(() => again.Session.LoadOlderAsync().GetAwaiter().GetResult());
            await Desk.Until(() => again.Server.ReceivedFrames("history").Any(f => (int?)f["offset"] > 0));
            var texts = again.Session.MessagesOf(again.AgentId).Select(m => m.Text).ToList();
            Assert.Equal(["一", "echo: 一", "二", "echo: 二", "三", "echo: 三"], texts);
        }
        finally
        {
            ClientSession.TestHistoryPage = 0;
        }
    }

    [Fact]
    public async Task AbortStopsTheRunningTurn()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        desk.Server.Options.FirstTokenDelay = TimeSpan.FromSeconds(5);
        await desk.Session.FocusAsync(desk.AgentId);
        Assert.True(await desk.Session.SendAsync("慢慢说"));
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Any(m => m.Role == MessageRole.Assistant && m.IsStreaming));
        Assert.True(await desk.Session.AbortAgentAsync(desk.AgentId));
        await Desk.Until(() => desk.Server.ReceivedFrames("abort").Count > 0
            && !desk.Session.MessagesOf(desk.AgentId).Any(m => m.IsStreaming));
        Assert.DoesNotContain(desk.Session.MessagesOf(desk.AgentId), m => m.Text == "echo: 慢慢说");
    }

    [Fact]
    public async Task DeletedMessageLeavesTheTranscriptAndTheServer()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        await TurnAsync(desk, "删掉回答");
        var reply = Replies(desk).Single();
        desk.Session.DeleteMessage(desk.AgentId, null, reply);
        await Desk.Until(() => desk.Server.History(Desk.User, desk.AgentId)
            .Any(row => (string?)row["text"] == reply.Text && (bool?)row["deleted"] == true));
        Assert.DoesNotContain(desk.Session.MessagesOf(desk.AgentId), m => m.Text == reply.Text);
    }

    [Fact]
    public async Task AgentIsCreatedRenamedAndDeleted()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        Assert.True(await desk.Session.CreateAgentAsync("研究员"));
        await Desk.Until(() => desk.Session.Agents.Any(a => a.DisplayName == "研究员"));
        var id = desk.Session.Agents.Single(a => a.DisplayName == "研究员").Id;
        Assert.True(await desk.Session.UpdateAgentPersonaAsync(id, "分析师", "数据", "看数据", ""));
        await Desk.Until(() => desk.Session.Agents.Any(a => a.Id == id && a.DisplayName == "分析师"));
        Assert.True(await desk.Session.DeleteAgentAsync(id));
        await Desk.Until(() => desk.Session.Agents.All(a => a.Id != id));
        Assert.Equal(2, desk.Server.Agents(Desk.User).Count);
    }

    [Fact]
    public async Task GroupIsCreatedAnsweredByItsMembersAndReadBack()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        var members = desk.Session.Agents.Select(a => a.Id).ToList();
        Assert.NotNull(await desk.Session.CreateGroupAsync("小组", members));
        await Desk.Until(() => desk.Session.Groups.Any(g => g.Name == "小组"));
        var group = desk.Session.Groups.Single(g => g.Name == "小组").Id;
        Assert.NotNull(await desk.Session.SendGroupAsync(group, "大家好"));
        await Desk.Until(() => desk.Session.GroupMessagesOf(group).Count(m => m.Text == "echo: 大家好") == members.Count);
        Assert.True(await desk.Session.RequestGroupHistoryAsync(group, force: true));
        await Desk.Until(() => desk.Server.ReceivedFrames("group_history").Count > 0);
        Assert.Equal(members.Count + 1, desk.Server.GroupHistory(Desk.User, group).Count);
        Assert.Contains(desk.Session.GroupMessagesOf(group), m => m.Role == MessageRole.User && m.Text == "大家好");
    }

    [Fact]
    public async Task MarkReadIsStoredByTheServer()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        await TurnAsync(desk, "读到这里");
        var last = desk.Session.MessagesOf(desk.AgentId)[^1];
        var readMs = last.Timestamp.ToUnixTimeMilliseconds();
        Assert.True(await desk.Session.SetConversationReadAsync(new ConversationRead(desk.AgentId, readMs, last.Id, false, 0)));
        await Desk.Until(() => desk.Server.ReceivedFrames("conversation_read").Count > 0);
        Assert.Equal(readMs, desk.Session.ReadOf(desk.AgentId)?.ReadMs);
    }

    [Fact]
    public async Task AttachmentIsUploadedAndSentWithTheMessage()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        var path = Path.Combine(desk.Root, "报告.txt");
        await File.WriteAllTextAsync(path, "季度数字");
        var draft = new DraftAttachment("d1", path, "报告.txt", new FileInfo(path).Length, "text/plain");
        Assert.True(await desk.Session.SendAsync("看看附件", [draft]));
        await Desk.Until(() => desk.Server.ReceivedFrames("send").Any(f => f["attachments"] is not null));
        var ids = desk.Server.ReceivedFrames("send").Last()["attachments"]!.AsArray().Select(n => (string)n!).ToList();
        Assert.StartsWith("att_", Assert.Single(ids));
        var user = desk.Session.MessagesOf(desk.AgentId).Single(m => m.Role == MessageRole.User);
        Assert.Equal(ids[0], Assert.Single(user.Attachments).Id);
        using var download = await desk.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, EllaRaApi.ClientAttachment(ids[0]))
        { Headers = { Authorization = new("Bearer", desk.Session.Session!.Token) } });
        Assert.Equal("季度数字", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LocalFileReadIsAnsweredOnlyWhileToolsAreOn()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await File.WriteAllTextAsync(Path.Combine(desk.Hands.Workspace, "note.txt"), "本机内容");
        var read = await desk.Server.RequestLocalAsync(Desk.User, "files.read", new() { ["path"] = "note.txt" });
        Assert.True(read.Ok);
        Assert.Contains("本机内容", read.Result!.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        desk.Consent.ToolsEnabled = false;
        var refused = await desk.Server.RequestLocalAsync(Desk.User, "files.read", new() { ["path"] = "note.txt" });
        Assert.False(refused.Ok);
        Assert.Equal("denied", refused.Code);
    }

    [Fact]
    public async Task UnauthorizedSignsTheSessionOut()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        string? reason = null;
        desk.Session.SignedOut += message => reason = message;
        desk.Server.SignOut(Desk.User);
        await Desk.Until(() => reason is not null && desk.Session.Phase == ConnectionPhase.Idle);
        await Task.Delay(300);
        Assert.Equal(0, desk.Server.ConnectionCount(Desk.User));
    }

    [Fact]
    public async Task ReplayedReceiptForAnUnknownSendIsIgnored()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        desk.Server.Push(Desk.User, new()
        {
            ["type"] = "accepted", ["agent_id"] = desk.AgentId, ["id"] = "u-never-sent", ["run_id"] = "r-ghost", ["replayed"] = true,
        }, durable: false);
        await TurnAsync(desk, "之后");
        Assert.DoesNotContain(desk.Session.MessagesOf(desk.AgentId), m => m.RunId == "r-ghost");
    }

    [Fact]
    public async Task DroppedConnectionReconnectsAndResumesFromTheEventCursor()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        desk.Server.Options.FirstTokenDelay = TimeSpan.FromMilliseconds(600);
        await desk.Session.FocusAsync(desk.AgentId);
        Assert.True(await desk.Session.SendAsync("断线也要到"));
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Any(m => m.Role == MessageRole.Assistant && m.IsStreaming));
        desk.Server.DropConnections(Desk.User);
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: 断线也要到"), 20);
        var hellos = desk.Server.ReceivedFrames("hello");
        Assert.True(hellos.Count >= 2);
        Assert.Null(hellos[0]["event_cursor"]);
        Assert.NotNull(hellos[^1]["event_cursor"]);
    }

    [Fact]
    public async Task MessageWrittenWhileOfflineIsSentOnceAfterReconnect()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        desk.Server.DropConnections(Desk.User);
        await Desk.Until(() => desk.Session.Phase != ConnectionPhase.Ready);
        Assert.True(await desk.Session.SendAsync("离线时写的"));
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: 离线时写的"), 20);
        Assert.Single(desk.Server.ReceivedFrames("send"), f => (string?)f["text"] == "离线时写的");
    }
}
