using System.Text.Json;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Shell;

namespace DalvaFen.Core.Client;

/// <summary>One installed file as the receipt records it; the last write is a UTC file time.</summary>
public sealed record ReceiptFile(string Path, string Sha256, long Size, long LastWriteFileTimeUtc);

/// <summary>What the launcher installed in a game folder, written after the last file is in place.</summary>
public sealed record ClientReceipt(int Schema, string FilesId, int ClientBuild, long Sequence, IReadOnlyList<ReceiptFile> Files);

/// <summary>What to install where.</summary>
public sealed record InstallRequest(string GameFolder, ClientManifest Manifest, string FilesId);

/// <summary>Reads and writes a game folder's receipt in its meta folder, atomically.</summary>
public sealed class ReceiptStore(ILogger<ReceiptStore> logger)
{
    public const string FileName = "receipt.json";

    /// <summary>The receipt, or null when there is none or it cannot be read.</summary>
    public ClientReceipt? Load(string gameFolder)
    {
        var path = PathOf(gameFolder);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var receipt = JsonSerializer.Deserialize(File.ReadAllBytes(path), ClientReceiptJsonContext.Default.ClientReceipt);
            return receipt is { FilesId: not null, Files: not null } && receipt.Files.All(f => f?.Path is not null && f.Sha256 is not null)
                ? receipt
                : throw new JsonException("The receipt lacks its files.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "The receipt {Path} cannot be read; the folder counts as not installed", path);
            return null;
        }
    }

    public void Save(string gameFolder, ClientReceipt receipt)
    {
        var path = PathOf(gameFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(receipt, ClientReceiptJsonContext.Default.ClientReceipt));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static string PathOf(string gameFolder) => Path.Combine(LauncherPaths.GameMetaDirectory(gameFolder), FileName);
}
