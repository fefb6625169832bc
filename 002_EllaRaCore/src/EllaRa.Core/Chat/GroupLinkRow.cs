/*
 * Holds a cross-group link record parsed from a JSON payload; Parse validates and normalizes the
 * fields, and Display derives the bubble text from them.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;
using Json = EllaRa.Core.Protocol.Json;

namespace EllaRa.Core.Chat;

/// <summary>
/// 跨群互链气泡（MULTI_GROUP_CHAT_PLAN §8.1）：manager 跨群消息在发出群留一条
/// ixtetor_kind=group_link 的只读引用，气泡展示"已发消息到「群名」"，点击跳转 —— 不
/// 复述正文（NO-RELAY 铁律）。整条气泡可点，不在正文渲染里做成 markdown 链接。
///
/// 编码约定（服务端发出时填，本端只读）：group_id / group_name /
/// members（群内真人 userId 数组）/ text = manager 的一句说明。
/// </summary>
public sealed record GroupLinkRow(string GroupId, string GroupName, IReadOnlyList<string> Members, string Text)
{
    /// <summary>本地专属 id 前缀（MULTI_GROUP_CHAT_PLAN §8.1）。</summary>
    public static bool IsGroupLinkId(string id) =>
        id is not null && id.StartsWith("gl-", StringComparison.Ordinal);

    /// <summary>气泡展示文：说明缺省时兜底「已发消息到「群名」」（§8.3 客户端兜底）。</summary>
    public string Display
    {
        get
        {
            // Trimmed text wins; otherwise the group name fills the fallback, and a blank name
            // gives the generic wording.
            if (Text.Trim().Length > 0)
            {
                return Text.Trim();
            }
            return GroupName.Trim().Length > 0 ? $"已发消息到「{GroupName.Trim()}」" : "已发消息到群聊";
        }
    }

    public static GroupLinkRow? Parse(string json)
    {
        // Blank input or a non-object payload yields null rather than a partial row.
        if (string.IsNullOrWhiteSpace(json) || Json.Dictionary(json) is not JsonObject map)
        {
            return null;
        }
        // Both snake_case and camelCase keys are accepted; a missing or empty group id rejects the
        // whole record.
        var groupId = Json.String(map["group_id"] ?? map["groupId"]) ?? string.Empty;
        if (groupId.Length == 0)
        {
            return null;
        }
        var members = new List<string>();
        if (map["members"] is JsonArray array)
        {
            foreach (var node in array)
            {
                var item = Json.String(node)?.Trim();
                // Members are trimmed, blanks are dropped and duplicates are skipped by ordinal
                // comparison, keeping first-seen order; e.g. [" u1", "u1", ""] gives [u1].
                if (item is { Length: > 0 } && !members.Contains(item, StringComparer.Ordinal))
                {
                    members.Add(item);
                }
            }
        }
        return new GroupLinkRow(
            groupId,
            Json.String(map["group_name"] ?? map["groupName"]) ?? string.Empty,
            members,
            Json.String(map["text"]) ?? string.Empty);
    }
}
