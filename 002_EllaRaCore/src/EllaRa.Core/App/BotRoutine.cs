namespace EllaRa.Core.App;

/// <summary>Bot 模板里自带的一条定时任务：名字、cron 表达式和一句说明。</summary>
public sealed record BotRoutine(string Name, string Cron, string Description);
