namespace EllaRa.Core.App;

/// <summary>Notice shown when the account may not use a Bot.</summary>
public static class AgentForbiddenCopy
{
    /// <summary>
    /// Shown when the account may not use a Bot.
    /// </summary>
    public const string Notice = "没有权限使用这个 Bot";
}

/// <summary>Confirmation copy for deleting a group chat.</summary>
public static class GroupDeleteCopy
{
    public const string Title = "删除这个群聊？";
    public const string Body = "删除后这个群聊和里面的记录会从你的所有设备上移除，群里的 Agent 不受影响。";
    public const string Confirm = "删除群聊";
}

/// <summary>Settings page keys.</summary>
public static class SettingsPage
{
    /// <summary>
    /// Page keys are identifiers, not display text, so each value must stay distinct from the
    /// others.
    /// </summary>
    public const string General = "general";
    public const string Notifications = "notifications";
    public const string ThisPc = "thispc";
    public const string Credentials = "credentials";
    public const string Usage = "usage";
    public const string Update = "update";
}

/// <summary>Sidebar toast copy.</summary>
public static class SidebarCopy
{
    public const string CopiedConversationId = "已复制对话 ID";
    public const string CopiedAgentId = "已复制 Bot ID";
}

/// <summary>Confirmation copy for signing out.</summary>
public static class SignOutCopy
{
    public const string Title = "退出当前账号？";
    public const string Body = "清除这台设备上的登录凭据，不影响服务器上的对话。";
    public const string Confirm = "退出登录";
    /// <summary>
    /// Sign-out carries its own cancel text beside its confirm.
    /// </summary>
    public const string Cancel = "取消";
}
