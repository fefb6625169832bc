using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EllaRa.App.ViewModels;

/// 凭据卡对外接的几件事——全是回调，卡对整个产品一无所知：
/// OpenBrowser 打开系统浏览器、Opened 报告用户点过授权、Save 把结果交回中心、
/// Dismiss 发取消。收成一个值，接线处只传这一样。
public sealed record CapabilityCardHooks(
    Func<string, bool>? OpenBrowser = null,
    Func<string, Task<bool>>? Opened = null,
    Func<string, IReadOnlyDictionary<string, string>, Task<bool>>? Save = null,
    Action<string>? Dismiss = null)
{
    /// 无回调的壳件（还没接线时的装配）。
    public static readonly CapabilityCardHooks None = new();
}
