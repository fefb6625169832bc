/*
 * Builds a full client for tests, wired like the app's startup, but with HTTP and WebSocket
 * traffic sent to a StandInServer on this machine. StartAsync creates the snapshot store, local
 * host service, consent gate and ClientSession. Passing back an earlier Desk's server, root and
 * key lets a new Desk share that account data and decrypt its snapshots, which is how the restart,
 * second-device and second-account tests are built. Call SignInAsync after StartAsync before
 * anything that needs a live connection. DisposeAsync closes only the session and the HttpClient;
 * the server and the temporary root are left as they are.
 */
using System.Security.Cryptography;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.StandIn;

namespace EllaRa.Core.Tests;

// 测试用的一台“桌面”：和 App.OnStartup 一样拼出 ClientSession，只是把 app.example 接到本机的替身服务器上。
sealed class Desk : IAsyncDisposable
{
    /// <summary>
    /// Account that StartAsync registers when it creates its own server; SignInAsync uses it by
    /// default.
    /// </summary>
    public const string User = "alice";
    public const string Password = "secret-pass-1";

    /// <summary>
    /// Runs once before any Desk member is first used, so AppPaths points at the test profile
    /// before any store or session is built.
    /// </summary>
    static Desk() => AppPaths.Initialize(AppProfile.Test("core-tests"));

    public required StandInServer Server { get; init; }
    public required string Root { get; init; }
    public required byte[] Key { get; init; }
    public required HttpClient Http { get; init; }
    public required AuthClient Auth { get; init; }
    public required LocalHandsState Hands { get; init; }
    public required LocalConsentGate Consent { get; init; }
    public required ClientSession Session { get; init; }
    /// <summary>
    /// Only meaningful after SignInAsync has waited for a non-empty roster.
    /// </summary>
    public string AgentId => Session.Agents[0].Id;

    public static async Task<Desk> StartAsync(StandInServer? server = null, string? root = null, byte[]? key = null)
    {
        // With no server given, a fresh one is started, and the default account is created with
        // the two agents whose display names the roster test expects.
        if (server is null)
        {
            server = await StandInServer.StartAsync();
            server.AddAccount(User, Password, "助手", "写手");
        }
        // A given root is reused as-is, so a restarted Desk finds the earlier Desk's snapshots and
        // work folder.
        root ??= Directory.CreateTempSubdirectory("ellara-desk-").FullName;
        // A new random key can't read snapshots written under another key, so restart tests must
        // pass the first Desk's Key back in.
        key ??= RandomNumberGenerator.GetBytes(AesGcmProtector.KeyBytes);
        var http = new HttpClient(new Loopback(server.BaseAddress));
        // Snapshots live under root/snapshots and are encrypted with this Desk's key.
        var store = new SnapshotStore(new AesGcmProtector(key), Path.Combine(root, "snapshots"));
        // The work folder is created under root; CreateDirectory simply returns the folder when a
        // reused root already has it.
        var hands = new LocalHandsState(root, Directory.CreateDirectory(Path.Combine(root, "work")).FullName);
        // Tools start enabled; tests switch them off through Consent.ToolsEnabled.
        var consent = new LocalConsentGate(new InMemoryToolPreference { ToolsEnabled = true }, null);
        var localHost = new LocalHostService(hands, null, null, consent, null);
        var sockets = new LoopbackSockets(new ClientWebSocketFactory(16_065_536), server.SocketAddress);
        var session = new ClientSession(store, localHost, sockets, null, null, null,
            new ArchiveStore(store), new AttachmentsApi(http, new KeepImages(), 0), new PublicCatalogStore());
        return new Desk
        {
            Server = server, Root = root, Key = key, Http = http, Auth = new AuthClient(http),
            Hands = hands, Consent = consent, Session = session,
        };
    }

    /// <summary>登录并连上，等到 Ready、名册到了、hello_ok 的能力位也收下了（Ready 状态和 hello_ok 分两路到达）。</summary>
    public async Task<Desk> SignInAsync(string user = User, string password = Password)
    {
        // The login result carries the session that Start connects with; a wrong password throws
        // here instead.
        var login = await Auth.LoginAsync(user, password, "test-pc");
        Session.Start(login);
        // heartbeat_v1 is the capability checked to tell that hello_ok has been taken in, since
        // Ready alone can come first.
        await Until(() => Session.Phase == ConnectionPhase.Ready && Session.Agents.Count > 0 && Session.Supports("heartbeat_v1"));
        return this;
    }

    /// <summary>
    /// Polls every 20 ms for up to `seconds` (10 by default) and throws TimeoutException when the
    /// deadline passes. The condition is checked before any delay, so one that already holds
    /// returns at once. The deadline is only checked after a false result.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("条件没有在时限内成立");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Session.DisposeAsync();
        Http.Dispose();
    }

    // 把 https://app.example/...（和更新源 https://updates.example/...）改写到替身服务器的 http 地址。
    sealed class Loopback(Uri target) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the two known hosts are rewritten, and all other requests pass through
            // unchanged. Because PathAndQuery starts with '/', the new Uri keeps the request's
            // path and query and takes scheme, host and port from target.
            if (request.RequestUri is { Host: EllaRaApi.Host or "updates.example" } url)
                request.RequestUri = new Uri(target, url.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    // 把 wss://app.example/client 改写到替身服务器的 ws 地址；其余照旧交给真实的 ClientWebSocketFactory。
    sealed class LoopbackSockets(IClientSocketFactory inner, Uri target) : IClientSocketFactory
    {
        /// <summary>
        /// Each socket the session asks for wraps a fresh inner socket, so reconnects get new
        /// connections too.
        /// </summary>
        public IClientSocket Create() => new Redirected(inner.Create(), target);

        sealed class Redirected(IClientSocket socket, Uri target) : IClientSocket
        {
            /// <summary>
            /// Unlike Loopback, every connect is redirected, whatever host the session asked for;
            /// only the path and query of the requested URL are kept.
            /// </summary>
            public Task ConnectAsync(Uri url, CancellationToken cancellationToken) =>
                socket.ConnectAsync(new Uri(target, url.PathAndQuery), cancellationToken);
            public Task SendTextAsync(ReadOnlyMemory<byte> utf8, CancellationToken cancellationToken) =>
                socket.SendTextAsync(utf8, cancellationToken);
            public Task<string?> ReceiveTextAsync(CancellationToken cancellationToken) => socket.ReceiveTextAsync(cancellationToken);
            public Task CloseAsync(CancellationToken cancellationToken) => socket.CloseAsync(cancellationToken);
            public SocketClosed Closed => socket.Closed;
            public ValueTask DisposeAsync() => socket.DisposeAsync();
        }
    }

    // 图片原样上传（WPF 压缩器只在 Windows 上有）。
    sealed class KeepImages : IImageReducer
    {
        public DraftAttachment? Reduce(DraftAttachment item) => null;
    }
}
