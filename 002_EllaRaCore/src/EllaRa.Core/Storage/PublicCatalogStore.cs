using System.IO.Compression;
using System.Text.Json;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Storage;

/// <summary>
/// Loads and saves the signed-in user's cached public catalog.
/// </summary>
public interface IPublicCatalogStore
{
    /// <summary>
    /// Null means there is no usable cached snapshot.
    /// </summary>
    PublicCatalogSnapshot? Load();

    void Save(PublicCatalogSnapshot snapshot);
}
