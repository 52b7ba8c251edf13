namespace DalvaFen.Core.Client;

/// <summary>What a check of the game folder found, and the files it found changed.</summary>
public sealed record ClientCheckResult(ClientCheckStatus Status, IReadOnlyList<string> ProblemPaths)
{
    public bool IsUpToDate => Status == ClientCheckStatus.UpToDate;
}

/// <summary>
/// Compares a game folder with its receipt: the quick check by size and time, the verify by hash;
/// a receipt for another files id is Outdated.
/// </summary>
public sealed class ClientChecker(ReceiptStore receipts, ILogger<ClientChecker> logger)
{
    public Task<ClientCheckResult> QuickCheckAsync(string folder, string? filesId, CancellationToken cancellationToken) =>
        CheckAsync(folder, filesId, hash: false, cancellationToken);

    public Task<ClientCheckResult> VerifyAsync(string folder, string? filesId, CancellationToken cancellationToken) =>
        CheckAsync(folder, filesId, hash: true, cancellationToken);

    private async Task<ClientCheckResult> CheckAsync(string folder, string? filesId, bool hash, CancellationToken cancellationToken)
    {
        var receipt = receipts.Load(folder);
        if (receipt is null)
        {
            return new ClientCheckResult(ClientCheckStatus.NoReceipt, []);
        }

        var problems = new List<string>();
        foreach (var file in receipt.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await MatchesAsync(folder, file, hash, cancellationToken).ConfigureAwait(false))
            {
                problems.Add(file.Path);
            }
        }

        if (problems.Count > 0)
        {
            logger.LogInformation("{Count} files in {Folder} differ from the receipt", problems.Count, folder);
            return new ClientCheckResult(ClientCheckStatus.Changed, problems);
        }

        return new ClientCheckResult(filesId is not null && receipt.FilesId == filesId
            ? ClientCheckStatus.UpToDate
            : ClientCheckStatus.Outdated, []);
    }

    private static async Task<bool> MatchesAsync(string folder, ReceiptFile file, bool hash, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(GamePaths.Resolve(folder, file.Path));
            if (!info.Exists || info.Length != file.Size)
            {
                return false;
            }

            return hash
                ? await FileOps.HashFileAsync(info.FullName, cancellationToken).ConfigureAwait(false) == file.Sha256
                : info.LastWriteTimeUtc.ToFileTimeUtc() == file.LastWriteFileTimeUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UnsafePathException)
        {
            return false;
        }
    }
}
