using System.Text.RegularExpressions;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.Client;

/// <summary>
///     Decides what an install must do, before anything is downloaded or written.
/// </summary>
/// <remarks>
///     The decision is made on sizes alone: a file whose size already differs from the
///     manifest must be replaced, and only a file whose size matches is hashed. That keeps a
///     full update pass over a large install down to the few files that genuinely changed.
///     <para>
///         A size match that the hash disputes is not guessed at here: the file is reported
///         as needing a replace, which is the same work the launcher would do for it.
///     </para>
/// </remarks>
public sealed partial class InstallPlanner
{
    private readonly ILogger<InstallPlanner> _logger;

    public InstallPlanner(ILogger<InstallPlanner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     The group the game runs from, in the form every caller needs: the contract
    ///     already proved there is one, every path is safe to join, and every hash and size
    ///     is well formed.
    /// </summary>
    /// <exception cref="LauncherException">
    ///     The manifest has no program group, the group is not owned, a path in it is not
    ///     allowed, a path names the same file twice, or a hash or size is malformed.
    /// </exception>
    public static FileGroup ProgramGroup(ClientManifest manifest)
    {
        var group = manifest.Group(GroupIds.Program)
                    ?? throw Bad("The client manifest has no program files.");

        // A manifest whose program group carried any other policy would install files the
        // protection contract forbids, in a folder named like the game.
        if (group.Policy != GroupPolicies.Owned)
        {
            // The comparison is ordinal and case-sensitive, so any spelling other than exactly
            // 'owned' is rejected.
            throw Bad($"The program group has policy '{group.Policy}', expected 'owned'.");
        }

        // The syntax is re-derived rather than trusted from the manifest's validation: this
        // is the input a tampered or re-served manifest reaches first, and the rule has one
        // definition in GamePaths.
        var sane = new HashSet<string>(GamePaths.PathComparer);
        foreach (var file in group.Files)
        {
            if (!GamePaths.TryResolveSyntax("C:\\g", file.Path, out _, out var reason))
            {
                throw Bad($"The manifest path '{file.Path}' is not allowed ({reason}).");
            }

            // Two entries that PathComparer treats as equal would both be written to one file, so
            // the second is rejected.
            if (!sane.Add(file.Path))
            {
                throw Bad($"The manifest names '{file.Path}' twice.");
            }

            // Size zero is accepted for empty files; only a negative size is malformed.
            if (!Sha256Pattern().IsMatch(file.Sha256) || file.Size < 0)
            {
                throw Bad($"The manifest entry for '{file.Path}' has a malformed hash or size.");
            }
        }

        return group;
    }

    /// <summary>
    ///     Decides, for each file in the program group, whether it must be added, replaced
    ///     or can be kept, and which owned files left the manifest.
    /// </summary>
    /// <exception cref="LauncherException">
    ///     The manifest has no program group, or a path or hash in it is malformed.
    /// </exception>
    public async Task<InstallPlan> PlanAsync(string gameFolder,
        ClientManifest manifest,
        ClientReceipt? receipt,
        CancellationToken cancellationToken)
    {
        var group = ProgramGroup(manifest);

        var files = new List<PlannedFile>(group.Files.Count);
        foreach (var file in group.Files)
        {
            // Cancellation is checked between files, so a long run of hashing stops at the next
            // file.
            cancellationToken.ThrowIfCancellationRequested();
            files.Add(new PlannedFile(file,
                await DecideAsync(gameFolder, file, cancellationToken).ConfigureAwait(false)));
        }

        // A receipt owns what the previous manifests placed, and only that. A receipt path
        // that is not allowed is logged and never dropped: the receipt file is the only
        // thing between the drop loop and the whole disk.
        var drops = new List<string>();
        if (receipt is not null)
        {
            // Matching goes through PathComparer, so a receipt path equal to a manifest path under
            // that comparer is kept, not dropped.
            var keep = new HashSet<string>(group.Files.Select(f => f.Path), GamePaths.PathComparer);
            foreach (var owned in receipt.Files)
            {
                if (keep.Contains(owned.Path))
                {
                    continue;
                }

                // Receipt paths are checked against the real game folder, because these paths are
                // about to be deleted rather than written.
                if (!GamePaths.TryResolveSyntax(gameFolder, owned.Path, out _, out var reason))
                {
                    _logger.LogWarning("Receipt path {Path} is not allowed ({Reason}); it is not dropped",
                        owned.Path, reason);
                    continue;
                }

                drops.Add(owned.Path);
            }
        }

        var plan = new InstallPlan(files, drops);
        // The byte count is per distinct hash: two 10-byte files with one hash report 10 bytes.
        _logger.LogInformation(
            "Plan for {Folder}: {Add} add, {Replace} replace, {Keep} keep, {Drop} drop, {Bytes} bytes to download",
            gameFolder, files.Count(f => f.Action == PlanAction.Add),
            files.Count(f => f.Action == PlanAction.Replace), files.Count(f => f.Action == PlanAction.Keep),
            drops.Count, plan.DownloadBytes);
        return plan;
    }

    /// <summary>
    ///     The plan for one file.
    /// </summary>
    private async Task<PlanAction> DecideAsync(string gameFolder, ManifestFile file, CancellationToken cancellationToken)
    {
        string target;
        try
        {
            // Only a reparse point is turned into a files failure; any other UnsafePathException
            // leaves this method unchanged.
            target = GamePaths.Resolve(gameFolder, file.Path);
        }
        catch (UnsafePathException ex) when (ex.Reason == UnsafePathReason.ReparsePoint)
        {
            // The manifest asks for a place a race or a foreign agent already put a link; that
            // is a foreign or poisoned environment, not a syntax defect, so it is reported as a
            // files failure for that path.
            throw new LauncherException(FailureKind.Files, ex.Message, ex) {Path = file.Path};
        }

        var info = new FileInfo(target);
        // FileInfo.Exists is false for a directory, so a directory at the target also plans an
        // Add.
        if (!info.Exists)
        {
            return PlanAction.Add;
        }

        // A size that already differs settles it without reading the file: replace it.
        if (info.Length != file.Size)
        {
            return PlanAction.Replace;
        }

        try
        {
            var hash = await FileOps.HashFileAsync(target, cancellationToken).ConfigureAwait(false);
            // The manifest side is already lowercase, so ignoring case keeps a file whose hash
            // text comes back in either case.
            return string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)
                ? PlanAction.Keep
                : PlanAction.Replace;
        }
        // A file that vanished between the size check and the hash, or is locked against
        // reading, is unusable as it stands: replace it the way a differing hash would.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogInformation(ex, "Cannot read {Path}; it will be replaced", file.Path);
            return PlanAction.Replace;
        }
    }

    /// <summary>
    ///     A manifest that breaks its own contract, so nothing about it is trusted.
    /// </summary>
    private static LauncherException Bad(string message)
    {
        return new LauncherException(FailureKind.Integrity, message);
    }

    /// <summary>
    /// Only lowercase hex passes, 64 digits for the 32 bytes of a SHA-256, so every hash after
    /// ProgramGroup is lowercase and the ordinal grouping in InstallPlan.Objects never splits one
    /// content into two requests.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();
}
