/*
 * Tests that ChatReducer folds parsed server events into one agent's message list. Each test
 * builds an event from raw JSON through ServerEventParser. It passes the event to
 * ChatReducer.Apply with agent id "a" and a mutable list. It then checks the resulting texts, the
 * streaming flag and the attachments, or the SessionEffect that Apply returns.
 */
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Tests;

// 聊天归并：history → accepted → delta → final 串成正确的对话记录。
public class ChatReducerTests
{
    /// <summary>
    /// If the parser returns null, the test throws with the JSON itself as the message, so a bad
    /// fixture shows up in the failure.
    /// </summary>
    static ServerEvent Event(string json) => ServerEventParser.Parse(json) ?? throw new InvalidOperationException(json);

    [Fact]
    public void HistoryThenStreamedTurnSettlesIntoTranscript()
    {
        var messages = new List<ChatMessage>();
        ChatReducer.Apply(Event("""
            {"type":"history","agent_id":"a","messages":[
              {"id":"m1","role":"user","text":"早","timestamp":1767225600000,"idempotency_key":"u-1"},
              {"id":"m2","role":"assistant","text":"早上好","timestamp":1767225601000,"run_id":"r0"}]}
            """), "a", messages);
        Assert.Equal(["早", "早上好"], messages.Select(m => m.Text));

        var local = ChatMessage.User("讲个笑话", [], null);
        // The accepted frame below echoes local.Id as its id. The final four-text assertion
        // expects run r1 to join this row, not a second copy of it.
        local.IdempotencyKey = local.Id;
        messages.Add(local);
        ChatReducer.Apply(Event($$"""{"type":"accepted","agent_id":"a","id":"{{local.Id}}","run_id":"r1","seq":1}"""), "a", messages);
        ChatReducer.Apply(Event("""{"type":"delta","agent_id":"a","run_id":"r1","text":"从前"}"""), "a", messages);
        ChatReducer.Apply(Event("""{"type":"delta","agent_id":"a","run_id":"r1","text":"有座山"}"""), "a", messages);
        // Single shows that both deltas ("从前" + "有座山") went into one assistant row for r1, not one
        // row each.
        var streaming = messages.Single(m => m.RunId == "r1" && m.Role == MessageRole.Assistant);
        Assert.True(streaming.IsStreaming);
        Assert.Equal("从前有座山", streaming.Text);

        // The final text replaces the streamed text, adding the full stop, and ends streaming on
        // that same row.
        ChatReducer.Apply(Event("""{"type":"final","agent_id":"a","run_id":"r1","text":"从前有座山。","terminal_reason":"completed","message_id":"m4","timestamp":1767225605000}"""), "a", messages);
        var reply = messages.Single(m => m.RunId == "r1" && m.Role == MessageRole.Assistant);
        Assert.False(reply.IsStreaming);
        Assert.Equal("从前有座山。", reply.Text);
        Assert.Equal(["早", "早上好", "讲个笑话", "从前有座山。"], messages.Select(m => m.Text));
    }

    [Fact]
    public void FinalCarryingAFileShowsTheBubbleAndTheFileTile()
    {
        var messages = new List<ChatMessage>();
        var text = "报表好了\n\n<ixtetor_attachment>\nname: 报表.txt\npath: /tmp/报表.txt\nbytes: 12\ntype: text/plain\n\nname: 内容里的一行\n</ixtetor_attachment>";
        ChatReducer.Apply(Event(new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "final", ["agent_id"] = "a", ["run_id"] = "r1", ["text"] = text, ["terminal_reason"] = "completed",
        }.ToJsonString()), "a", messages);
        // The attachment block is cut from the bubble text. Single means the second "name:" line
        // after the blank line adds no second attachment.
        var reply = Assert.Single(messages);
        Assert.Equal("报表好了", reply.Text);
        Assert.Equal("报表.txt", Assert.Single(reply.Attachments).Name);
    }

    [Fact]
    public void HistoryTimeWithoutAZoneIsTheServersShanghaiTime()
    {
        var history = Event("""{"type":"history","agent_id":"a","messages":[{"id":"m1","role":"user","text":"早","created_at":"2026-01-01 08:00:00"}]}""");
        // A zoneless 08:00 is read as UTC+8, so 08:00 minus eight hours gives 00:00Z.
        Assert.Equal(DateTimeOffset.Parse("2026-01-01T00:00:00Z"), Assert.Single(history.Messages).Timestamp);
    }

    [Fact]
    public void UnauthorizedForcesSignOut()
    {
        // An unauthorized frame yields ForceSignOut even with an empty message list.
        Assert.Equal(SessionEffect.ForceSignOut, ChatReducer.Apply(Event("""{"type":"unauthorized"}"""), "a", []));
    }
}
