/*
 * End-to-end tests of ClientSession against StandInServer. Each test starts a Desk, usually signs
 * in, then drives the session through its public calls or has the server push frames. It then
 * polls with Desk.Until until the client's state, or the server's record of received frames, shows
 * the outcome. The server answers each message with "echo: " plus its text. Replies and TurnAsync
 * use that reply to know a turn has settled. Several tests start a second Desk on the same server
 * to play a restarted app, another device or another account.
 */
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Update;

namespace EllaRa.Core.Tests;

// 会话的各项工作，对着本机替身服务器端到端地跑。
public class SessionJobTests
{
    /// <summary>
    /// Streaming messages are left out, so a wait only succeeds once the reply text is final, not
    /// on partial tokens.
    /// </summary>
    static IEnumerable<ChatMessage> Replies(Desk desk) =>
        desk.Session.MessagesOf(desk.AgentId).Where(m => m.Role == MessageRole.Assistant && !m.IsStreaming);

    [Fact]
    public async Task SignInConnectsAndReceivesTheRoster()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignInAsync();
        Assert.Equal(ConnectionPhase.Ready, desk.Session.Phase);
        // Display names arrive in the order the account was created with.
        Assert.Equal(["助手", "写手"], desk.Session.Agents.Select(a => a.DisplayName));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServerMessage()
    {
        await using var desk = await Desk.StartAsync();
        // Calls AuthClient directly, so the failure surfaces as AuthException carrying the
        // server's 401 status and a non-empty message.
        var refused = await Assert.ThrowsAsync<AuthException>(() => desk.Auth.LoginAsync(Desk.User, "not-the-password", "pc"));
        Assert.Equal(401, refused.Status);
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));
    }

    [Fact]
    public async Task SentMessageGetsTheStreamedReplySettled()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        // SendAsync takes no agent; it sends to the conversation that was focused here.
        await desk.Session.FocusAsync(desk.AgentId);
        Assert.True(await desk.Session.SendAsync("你好"));
        await Desk.Until(() => Replies(desk).Any(m => m.Text.Contains("你好")));
        var user = desk.Session.MessagesOf(desk.AgentId).Single(m => m.Role == MessageRole.User);
        // Once the reply has arrived, the user's message must be marked Sent, not left pending.
        Assert.Equal(MessageDelivery.Sent, user.Delivery);
        Assert.Equal("echo: 你好", Replies(desk).Single().Text);
    }

    static async Task<ChatMessage> TurnAsync(Desk desk, string text)
    {
        Assert.True(await desk.Session.SendAsync(text));
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: " + text));
        // Picks the newest user message with that text, so repeating a text in one test still
        // finds the latest turn.
        return desk.Session.MessagesOf(desk.AgentId).Last(m => m.Role == MessageRole.User && m.Text == text);
    }

    [Fact]
    public async Task HistoryPagesBackAfterARestartFromTheSnapshot()
    {
        // No `await using` here: the first desk is disposed by hand before the restart, and its
        // server, root and key are reused below.
        var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        foreach (var text in new[] { "一", "二", "三" }) await TurnAsync(desk, text);
        await desk.DisposeAsync();

        // TestHistoryPage is static and shared by every session in the process. A small page
        // forces the three turns to be fetched over more than one request, and the finally block
        // puts it back so other tests don't page.
        ClientSession.TestHistoryPage = 2;
        try
        {
            await using var again = await Desk.StartAsync(desk.Server, desk.Root, desk.Key);
            // The new desk reads the encrypted snapshot left by the first one, which only works
            // because root and key were passed back in. Starting from it skips the login.
            var restored = again.Session.TryRestore();
            Assert.NotNull(restored);
            again.Session.Start(restored);
            await Desk.Until(() => again.Session.Phase == ConnectionPhase.Ready);
            await again.Session.FocusAsync(again.AgentId);
            await Desk.Until(() => again.Session.CanLoadOlder(again.AgentId));
            // LoadOlderAsync is retried until it reports true; calling it inside the predicate
            // blocks the polling loop on each try.
            await Desk.Until(() => again.Session.LoadOlderAsync().GetAwaiter().GetResult());
            // A history request with an offset above zero proves an older page was really fetched,
            // not that everything came in one page.
            await Desk.Until(() => again.Server.ReceivedFrames("history").Any(f => (int?)f["offset"] > 0));
            var texts = again.Session.MessagesOf(again.AgentId).Select(m => m.Text).ToList();
            // Older and newer pages must merge into one list in chronological order, with each
            // user message followed by its echo.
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
        // The 5 s delay before the first token keeps the turn running long enough to abort it once
        // the streaming placeholder appears.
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
        // The server keeps the row and flags it deleted, while the client drops the message from
        // its transcript.
        desk.Session.DeleteMessage(desk.AgentId, null, reply);
        await Desk.Until(() => desk.Server.History(Desk.User, desk.AgentId)
            .Any(row => (string?)row["text"] == reply.Text && (bool?)row["deleted"] == true));
        Assert.DoesNotContain(desk.Session.MessagesOf(desk.AgentId), m => m.Text == reply.Text);
    }

    [Fact]
    public async Task AgentIsCreatedRenamedAndDeleted()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        // Create, rename and delete each return once sent; their effect is waited for on the
        // roster that the server pushes back.
        Assert.True(await desk.Session.CreateAgentAsync("研究员"));
        await Desk.Until(() => desk.Session.Agents.Any(a => a.DisplayName == "研究员"));
        var id = desk.Session.Agents.Single(a => a.DisplayName == "研究员").Id;
        Assert.True(await desk.Session.UpdateAgentPersonaAsync(id, "分析师", "数据", "看数据", ""));
        await Desk.Until(() => desk.Session.Agents.Any(a => a.Id == id && a.DisplayName == "分析师"));
        Assert.True(await desk.Session.DeleteAgentAsync(id));
        await Desk.Until(() => desk.Session.Agents.All(a => a.Id != id));
        // After the round trip the server holds only the account's two starting agents again.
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
        // Every member answers, so the count of echo replies must equal the number of members.
        await Desk.Until(() => desk.Session.GroupMessagesOf(group).Count(m => m.Text == "echo: 大家好") == members.Count);
        Assert.True(await desk.Session.RequestGroupHistoryAsync(group, force: true));
        await Desk.Until(() => desk.Server.ReceivedFrames("group_history").Count > 0);
        // Worked count: with the two starting agents the server's group history holds 3 rows, the
        // user's message plus one reply per member.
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
        // The read mark is the last message's timestamp in Unix milliseconds, and the session's
        // ReadOf must report the same value after the round trip.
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
        // SendAsync uploads the draft first and then sends a frame listing the server-issued id,
        // which starts with "att_".
        Assert.True(await desk.Session.SendAsync("看看附件", [draft]));
        await Desk.Until(() => desk.Server.ReceivedFrames("send").Any(f => f["attachments"] is not null));
        var ids = desk.Server.ReceivedFrames("send").Last()["attachments"]!.AsArray().Select(n => (string)n!).ToList();
        Assert.StartsWith("att_", Assert.Single(ids));
        var user = desk.Session.MessagesOf(desk.AgentId).Single(m => m.Role == MessageRole.User);
        Assert.Equal(ids[0], Assert.Single(user.Attachments).Id);
        // Downloading with the session's bearer token must return the original file content,
        // proving the upload stored the bytes.
        using var download = await desk.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, EllaRaApi.ClientAttachment(ids[0]))
        { Headers = { Authorization = new("Bearer", desk.Session.Session!.Token) } });
        Assert.Equal("季度数字", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LocalFileReadIsAnsweredOnlyWhileToolsAreOn()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await File.WriteAllTextAsync(Path.Combine(desk.Hands.Workspace, "note.txt"), "本机内容");
        // The server asks the client to run files.read on a path relative to the Workspace folder,
        // and the client reads the file and answers.
        var read = await desk.Server.RequestLocalAsync(Desk.User, "files.read", new() { ["path"] = "note.txt" });
        Assert.True(read.Ok);
        Assert.Contains("本机内容", read.Result!.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        // Switching tools off alone turns the same request into a refusal with code "denied".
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
        // Subscribing before the server signs the user out makes sure the reason isn't missed.
        desk.Session.SignedOut += message => reason = message;
        desk.Server.SignOut(Desk.User);
        await Desk.Until(() => reason is not null && desk.Session.Phase == ConnectionPhase.Idle);
        // The short pause gives a wrongly reconnecting client time to show up; zero connections
        // after it shows the session stayed out.
        await Task.Delay(300);
        Assert.Equal(0, desk.Server.ConnectionCount(Desk.User));
    }

    [Fact]
    public async Task ReplayedReceiptForAnUnknownSendIsIgnored()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        await desk.Session.FocusAsync(desk.AgentId);
        // A receipt flagged as replayed, for an id this client never sent.
        desk.Server.Push(Desk.User, new()
        {
            ["type"] = "accepted", ["agent_id"] = desk.AgentId, ["id"] = "u-never-sent", ["run_id"] = "r-ghost", ["replayed"] = true,
        }, durable: false);
        // A real turn afterwards gives the pushed frame time to be handled before the check. The
        // ghost run must not have been attached to any message.
        await TurnAsync(desk, "之后");
        Assert.DoesNotContain(desk.Session.MessagesOf(desk.AgentId), m => m.RunId == "r-ghost");
    }

    [Fact]
    public async Task DroppedConnectionReconnectsAndResumesFromTheEventCursor()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        // A 600 ms first-token delay makes the drop land in the middle of the turn.
        desk.Server.Options.FirstTokenDelay = TimeSpan.FromMilliseconds(600);
        await desk.Session.FocusAsync(desk.AgentId);
        Assert.True(await desk.Session.SendAsync("断线也要到"));
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Any(m => m.Role == MessageRole.Assistant && m.IsStreaming));
        desk.Server.DropConnections(Desk.User);
        // 20 s allows for the reconnect. The reply must still arrive after the connection comes
        // back.
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: 断线也要到"), 20);
        var hellos = desk.Server.ReceivedFrames("hello");
        Assert.True(hellos.Count >= 2);
        // The first hello carries no event cursor. A later hello must send one, so the reconnect
        // resumes from where events stopped.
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
        // Sending while disconnected still returns true; the message is delivered after the
        // reconnect.
        Assert.True(await desk.Session.SendAsync("离线时写的"));
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: 离线时写的"), 20);
        // Exactly one send frame with this text may reach the server, so the queued message isn't
        // sent twice.
        Assert.Single(desk.Server.ReceivedFrames("send"), f => (string?)f["text"] == "离线时写的");
    }

    [Fact]
    public async Task SecondAccountIsInvitedJoinsAndIsKickedThenLeaves()
    {
        await using var alice = await (await Desk.StartAsync()).SignInAsync();
        alice.Server.AddAccount("bob", "secret-pass-2");
        await using var bob = await (await Desk.StartAsync(alice.Server)).SignInAsync("bob", "secret-pass-2");
        Assert.NotNull(await alice.Session.CreateHumanGroupAsync("项目组", alice.AgentId));
        await Desk.Until(() => alice.Session.Groups.Any(g => g.Name == "项目组"));
        var group = alice.Session.Groups.Single(g => g.Name == "项目组").Id;
        // Looks up the only colleague, invites them, has them accept, then waits until both sides
        // see two humans. It runs twice to show a kicked member can be invited again.
        async Task JoinAsync()
        {
            // A null colleague list becomes empty, so Assert.Single fails instead of throwing on
            // null.
            var colleague = Assert.Single(await alice.Session.RequestGroupColleaguesAsync(group, TimeSpan.FromSeconds(5)) ?? []);
            Assert.True(await alice.Session.InviteToGroupAsync(group, colleague.Id.ToString(), colleague.Username));
            await Desk.Until(() => bob.Session.GroupInvites.Any(i => i.GroupId == group));
            Assert.True(await bob.Session.RespondGroupInviteAsync(group, true));
            await Desk.Until(() => bob.Session.Groups.Any(g => g.Id == group)
                && alice.Session.Groups.Single(g => g.Id == group).Humans.Count == 2);
        }
        await JoinAsync();
        Assert.True(await alice.Session.KickGroupHumanAsync(group, bob.Session.Session!.User.Id));
        await Desk.Until(() => bob.Session.Groups.All(g => g.Id != group) && alice.Session.Groups.Single(g => g.Id == group).Humans.Count == 1);
        await JoinAsync();
        Assert.True(await bob.Session.LeaveGroupAsync(group));
        await Desk.Until(() => bob.Session.Groups.All(g => g.Id != group) && alice.Session.Groups.Single(g => g.Id == group).Humans.Count == 1);
    }

    [Fact]
    public async Task ImportedTemplateRoutineIsListedAndSwitchedOn()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        Assert.True(await desk.Session.ImportBotTemplateAsync("tpl_daily"));
        await Desk.Until(() => desk.Session.Agents.Any(a => a.DisplayName == "日报整理"));
        var agent = desk.Session.Agents.Single(a => a.DisplayName == "日报整理").Id;
        Assert.True(await desk.Session.RequestRoutinesAsync(agent));
        await Desk.Until(() => desk.Session.RoutinesOf(agent).Count == 1);
        var job = desk.Session.RoutinesOf(agent)[0];
        // An imported template's routine starts out disabled.
        Assert.Equal(("每日汇总", false), (job.Name, job.Enabled));
        Assert.True(await desk.Session.SetRoutineEnabledAsync(agent, job.Id, true));
        await Desk.Until(() => desk.Session.RoutinesOf(agent)[0].Enabled);
    }

    [Fact]
    public async Task PublishedTemplateIsListedAndDeleted()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        BotPublishResult? published = null;
        string? deleted = null;
        desk.Session.BotPublished += result => published = result;
        desk.Session.BotTemplateDeleted += id => deleted = id;
        Assert.True(await desk.Session.PublishBotTemplateAsync("我的写手", "改稿", "写作", "team",
            new() { ["instructions"] = "把稿子改通顺" }, desk.AgentId));
        await Desk.Until(() => published is not null);
        Assert.True(await desk.Session.RefreshBotTemplatesAsync());
        // The published template must show up in the refreshed list under the id the BotPublished
        // event gave.
        await Desk.Until(() => desk.Session.BotTemplates.Any(t => t.Id == published!.TemplateId && t.Name == "我的写手"));
        Assert.True(await desk.Session.DeleteBotTemplateAsync(published!.TemplateId));
        await Desk.Until(() => deleted == published.TemplateId);
    }

    [Fact]
    public async Task SkillsMarketLoadsThePublicCatalogAndSearchFindsASkill()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        Assert.True(await desk.Session.RefreshPublicCatalogAsync(force: true));
        // Four entries is the size of the public catalog the server serves to this test.
        await Desk.Until(() => desk.Session.PublicCatalog.Count == 4);
        IReadOnlyList<PublicCapabilityItem>? found = null;
        // Search results come back through this event, not through the call's return value.
        desk.Session.PublicSearchResults += (_, items, _) => found = items;
        Assert.True(await desk.Session.SearchPublicCatalogAsync("翻译"));
        await Desk.Until(() => found is not null);
        Assert.Equal("translator", Assert.Single(found!).Key);
    }

    [Fact]
    public async Task AgentExchangeReachesAnotherDeviceAsHistory()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        var replied = false;
        // `|=` keeps the flag true once any Replied entry has been seen, whatever entries follow.
        desk.Session.ExchangeRecorded += entry => replied |= entry.State == ExchangeState.Replied;
        await desk.Session.FocusAsync(desk.AgentId);
        // Relays from the focused first agent to the second one; the exchange is recorded once the
        // second agent's echo arrives.
        Assert.True(await desk.Session.RelayAsync(desk.Session.Agents[1].Id, "帮我润色"));
        await Desk.Until(() => replied);

        await using var other = await Desk.StartAsync(desk.Server);
        var seen = new List<ExchangeEntry>();
        // The handler is attached before sign-in, so exchange history delivered while connecting
        // is caught.
        other.Session.ExchangeRecorded += seen.Add;
        await other.SignInAsync();
        await Desk.Until(() => seen.Any(e => e.State == ExchangeState.Replied));
        // The second device, signed in to the same account only after the exchange, must receive
        // it as history with the reply text.
        Assert.Equal("echo: 帮我润色", seen.Last(e => e.State == ExchangeState.Replied).Reply);
    }

    [Fact]
    public async Task SubmittedCredentialSettlesItsCard()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        var card = desk.Server.AskCredential(Desk.User, desk.AgentId, "calendar");
        // The server's credential request appears as a message whose id is the card id the server
        // returned.
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Any(m => m.Id == card));
        Assert.True(await desk.Session.SubmitCredentialAsync(card, new Dictionary<string, string> { ["token"] = "cal-123" }));
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Single(m => m.Id == card).Credential?.Status == CredentialStatus.Saved);
    }

    [Fact]
    public async Task AnsweredQuestionIsTakenUpByTheAgent()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        var question = desk.Server.AskQuestion(Desk.User, desk.AgentId, "用哪种格式？", "表格", "清单");
        await Desk.Until(() => desk.Session.MessagesOf(desk.AgentId).Any(m => m.Id == question));
        Assert.True(await desk.Session.AnswerQuestionAsync(question, ["表格"]));
        // The chosen option goes back to the agent as a message, so its echo reply proves the
        // answer was taken up.
        await Desk.Until(() => Replies(desk).Any(m => m.Text == "echo: 表格"));
    }

    [Fact]
    public async Task PinReorderSettlesInTheNewOrder()
    {
        await using var desk = await (await Desk.StartAsync()).SignInAsync();
        ServerEvent? prefs = null;
        desk.Session.ConversationPrefsChanged += e => prefs = e;
        // Reads the latest prefs event, keeps pinned conversations and orders them by SortOrder;
        // before any event it yields an empty array.
        string[] Pinned() => prefs?.ConversationPrefs.Where(p => p.Pinned).OrderBy(p => p.SortOrder).Select(p => p.ConversationKey).ToArray() ?? [];
        var (first, second) = (desk.Session.Agents[0].Id, desk.Session.Agents[1].Id);
        // The order of the list decides the pin order. Sending the two agents swapped must swap
        // their order on the server and back.
        Assert.True(await desk.Session.SendConversationPrefsAsync([(second, true), (first, true)]));
        await Desk.Until(() => Pinned().SequenceEqual([second, first]));
        Assert.True(await desk.Session.SendConversationPrefsAsync([(first, true), (second, true)]));
        await Desk.Until(() => Pinned().SequenceEqual([first, second]));
    }

    [Fact]
    public async Task UpdateCheckFindsTheReleaseAndTheVerifierRefusesItsPackage()
    {
        // No sign-in needed: the update check goes over plain HTTP, and Loopback rewrites the
        // update host to the local server.
        await using var desk = await Desk.StartAsync();
        desk.Server.Options.ReleaseVersion = "9.1.0";
        var downloader = new UpdateDownloader(desk.Http);
        // With 1.0.0 installed and 9.1.0 released, the planner's verdict is to prompt for the
        // update.
        var plan = UpdatePlanner.Plan(await downloader.FetchAsync(), new AppVersion(1, 0, 0), null, Environment.OSVersion.Version.Build);
        Assert.Equal((UpdateVerdict.Prompt, "9.1.0"), (plan.Verdict, plan.Release?.Version));
        // Downloading the package must fail verification with BadSignature, and the failure is
        // raised as an exception instead of a file being handed over.
        var refused = await Assert.ThrowsAsync<UpdateException>(() => downloader.DownloadAsync(plan.Release!, Path.Combine(desk.Root, "update")));
        Assert.Equal(UpdateVerifyResult.BadSignature, refused.Verify);
    }
}
