/*
 * Chooses how outgoing HTTP traffic treats the system proxy, and adds a test switch that makes
 * sockets and HTTP calls behave as if offline. SystemProxy.CreateHttpClient first checks whether
 * the system proxy is a loopback address that refuses connections, and goes direct if so; that
 * verdict is cached for the process in _bypass. Otherwise, when a proxy applies, it layers
 * OwnHostDirectProxy so the listed own hosts skip the proxy whenever a one-time background TCP
 * probe reaches them. TestOfflineSwitch checks its predicate before each connect, send or request,
 * and polls it during pending receives and requests so it can cancel them. UploadTestOverrides
 * reads two environment variables and falls back to SystemProxy when no proxy is set.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace EllaRa.Core.Net;

public static class SystemProxy
{
	private static readonly Uri ProbeUrl = new("https://api.vendor.example/");

    private static readonly TimeSpan ProbeBudget = TimeSpan.FromMilliseconds(400);

    private static readonly TimeSpan DirectBudget = TimeSpan.FromMilliseconds(1500);

    private static readonly string[] OwnHosts = ["api.vendor.example", "app.vendor.example"];

	/// <summary>
	/// Three states: -1 means not decided yet, 0 means the proxy is usable, and 1 means the
	/// loopback proxy is dead.
	/// </summary>
	private static int _bypass = -1;

	/// <summary>
	/// Lazy makes the port-443 TCP probe to the first own host run once per process on the thread
	/// pool, however many clients are built.
	/// </summary>
	private static readonly Lazy<Task<bool>> DirectProbe = new(() => Task.Run(() =>
	{
		var host = OwnHosts[0];
		var reachable = CanConnect(host, 443, DirectBudget);
		SocketTrace.Write(reachable
			? $"系统代理在，但 {host} 直连可达，本站 HTTP 改直连"
			: $"系统代理在，{host} 直连不通，本站 HTTP 照走代理");
		return reachable;
	}));

	public static string? For(Uri url)
	{
        var probe = new UriBuilder(url)
        {
            Scheme = url.Scheme == "wss" || url.Scheme == "https" ? "https" : "http",
        }.Uri;
		try
		{
            var picked = HttpClient.DefaultProxy?.GetProxy(probe);
            // A proxy answer equal to the destination itself means the destination is bypassed.
            return picked is null || picked == probe ? null : picked.Authority;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static bool LoopbackProxyIsDead()
	{
        var cached = Volatile.Read(in _bypass);
        if (cached >= 0)
            return cached == 1;
        var url = For(ProbeUrl);
        var dead = ShouldBypassLoopback(url, (host, port) => CanConnect(host, port, ProbeBudget));
		// If two threads race, the first written value wins, and both return the re-read value so
		// they agree.
		Interlocked.CompareExchange(ref _bypass, dead ? 1 : 0, -1);
		if (dead)
			SocketTrace.Write($"系统代理 {url} 走不通，HTTP 改直连");
        return Volatile.Read(in _bypass) == 1;
	}
    /// <summary>
    /// 判定核心，连接探测可注入
    /// </summary>
    public static bool ShouldBypassLoopback(string? proxyAuthority, Func<string, int, bool> canConnect)
	{
		if (string.IsNullOrWhiteSpace(proxyAuthority))
			return false;
		if (!TrySplit(proxyAuthority, out var host, out var port))
			return false;
		if (!IsLoopbackHost(host))
			return false;
		try
		{
			return !canConnect(host, port);
		}
		catch (Exception)
		{
			return true;
		}
	}

    public static bool ShouldPreferDirect(string? proxyAuthority, Func<bool> directReachable)
	{
		// True only when a proxy is set and the callback reports direct reach; a throwing callback
		// counts as unreachable.
		if (string.IsNullOrWhiteSpace(proxyAuthority))
			return false;
		try
		{
			return directReachable();
		}
		catch
		{
			return false;
		}
	}

    /// <summary>
    /// Returns the finished probe result, or waits up to DirectBudget plus 200 ms (1700 ms). A
    /// timeout or fault gives false without stopping the probe, so a later call can still see true.
    /// </summary>
    public static bool OwnHostReachableDirectly()
	{
		var probe = DirectProbe.Value;
		if (probe.IsCompletedSuccessfully)
			return probe.Result;
		try
		{
            return probe.Wait(DirectBudget + TimeSpan.FromMilliseconds(200)) && probe.Result;
		}
		catch
		{
			return false;
		}
	}

    public static HttpClient CreateHttpClient(TimeSpan timeout)
	{
		if (LoopbackProxyIsDead())
		{
            // Turns the proxy off explicitly, because the default handler would still route
            // through the dead proxy.
            var direct = new SocketsHttpHandler
            {
                UseProxy = false,
                Proxy = null,
            };
            return new HttpClient(direct, disposeHandler: true) { Timeout = timeout };
		}
        // With no proxy for the vendor API, the default handler is enough.
        if (For(ProbeUrl) is null)
            return new HttpClient { Timeout = timeout };
		// Starts the direct probe now, so it has usually finished by the first request.
		_ = DirectProbe.Value;
        var layered = new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = new OwnHostDirectProxy(
                HttpClient.DefaultProxy,
                OwnHosts,
                OwnHostReachableDirectly
            ),
        };
        return new HttpClient(layered, disposeHandler: true) { Timeout = timeout };
	}
	internal static bool TrySplit(string authority, out string host, out int port)
	{
		host = "";
		port = 0;
		if (authority.Length == 0)
			return false;
		if (authority[0] == '[')
		{
            var close = authority.IndexOf(']');
            if (close < 2 || close + 2 >= authority.Length || authority[close + 1] != ':')
                return false;
			host = authority.Substring(1, close - 1);
			return int.TryParse(authority.Substring(close + 2), out port) && port is > 0 and <= 65535;
		}
        var colon = authority.LastIndexOf(':');
        if (colon <= 0 || colon == authority.Length - 1)
            return false;
        host = authority.Substring(0, colon);
		return int.TryParse(authority.Substring(colon + 1), out port)
			&& port is > 0 and <= 65535;
	}
	internal static bool IsLoopbackHost(string host)
	{
		if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
			return true;
		return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
	}
	/// <summary>
	/// Blocks the caller until the connect succeeds or the budget's cancellation fires; a timeout
	/// or any other error gives false.
	/// </summary>
	internal static bool CanConnect(string host, int port, TimeSpan budget)
	{
		try
		{
			using var tcp = new TcpClient();
			using var bound = new CancellationTokenSource(budget);
			tcp.ConnectAsync(host, port, bound.Token).AsTask().GetAwaiter().GetResult();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}

/// <summary>
/// Wraps an inner proxy: own hosts go direct when the callback allows it, everything else defers to
/// the inner proxy, and with no inner proxy every host is bypassed.
/// </summary>
public sealed class OwnHostDirectProxy : IWebProxy
{
    private readonly IWebProxy? _inner;
    private readonly IReadOnlyList<string> _ownHosts;
    private readonly Func<bool> _directReachable;

	public OwnHostDirectProxy(IWebProxy? inner, IReadOnlyList<string> ownHosts, Func<bool> directReachable)
	{
		_inner = inner;
		_ownHosts = ownHosts;
		_directReachable = directReachable;
	}
    public ICredentials? Credentials
    {
        get { return _inner?.Credentials; }
        set
        {
            if (_inner is not null)
                _inner.Credentials = value;
        }
    }
    public Uri? GetProxy(Uri destination)
    {
        if (GoesDirect(destination))
            return null;
        return _inner?.GetProxy(destination);
    }
	public bool IsBypassed(Uri host)
	{
        if (GoesDirect(host))
			return true;
        return _inner?.IsBypassed(host) ?? true;
	}
	private bool GoesDirect(Uri uri)
	{
		var own = false;
		foreach (var h in _ownHosts)
		{
			if (string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase))
			{
				own = true;
				break;
			}
		}
        // The callback runs only for own hosts, so other requests never wait on the probe; the
        // match is exact and case-insensitive, so subdomains do not match.
        return own && _directReachable();
    }
}

public sealed class TestOfflineSwitch
{
    public const string Variable = "ELLARA_TEST_OFFLINE_FILE";

    public const string Reason = "测试断网开关";

    private const string OfflineMessage = "测试断网开关：当作没网";

    private readonly Func<bool> _isOffline;

    public TestOfflineSwitch(Func<bool> isOffline, TimeSpan? poll = null)
	{
		_isOffline = isOffline;
        Poll = poll ?? TimeSpan.FromMilliseconds(500);
	}

	public bool IsOffline => _isOffline();
	internal TimeSpan Poll { get; }
	/// <summary>
	/// The switch exists only when the variable names a non-blank path; it reads as offline while
	/// that file exists, checked on each call, so creating or deleting the file toggles it at
	/// runtime.
	/// </summary>
	public static TestOfflineSwitch? FromEnvironment(Func<string, string?> read)
	{
		var path = read(Variable)?.Trim();
		return string.IsNullOrEmpty(path)
			? null
			: new TestOfflineSwitch(() => File.Exists(path!));
	}
	public IClientSocketFactory Wrap(IClientSocketFactory inner) => new GatedFactory(inner, this);
	public HttpMessageHandler Wrap(HttpMessageHandler inner) => new GatedHandler(this)
	{
		InnerHandler = inner,
	};

	/// <summary>
	/// Polls every Poll until stop; when offline it cancels cut once and returns, and it swallows
	/// cancellation and disposal so awaiting it never throws.
	/// </summary>
	internal async Task WatchAsync(CancellationTokenSource cut, CancellationToken stop)
	{
		try
		{
			while (!stop.IsCancellationRequested)
			{
				if (IsOffline)
				{
					cut.Cancel();
					return;
				}
				await Task.Delay(Poll, stop).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
        }
	}
	internal static HttpRequestException OfflineError() => new(OfflineMessage, null);

	private sealed class GatedFactory(IClientSocketFactory inner, TestOfflineSwitch gate) : IClientSocketFactory
	{
		public IClientSocket Create() => new GatedSocket(inner.Create(), gate);
	}
	private sealed class GatedSocket(IClientSocket inner, TestOfflineSwitch gate) : IClientSocket
	{
		/// <summary>
		/// Set once a receive is cut by the gate; after that, sends throw, receives return null and
		/// CloseAsync skips the inner socket.
		/// </summary>
		private SocketClosed? _closed;
		public SocketClosed? Closed => _closed ?? inner.Closed;
		public Task ConnectAsync(Uri url, CancellationToken cancellationToken)
		{
			if (gate.IsOffline)
				throw new System.Net.WebSockets.WebSocketException(
					System.Net.WebSockets.WebSocketError.Faulted, OfflineMessage);
			return inner.ConnectAsync(url, cancellationToken);
		}
		public Task SendTextAsync(ReadOnlyMemory<byte> utf8, CancellationToken cancellationToken)
		{
			if (_closed is not null || gate.IsOffline)
				throw new System.Net.WebSockets.WebSocketException(
					System.Net.WebSockets.WebSocketError.ConnectionClosedPrematurely, OfflineMessage);
			return inner.SendTextAsync(utf8, cancellationToken);
		}
		public async Task<string?> ReceiveTextAsync(CancellationToken cancellationToken)
		{
			if (_closed is not null)
				return null;
			// The linked token fires when either the caller cancels or the watcher sees offline.
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			using var done = new CancellationTokenSource();
			var watch = gate.WatchAsync(linked, done.Token);
			object? deferred = null;
			string? result = null;
			try
			{
				try
				{
					result = await inner.ReceiveTextAsync(linked.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					// 调用方没取消，只会是断网护栏在动，所以撞见此处一律记作断网
					// 并且写进 Closed
					_closed = new SocketClosed(null, Reason);
					result = null;
				}
			}
			catch (Exception ex)
			{
				// Other exceptions are held until the watcher is stopped and awaited, then
				// rethrown with their original stack via ExceptionDispatchInfo.
				deferred = ex;
			}
			// Stopping and awaiting the watcher ensures no poll loop outlives the call.
			done.Cancel();
			await watch.ConfigureAwait(false);
			if (deferred is not null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)deferred).Throw();
			return result;
		}
		public Task CloseAsync(CancellationToken cancellationToken) =>
			_closed is not null ? Task.CompletedTask : inner.CloseAsync(cancellationToken);
		public ValueTask DisposeAsync() => inner.DisposeAsync();
	}

	/// <summary>
	/// Reports offline as HttpRequestException, both before sending and when the watcher cuts a
	/// request mid-flight; a cancellation from the caller's own token is left as it is.
	/// </summary>
	private sealed class GatedHandler(TestOfflineSwitch gate) : DelegatingHandler
	{
		protected override async Task<HttpResponseMessage> SendAsync(
			HttpRequestMessage request, CancellationToken cancellationToken)
		{
			if (gate.IsOffline)
				throw TestOfflineSwitch.OfflineError();
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			using var done = new CancellationTokenSource();
			var watch = gate.WatchAsync(linked, done.Token);
			object? deferred = null;
			HttpResponseMessage? result = null;
			try
			{
				try
				{
					result = await base.SendAsync(request, linked.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
					&& linked.IsCancellationRequested)
				{
					throw TestOfflineSwitch.OfflineError();
				}
			}
            catch (Exception ex)
			{
				deferred = ex;
			}
			done.Cancel();
			await watch.ConfigureAwait(false);
			if (deferred is not null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)deferred).Throw();
			return result!;
		}
	}
}

public sealed record UploadTestOverrides(Uri? Proxy, int KilobytesPerSecond)
{
    public const string ProxyVariable = "ELLARA_TEST_UPLOAD_PROXY";

    public const string RateVariable = "ELLARA_TEST_UPLOAD_KBPS";

	/// <summary>
	/// One kilobyte is 1024 bytes, so 64 gives 65536.
	/// </summary>
	public int BytesPerSecond => KilobytesPerSecond * 1024;

	public static UploadTestOverrides? FromEnvironment(Func<string, string?> read)
	{
		Uri? proxy = null;
		var rawProxy = read(ProxyVariable)?.Trim();
		if (!string.IsNullOrEmpty(rawProxy)
			&& Uri.TryCreate(
				rawProxy.Contains("://", StringComparison.Ordinal) ? rawProxy : "http://" + rawProxy,
				UriKind.Absolute, out var parsed)
			&& (parsed.Scheme == "http" || parsed.Scheme == "https")
			&& !string.IsNullOrEmpty(parsed.Host))
		{
			proxy = parsed;
		}
		var rawRate = read(RateVariable)?.Trim();
		// A missing, unparsable or non-positive rate becomes 0, which Describe shows as unlimited.
		var rate = int.TryParse(rawRate, out var kbps) && kbps > 0 ? kbps : 0;
		// Returns null when neither variable yields a value, so callers can treat null as no
		// overrides.
		return proxy is not null || rate > 0 ? new UploadTestOverrides(proxy, rate) : null;
	}
	public string Describe() =>
		$"测试上传开关生效：代理={Proxy?.ToString() ?? "未设（照正式路径）"}，限速={(KilobytesPerSecond > 0 ? KilobytesPerSecond + " KB/s" : "不限")}";
	public HttpClient CreateHttpClient(TimeSpan timeout)
	{
		if (Proxy is not null)
		{
			var handler = new SocketsHttpHandler
			{
				UseProxy = true,
				Proxy = new WebProxy(Proxy) { BypassProxyOnLocal = false },
			};
			return new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
		}
		// A rate on its own does not change the client here.
		return SystemProxy.CreateHttpClient(timeout);
	}
}
