namespace EllaRa.Core.Protocol;

/// <summary>One participant of a relay collaboration. Display prefers the trimmed <see cref="Name"/>
/// and falls back to <see cref="Id"/>.</summary>
public sealed record RelayPeer(string Id, string Name)
{
    public string Display => Name.Trim().Length == 0 ? Id : Name.Trim();
}
