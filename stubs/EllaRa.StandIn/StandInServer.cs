// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：可在进程内启动的服务器对象（xunit 测试直接引用本项目，StartAsync(0) 拿一个空闲端口），
// 以及测试要用的钩子：开账号、发令牌、让客户端在本机执行工具（local.request）、掐断连接、强制下线、
// 推任意帧、查看服务器端的聊天记录。监听 127.0.0.1，纯 http/ws；对外宣称的地址仍是 app.example。

using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace EllaRa.StandIn;

/// <summary>开好的账号：id、用户名、它名下智能体的 id（按创建顺序）。</summary>
public sealed record StandInAccount(long Id, string Username, IReadOnlyList<string> AgentIds);

/// <summary>直接发给测试的设备令牌（跳过登录接口）。</summary>
public sealed record StandInToken(string Token, string DeviceId);

public sealed class StandInServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly Hub _hub;
    readonly StandInState _state;

    StandInServer(WebApplication app, Hub hub, StandInState state, Uri baseAddress)
    {
        _app = app;
        _hub = hub;
        _state = state;
        BaseAddress = baseAddress;
    }

    /// <summary>实际监听的地址，例如 http://127.0.0.1:54321/。</summary>
    public Uri BaseAddress { get; }

    /// <summary>WebSocket 的实际地址 ws://127.0.0.1:port/client。</summary>
    public Uri SocketAddress => new($"ws://{BaseAddress.Authority}/client");

    public StandInOptions Options => _state.Options;

    /// <summary>服务器开始停下时触发（进程收到 SIGTERM / Ctrl+C 时，宿主先走这里）。</summary>
    public CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

    /// <summary>在 127.0.0.1 上启动；port=0 取任一空闲端口。</summary>
    public static async Task<StandInServer> StartAsync(int port = 0, string? workspaceFolder = null,
        Action<string>? log = null, StandInOptions? options = null)
    {
        options ??= new StandInOptions();
        if (workspaceFolder is not null) options.WorkspaceFolder = Path.GetFullPath(workspaceFolder);
        var state = new StandInState(options);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port);
            kestrel.Limits.MaxRequestBodySize = 256L * 1024 * 1024;
        });
        builder.Services.AddSingleton(state);
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = 256L * 1024 * 1024);
        var app = builder.Build();
        var hub = new Hub(state, log ?? (_ => { }));
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });
        var stopping = app.Lifetime.ApplicationStopping;
        async Task Client(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            await hub.RunAsync(await ctx.WebSockets.AcceptWebSocketAsync(), stopping);
        }
        app.Map("/client", Client);   // 路由不区分末尾斜杠：/client/ 也到这里
        RestEndpoints.Map(app, hub);
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInServer(app, hub, state, new Uri(bound.TrimEnd('/') + "/"));
    }

    // ---- 账号与令牌 --------------------------------------------------------------

    /// <summary>开一个账号；不给智能体名字时配一个“助手”。</summary>
    public StandInAccount AddAccount(string username, string password, params string[] agentNames)
    {
        lock (_state.Gate)
        {
            if (_state.Accounts.ContainsKey(username)) throw new InvalidOperationException($"账号 {username} 已存在");
            var account = _state.CreateAccount(username, password);
            foreach (var name in agentNames.Length == 0 ? ["助手"] : agentNames) _state.CreateAgent(account, name);
            return new StandInAccount(account.Id, account.Username, account.Agents.Select(a => a.Id).ToList());
        }
    }

    public string AddAgent(string username, string name, string? id = null)
    {
        lock (_state.Gate) return _state.CreateAgent(Account(username), name, id).Id;
    }

    /// <summary>不走登录接口直接发一枚设备令牌（测试用快照启动会话时用）。</summary>
    public StandInToken IssueToken(string username, string? deviceId = null, string deviceName = "test-device")
    {
        lock (_state.Gate)
        {
            var row = _state.IssueToken(Account(username), deviceId ?? _state.NewId("dev"), deviceName);
            return new StandInToken(row.Token, row.DeviceId);
        }
    }

    /// <summary>作废这个账号的全部令牌，在线连接收到 unauthorized 并以 4003 关闭。返回踢掉的连接数。</summary>
    public int SignOut(string username, string message = "登录已失效，请重新登录")
    {
        Account account;
        lock (_state.Gate)
        {
            account = Account(username);
            _state.RevokeTokens(account.Id);
        }
        return _hub.Kick(account, message);
    }

    public void AddInvite(string code, string company)
    {
        lock (_state.Gate) _state.Invites[code] = company;
    }

    public long AddNotice(string title, string body)
    {
        lock (_state.Gate)
        {
            var id = _state.Notices.Count + 1L;
            _state.Notices.Add(new JsonObject
            {
                ["id"] = id, ["title"] = title, ["body"] = body, ["level"] = "info", ["created_at"] = J.NowMs,
            });
            return id;
        }
    }

    // ---- 智能体向用户提问、要凭据 ------------------------------------------------------

    /// <summary>让智能体问用户一个选择题（question_card）；返回问题 id。用户的 question_answer 由智能体答一句 echo。</summary>
    public string AskQuestion(string username, string agentId, string prompt, params string[] options)
    {
        Account account;
        lock (_state.Gate) account = Account(username);
        return _hub.AskQuestion(account, agentId, prompt, options);
    }

    /// <summary>让智能体向用户要某个能力的凭据（kind=credential 的卡片消息）；返回卡片的 request_id。</summary>
    public string AskCredential(string username, string agentId, string capabilityKey)
    {
        Account account;
        lock (_state.Gate) account = Account(username);
        return _hub.AskCredential(account, agentId, capabilityKey);
    }

    // ---- 本机工具请求 --------------------------------------------------------------

    /// <summary>
    /// 让服务器向该账号的在线客户端发一条 local.request（如 files.read、exec.run），等它的 local.result。
    /// 没有在线连接时抛 InvalidOperationException，超时抛 TimeoutException。
    /// </summary>
    public Task<LocalResult> RequestLocalAsync(string username, string method, JsonObject? parameters = null,
        string? agentId = null, string? deviceId = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        _hub.RequestLocalAsync(username, method, parameters, agentId, deviceId, timeout ?? TimeSpan.FromSeconds(30), cancellationToken);

    /// <summary>收到过的全部 local.result（按到达顺序）。</summary>
    public IReadOnlyList<LocalResult> LocalResults => _hub.LocalResults;

    // ---- 连接 --------------------------------------------------------------------

    /// <summary>硬断连接（不发关闭帧），模拟掉线；客户端应带 event_cursor 重连。返回断掉的连接数。</summary>
    public int DropConnections(string? username = null) => _hub.Drop(username);

    public int ConnectionCount(string? username = null) => _hub.Count(username);

    public async Task WaitForConnectionAsync(string username, int count = 1, TimeSpan? timeout = null)
    {
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
        while (_hub.Count(username) < count)
            await Task.Delay(20, cts.Token);
    }

    /// <summary>客户端发来的帧（最近 2000 条），可按 type 过滤。</summary>
    public IReadOnlyList<JsonObject> ReceivedFrames(string? type = null) =>
        _hub.Received.Select(r => r.Frame).Where(f => type is null || J.S(f["type"]) == type).ToList();

    /// <summary>推一条任意帧给该账号；durable=true 时编 event_seq 进日志（重连会补发）。</summary>
    public void Push(string username, JsonObject frame, bool durable = true)
    {
        Account account;
        lock (_state.Gate) account = Account(username);
        if (durable) _hub.Publish(account, (JsonObject)frame.DeepClone());
        else _hub.Broadcast(account, (JsonObject)frame.DeepClone());
    }

    // ---- 查看服务器端状态 ------------------------------------------------------------

    public IReadOnlyList<JsonObject> History(string username, string agentId)
    {
        lock (_state.Gate)
            return Account(username).ChatOf(agentId).Rows.Select(r => (JsonObject)r.DeepClone()).ToList();
    }

    public IReadOnlyList<JsonObject> GroupHistory(string username, string groupId)
    {
        lock (_state.Gate)
            return Account(username).Group(groupId)?.Rows.Select(r => (JsonObject)r.DeepClone()).ToList() ?? [];
    }

    public IReadOnlyList<JsonObject> Agents(string username)
    {
        lock (_state.Gate) return Account(username).Agents.Select(a => a.ToJson(_state)).ToList();
    }

    public IReadOnlyList<JsonObject> Groups(string username)
    {
        lock (_state.Gate)
        {
            var account = Account(username);
            return account.Groups.Select(g => g.ToJson(account)).ToList();
        }
    }

    public long EventSeq(string username)
    {
        lock (_state.Gate) return Account(username).EventSeq;
    }

    Account Account(string username) =>
        _state.Accounts.GetValueOrDefault(username) ?? throw new InvalidOperationException($"没有账号 {username}");

    public async ValueTask DisposeAsync()
    {
        _hub.Drop(null);
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
