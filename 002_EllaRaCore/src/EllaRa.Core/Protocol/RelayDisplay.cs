/*
 * Pure helpers for relay status: Normalize keeps only the seven known states and maps the rest to
 * null, while Failed and Waiting classify a state, and "replied" falls in neither group.
 */
namespace EllaRa.Core.Protocol;

// 把消息中转的状态和重试信息收成可判定、可测试的纯助手。
public sealed record RelayRetry(int Attempts, int Max, long NextMs, bool Resendable);

public static class RelayStates
{
    // 只接受已知状态，未知值返回 null。
    public static string? Normalize(string? state) => state switch
    {
        "queued" or "failed" or "denied" or "delivered" or "replied"
            or "timeout" or "busy_expired" => state,
        _ => null,
    };

    public static bool Failed(string? state) => state is "failed" or "timeout" or "busy_expired" or "denied";

    public static bool Waiting(string? state) => state is "queued" or "delivered";
}
