/*
 * Settles question cards in place by replacing each matching message's Text with the re-serialized
 * card. A message matches when its id equals questionId, or starts with questionId:: as the later
 * cards built from one frame do. Returns true if any message was rewritten.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// 问题卡的结算：单一真相在消息文本（卡序列化），接到的带 Id 结果行按 id 落到
/// 对应卡上；找不到原卡时不重复插入第二张。
public static class QuestionCards
{
    public static bool Settle(List<ChatMessage> messages, string questionId, QuestionStatus status, IReadOnlyList<string>? answers = null)
    {
        if (string.IsNullOrEmpty(questionId)) return false;
        var prefix = questionId + "::";
        var updated = false;
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.Id != questionId && !(m.Id?.StartsWith(prefix, StringComparison.Ordinal) ?? false)) continue;
            if (m.Style != ChatMessageStyle.Question || m.Question is not { } q) continue;
            // Explicit answers go only to the exactly matching card. Its siblings get null, so
            // WithStatus keeps their own answers.
            var explicitAnswers = m.Id == questionId ? answers : null;
            var changed = q.Status != status || (explicitAnswers is not null && !explicitAnswers.SequenceEqual(q.Answers, StringComparer.Ordinal));
            if (!changed) continue;
            // A card that is already settled is rewritten only when explicit answers are given.
            // Without them, the first settlement stands.
            if (q.Status != QuestionStatus.Pending && explicitAnswers is null) continue;
            messages[i].Text = q.WithStatus(status, explicitAnswers).ToJson();
            updated = true;
        }

        return updated;
    }

    public static bool Settle(List<ChatMessage> messages, string questionId, string status)
        => Settle(messages, questionId, QuestionCard.ParseStatus(status));
}
