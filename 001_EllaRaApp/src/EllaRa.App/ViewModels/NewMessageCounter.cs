using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 数「回到最新」小药丸上的新消息条数：每个视图（scope）记住已经见过的消息 id，
/// 再看到时只数第一次出现的那些。换了视图或 <see cref="Reset"/> 之后的第一眼只记底，不算新消息。
/// 自己发的消息不算。
/// </summary>
public sealed class NewMessageCounter
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private string? _scope;

    /// <summary>看一眼 <paramref name="scope"/> 当前的消息，返回其中第一次出现的、别人发来的条数。</summary>
    public int Observe(string scope, IEnumerable<ChatMessage> messages)
    {
        var baseline = !string.Equals(scope, _scope, StringComparison.Ordinal);
        if (baseline)
        {
            _scope = scope;
            _seen.Clear();
        }

        var added = 0;
        foreach (var message in messages)
        {
            if (string.IsNullOrEmpty(message.Id) || !_seen.Add(message.Id)) continue;
            if (!baseline && message.Role != MessageRole.User) added++;
        }
        return baseline ? 0 : added;
    }

    /// <summary>忘掉记下的底，下一次 <see cref="Observe"/> 重新记底。</summary>
    public void Reset()
    {
        _scope = null;
        _seen.Clear();
    }
}
