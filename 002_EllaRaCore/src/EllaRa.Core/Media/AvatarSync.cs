using System.Buffers.Binary;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Media;

/// <summary>
/// Uploads and deletes Bot avatar images.
/// </summary>
public interface IAvatarSync
{
    /// <summary>Uploads one avatar image, returning its URL.</summary>
    Task<string> UploadAsync(string agentId, byte[] bytes, string bearer, CancellationToken cancellationToken);

    /// <summary>Deletes the avatar.</summary>
    Task<string?> DeleteAsync(string agentId, string bearer, CancellationToken cancellationToken);
}

/// <summary>
/// Fetches avatar images and returns their bytes.
/// </summary>
public interface IAvatarDownloader
{
    /// <summary>GET one avatar object, returning its bytes.</summary>
    Task<byte[]> GetAsync(Uri url, string bearer, CancellationToken cancellationToken);
}
