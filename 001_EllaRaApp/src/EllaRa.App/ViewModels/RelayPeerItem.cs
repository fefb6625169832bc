namespace EllaRa.App.ViewModels;

/// <summary>中继列表里的一个对端：显示名、头像和打开它的命令。</summary>
public sealed record RelayPeerItem(
    string AgentId,
    string DisplayName,
    Uri? AvatarUrl,
    RelayCommand OpenCommand);
