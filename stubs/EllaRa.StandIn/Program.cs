// 假服务器（stand-in）：真 EllaRa 服务器的替身，只供测试和本机联调，不是产品代码。
// 本文件：命令行入口。第一行输出实际监听地址（listening http://127.0.0.1:端口），其余日志写到 stderr。
//
//   dotnet run --project stubs/EllaRa.StandIn -- --port 0 --account alice:secret123 [--workspace 目录]
//
// 选项：--port N（0 = 任一空闲端口）、--account 用户名:密码（可重复）、--workspace 目录、
//       --invite 码:公司名（可重复）、--notice 标题:正文（可重复）、--release 版本号（更新源里的最新版）、
//       --first-token-delay-ms N、--step-delay-ms N、--quiet。

using System.Globalization;

namespace EllaRa.StandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var port = 0;
        var quiet = false;
        var options = new StandInOptions();
        var accounts = new List<(string User, string Password)>();
        var invites = new List<(string Code, string Company)>();
        var notices = new List<(string Title, string Body)>();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} 后面缺少值");
            switch (args[i])
            {
                case "--port": port = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--workspace": options.WorkspaceFolder = Path.GetFullPath(Next()); break;
                case "--account":
                    var pair = Next().Split(':', 2);
                    if (pair.Length != 2) throw new ArgumentException("--account 的格式是 用户名:密码");
                    accounts.Add((pair[0], pair[1]));
                    break;
                case "--invite":
                    var invite = Next().Split(':', 2);
                    invites.Add((invite[0], invite.Length > 1 ? invite[1] : "示例公司"));
                    break;
                case "--notice":
                    var notice = Next().Split(':', 2);
                    notices.Add((notice[0], notice.Length > 1 ? notice[1] : ""));
                    break;
                case "--release": options.ReleaseVersion = Next(); break;
                case "--first-token-delay-ms": options.FirstTokenDelay = TimeSpan.FromMilliseconds(double.Parse(Next(), CultureInfo.InvariantCulture)); break;
                case "--step-delay-ms": options.StepDelay = TimeSpan.FromMilliseconds(double.Parse(Next(), CultureInfo.InvariantCulture)); break;
                case "--quiet": quiet = true; break;
                case "-h" or "--help":
                    Console.WriteLine("EllaRa.StandIn --port N [--account user:pass]... [--workspace DIR] [--invite code:company]... [--notice title:body]... [--release 1.2.3] [--quiet]");
                    return 0;
                default:
                    Console.Error.WriteLine($"不认识的参数：{args[i]}");
                    return 2;
            }
        }

        Action<string> log = quiet ? _ => { } : line => Console.Error.WriteLine($"[stand-in {DateTime.Now:HH:mm:ss.fff}] {line}");
        await using var server = await StandInServer.StartAsync(port, null, log, options);
        foreach (var (user, password) in accounts) server.AddAccount(user, password);
        foreach (var (code, company) in invites) server.AddInvite(code, company);
        foreach (var (title, body) in notices) server.AddNotice(title, body);
        Console.WriteLine($"listening {server.BaseAddress.GetLeftPart(UriPartial.Authority)}");
        Console.Out.Flush();

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        // kill PID（SIGTERM）先被宿主接走、只停下服务器，ProcessExit 不会来：服务器一停这里也收尾。
        server.Stopping.Register(() => stop.TrySetResult());
        await stop.Task;
        return 0;
    }
}
