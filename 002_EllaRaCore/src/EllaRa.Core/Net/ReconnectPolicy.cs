namespace EllaRa.Core.Net;

/// <summary>
/// WebSocket 掉线后的重连节奏：从 500 ms 起指数退避，封顶 30 s，采用全幅抖动。
///
/// 只做数值计算，不碰网络，便于测试：
/// <list type="bullet">
/// <item><see cref="Ceiling(int)"/> 是不带抖动的上限，结果确定。</item>
/// <item><see cref="Delay(int,double)"/> 代入这一轮的 sample 后给出实际等待时间，结果确定。</item>
/// </list>
/// </summary>
public sealed record ReconnectPolicy
{
    /// <summary>起步值。第 0 次掉线（attempt=0）的等待落在这个值往下 <see cref="Jitter"/> 的范围内。</summary>
    public TimeSpan Base { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>上限。指数翻倍到这里就不再增长。</summary>
    public TimeSpan Cap { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>抖动占比。0.5 表示实际等待落在 0.5×上限到 1×上限之间。</summary>
    public double Jitter { get; init; } = 1.0;

    /// <summary>第 <paramref name="attempt"/> 次掉线之后的理论等待（不带抖动）。</summary>
    public TimeSpan Ceiling(int attempt)
    {
        // 指数翻倍很快就会溢出，所以先把指数限定在 0–30。
        var exponent = Math.Clamp(attempt, 0, 30);
        var grown = Base.TotalMilliseconds * Math.Pow(2, exponent);
        return TimeSpan.FromMilliseconds(Math.Min(grown, Cap.TotalMilliseconds));
    }

    /// <summary>
    /// 算出一次重连的等待时间。<paramref name="sample"/> ∈ [0,1]，决定这一次落在抖动范围里的哪个位置。
    ///
    /// 抖动范围是 [1-j, 1]×<see cref="Ceiling"/>；sample=1 时正好是不带抖动的上限。
    /// 按默认配置，第 0 次的等待在 0–500 ms 之间；之后每次掉线翻一倍，封顶 30 s。
    /// 这样各客户端的重试时间会错开，<paramref name="attempt"/> 再大也只会停在 <see cref="Cap"/>。
    /// </summary>
    public TimeSpan Delay(int attempt, double sample)
    {
        var ceiling = Ceiling(attempt).TotalMilliseconds;
        var j = Math.Clamp(Jitter, 0, 1);
        var factor = 1 - j + (j * Math.Clamp(sample, 0, 1));
        return TimeSpan.FromMilliseconds(Math.Max(0, ceiling * factor));
    }

    /// <summary>生产环境用的版本：sample 取随机值。</summary>
    public TimeSpan Delay(int attempt) => Delay(attempt, Random.Shared.NextDouble());

    /// <summary>默认配置：500 ms 起步，30 s 封顶，全幅抖动。</summary>
    public static readonly ReconnectPolicy Default = new()
    {
        Base = TimeSpan.FromMilliseconds(500),
        Cap = TimeSpan.FromSeconds(30),
        Jitter = 1.0
    };
}
