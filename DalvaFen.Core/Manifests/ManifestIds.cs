using System.Security.Cryptography;
using System.Text;

namespace DalvaFen.Core.Manifests;

/// <summary>
/// The ids the launcher keys installs and kits by: a hash of a group's contents, so equal content
/// gives an equal id and any changed file a new one.
/// </summary>
public static class ManifestIds
{
    public static string FilesId(ClientManifest manifest) => IdOf(manifest.Group(GroupIds.Program));

    /// <summary>Hex digits only, so the id is always a safe folder name.</summary>
    public static string KitId(ClientManifest manifest) => IdOf(manifest.Group(GroupIds.Kit));

    private static string IdOf(FileGroup? group)
    {
        var text = new StringBuilder();
        foreach (var file in (group?.Files ?? []).OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            text.Append(file.Path).Append('\n').Append(file.Sha256).Append('\n').Append(file.Size).Append('\n');
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..32];
    }
}
