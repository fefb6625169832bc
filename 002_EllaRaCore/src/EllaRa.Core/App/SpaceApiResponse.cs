using System.Text.Json.Nodes;

namespace EllaRa.Core.App;

/// <summary>经 socket 转发的协作空间接口回音：是否成功、HTTP 状态、数据体和错误文案。</summary>
public sealed record SpaceApiResponse(bool Ok, int Status, JsonNode? Data, string? Error)
{
    // 没发出去 / 超时 / 不支持时由本地合成的失败回音。
    public static SpaceApiResponse Fail(string error, int status) => new(false, status, null, error);
}
