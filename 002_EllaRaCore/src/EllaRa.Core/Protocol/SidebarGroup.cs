namespace EllaRa.Core.Protocol;

/// <summary>用户自建的侧栏分组（会话文件夹）：id、名字、排序位和创建时间（毫秒）。</summary>
public sealed record SidebarGroup(string GroupId, string Name, int SortOrder, long CreatedMs);
