/*
 * Checks the client/server wire format in both directions. A frame from ClientFrame.Send is parsed
 * as JSON and its fields are checked. A receipt built from that frame's own idempotency key is
 * then fed to ServerEventParser, to show that the caller's id comes back as RequestId. Text that
 * isn't JSON makes Parse return null rather than throw.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Tests;

// 协议：客户端发出的 send 帧与服务器回执的往返。
public class ProtocolTests
{
    [Fact]
    public void SendFrameRoundTripsThroughServerReceipt()
    {
        // The third argument ends up as idempotency_key, which the later RequestId check proves.
        // deliver comes out true even though this call doesn't pass it.
        var frame = JsonNode.Parse(ClientFrame.Send("agent_a", "你好", "u-42", attachments: ["att_1"]))!.AsObject();
        Assert.Equal("send", (string?)frame["type"]);
        Assert.Equal("agent_a", (string?)frame["agent_id"]);
        Assert.Equal("你好", (string?)frame["text"]);
        Assert.True((bool?)frame["deliver"]);
        Assert.Equal("att_1", (string?)frame["attachments"]![0]);

        // 服务器按收到的 idempotency_key 回 accepted，客户端解析出的请求 id 要对得上。
        var receipt = new JsonObject
        {
            ["type"] = "accepted",
            ["agent_id"] = frame["agent_id"]!.GetValue<string>(),
            ["id"] = frame["idempotency_key"]!.GetValue<string>(),
            ["run_id"] = "r1",
            ["seq"] = 7,
        };
        // The ! assumes a well-formed receipt. Run id and seq are also checked, so the parser must
        // carry every field of the accepted frame, not just the id.
        var parsed = ServerEventParser.Parse(receipt.ToJsonString())!;
        Assert.Equal("accepted", parsed.Type);
        Assert.Equal("u-42", parsed.RequestId);
        Assert.Equal("agent_a", parsed.AgentId);
        Assert.Equal("r1", parsed.RunId);
        Assert.Equal(7, parsed.Sequence);
    }

    [Fact]
    public void MalformedFrameIsDropped()
    {
        Assert.Null(ServerEventParser.Parse("{not json"));
    }
}
