namespace DalvaFen.Core.SelfUpdate;

using DalvaFen.Core.Manifests;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

/// <summary>
/// A package the feed offers, rejected because it is not the one the signed manifest names.
/// </summary>
public sealed class PackageCheckException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PackageCheckException"/> class.
    /// </summary>
    /// <param name="message">What differs between the file and the manifest.</param>
    public PackageCheckException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The one check a package has to pass before Velopack keeps it: size and SHA-256 against
/// what the signed manifest names.
/// </summary>
public static class PackageCheck
{
    /// <summary>
    /// Checks a package the source has just downloaded and deletes it again when it fails.
    /// </summary>
    /// <param name="path">The downloaded file.</param>
    /// <param name="expected">What the signed manifest names.</param>
    /// <param name="cancellationToken">A stop for the length of the hash.</param>
    /// <exception cref="PackageCheckException">The file differs, and it has been removed.</exception>
    public static async Task VerifyOrDeleteAsync(string path, PackageRef expected, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(expected);

        string? mismatch;
        try
        {
            // Any failure, including cancellation, deletes the file before rethrowing.
            mismatch = await FindMismatchAsync(path, expected, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A file that cannot even be hashed is not one Velopack should keep either.
            DeleteQuietly(path);
            throw;
        }

        if (mismatch is null)
        {
            return;
        }

        DeleteQuietly(path);
        throw new PackageCheckException(
            $"Package '{Path.GetFileName(path)}' failed the signed-manifest check: {mismatch}.");
    }

    /// <summary>
    /// Checks a package that is already on disk and deletes it when it fails.
    /// </summary>
    /// <param name="path">The file already on disk.</param>
    /// <param name="expected">What the signed manifest names.</param>
    /// <param name="cancellationToken">A stop for the length of the hash.</param>
    /// <exception cref="PackageCheckException">The file differs, and it has been removed.</exception>
    public static async Task VerifyStoredAsync(string path, PackageRef expected, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(expected);

        // Unlike VerifyOrDeleteAsync, a failure while hashing leaves the file in place. Only an
        // actual mismatch deletes it.
        string? mismatch = await FindMismatchAsync(path, expected, cancellationToken).ConfigureAwait(false);
        if (mismatch is null)
        {
            return;
        }

        DeleteQuietly(path);
        throw new PackageCheckException(
            $"Package '{Path.GetFileName(path)}' failed the signed-manifest check: {mismatch}.");
    }

    /// <summary>
    /// What, if anything, differs the file at <paramref name="path"/> from <paramref name="expected"/>.
    /// </summary>
    /// <returns><c>null</c> when the file matches the manifest; otherwise a sentence naming the
    /// difference.</returns>
    public static async Task<string?> FindMismatchAsync(
        string path,
        PackageRef expected,
        CancellationToken cancellationToken)
    {
        FileInfo file = new(path);
        if (!file.Exists)
        {
            return "the file does not exist";
        }

        // The size is compared first, so a wrong-size file is rejected without being read.
        if (file.Length != expected.Size)
        {
            return $"size {file.Length} instead of {expected.Size}";
        }

        // FileShare.Read keeps other writers out while the hash is taken.
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        // The result is 64 lowercase hex characters. The comparison below ignores case, so
        // manifest hex in either case matches.
        string actual = Convert.ToHexStringLower(hash);

        // The size is read again after hashing, so a file that changed since the first size
        // check fails here.
        if (stream.Length != expected.Size)
        {
            return $"size {stream.Length} instead of {expected.Size}";
        }

        return string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : $"SHA-256 {actual} instead of {expected.Sha256}";
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // The read-only attribute is cleared so it does not block the delete.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The caller reports the check, not the cleanup.
        }
    }
}

/// <summary>
/// What the signed manifest says about the build being offered: the version of the launcher
/// file and the package to download for it.
/// </summary>
/// <param name="Version">The launcher file version named by the signed manifest.</param>
/// <param name="Package">The package named by the same manifest.</param>
public sealed record ExpectedPackage(LauncherVersion Version, PackageRef Package)
{
    /// <summary>
    /// Why <paramref name="asset"/> is not the build this manifest names and may be installed,
    /// or <c>null</c> when it is.
    /// </summary>
    /// <param name="asset">The full package the feed offers, or <c>null</c> when it offers none.</param>
    /// <remarks>
    /// Three things are pinned. <b>Version</b>: the manifest's size and SHA-256 do not say under
    /// which version a package is kept. <b>Name</b>: a package is never kept under a name that
    /// does not match the manifest. <b>Type</b>: only full packages are accepted.
    /// </remarks>
    public string? FindMismatch(VelopackAsset? asset)
    {
        if (asset is null)
        {
            // A null asset means the feed offered nothing newer, and that also counts as a
            // mismatch.
            return $"the feed offers nothing newer than the running version, the manifest names {this.Version}";
        }

        // Type is checked first, so a delta package never reaches the version comparison.
        if (asset.Type != VelopackAssetType.Full)
        {
            return $"the offered package is a {asset.Type} package, only full packages are accepted";
        }

        // The version is compared by parsing its string form into LauncherVersion. A missing or
        // unparsable version counts as a mismatch.
        if (asset.Version is null
            || !LauncherVersion.TryParse(asset.Version.ToString(), out LauncherVersion? offered)
            || !offered.Equals(this.Version))
        {
            return $"the feed offers {asset.Version}, the manifest names {this.Version}";
        }

        // Ordinal comparison: the file name must match the manifest exactly, case included.
        if (!string.Equals(asset.FileName, this.Package.Name, StringComparison.Ordinal))
        {
            return $"the feed names '{asset.FileName}', the manifest names '{this.Package.Name}'";
        }

        return null;
    }
}

/// <summary>
/// Velopack's web source with checks on both ends: the feed is stripped of delta packages,
/// and a package is downloaded only when it is the build the signed manifest names and kept
/// only when its size and SHA-256 match what that manifest names.
/// </summary>
/// <remarks>
/// The update feed is not a signed artifact — the manifest is — so the downloaded file is
/// hashed with SHA-256 against the manifest once the download has finished.
/// </remarks>
public sealed class ManifestCheckedWebSource : SimpleWebSource
{
    private readonly ExpectedPackage? expected;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManifestCheckedWebSource"/> class, bound
    /// to the package the signed manifest names.
    /// </summary>
    /// <param name="feedUri">The folder the feed and the packages are served from.</param>
    /// <param name="expected">What the signed manifest names.</param>
    /// <param name="downloader">The downloader to use, or <c>null</c> for Velopack's default.</param>
    public ManifestCheckedWebSource(Uri feedUri, ExpectedPackage expected, IFileDownloader? downloader = null)
        : base(feedUri, downloader)
    {
        this.expected = expected;
    }

    /// <inheritdoc/>
    public override async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        VelopackAssetFeed feed = await base.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease)
            .ConfigureAwait(false);

        // Deltas are removed from the feed so Velopack can only pick full packages, the only type
        // FindMismatch accepts.
        feed.Assets = [.. feed.Assets.Where(a => a.Type != VelopackAssetType.Delta)];
        return feed;
    }

    /// <inheritdoc/>
    public override async Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int>? progress,
        CancellationToken cancelToken)
    {
        ArgumentNullException.ThrowIfNull(releaseEntry);
        ArgumentException.ThrowIfNullOrWhiteSpace(localFile);

        // Checked before any byte is downloaded. With no expected package, every download is
        // refused.
        string? mismatch = this.expected is null ? "no package is expected for this attempt" : this.expected.FindMismatch(releaseEntry);
        if (mismatch is not null)
        {
            throw new PackageCheckException($"Refused to download '{releaseEntry.FileName}': {mismatch}.");
        }

        try
        {
            await base.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A partial file from a failed or cancelled download is removed before rethrowing.
            TryDelete(localFile);
            throw;
        }

        // expected cannot be null here, because a null expected made mismatch non-null and threw
        // above.
        await PackageCheck.VerifyOrDeleteAsync(localFile, this.expected!.Package, cancelToken).ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best-effort: the caller reports the download problem, not the cleanup problem.
        }
    }
}

/// <summary>
/// The launcher's updater over the Velopack seam: decides from the running version against the
/// signed launcher manifest, downloads only the package that manifest names, and applies it.
/// </summary>
public sealed class VelopackSelfUpdater(IVelopackGateway gateway, Microsoft.Extensions.Logging.ILogger<VelopackSelfUpdater> logger) : ISelfUpdater
{
    public bool IsInstalled => gateway.IsInstalled;

    public string RunningVersion => gateway.CurrentVersion;

    public UpdateDecision Decide(LauncherManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!LauncherVersion.TryParse(this.RunningVersion, out LauncherVersion? running)
            || !LauncherVersion.TryParse(manifest.Version, out LauncherVersion? target)
            || !LauncherVersion.TryParse(manifest.MinimumVersion, out LauncherVersion? minimum))
        {
            return new UpdateDecision(UpdateKind.Invalid, false, null,
                $"versions '{this.RunningVersion}', '{manifest.Version}' and '{manifest.MinimumVersion}' do not all parse");
        }

        if (running.CompareTo(minimum) < 0)
        {
            return new UpdateDecision(UpdateKind.Required, true, target, $"{running} is below the minimum {minimum}");
        }

        return running.CompareTo(target) < 0
            ? new UpdateDecision(UpdateKind.Optional, true, target, null)
            : new UpdateDecision(UpdateKind.None, false, target, null);
    }

    public async Task<SelfUpdateResult> DownloadAsync(LauncherManifest manifest, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!this.IsInstalled)
        {
            return new SelfUpdateResult(SelfUpdateStatus.NotInstalled, "This launcher was not installed by Velopack.");
        }

        if (!LauncherVersion.TryParse(manifest.Version, out LauncherVersion? version))
        {
            return new SelfUpdateResult(SelfUpdateStatus.InvalidManifest, $"'{manifest.Version}' is not a launcher version.");
        }

        ExpectedPackage expected = new(version, manifest.FullPackage);
        try
        {
            UpdateInfo? update = await gateway.CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
            string? mismatch = expected.FindMismatch(update?.TargetFullRelease);
            if (mismatch is not null)
            {
                return new SelfUpdateResult(SelfUpdateStatus.FeedMismatch, mismatch);
            }

            await gateway.DownloadAsync(update!, expected, p => progress?.Report(p), cancellationToken).ConfigureAwait(false);
            return new SelfUpdateResult(SelfUpdateStatus.Downloaded, null);
        }
        catch (PackageCheckException e)
        {
            return new SelfUpdateResult(SelfUpdateStatus.PackageCheckFailed, e.Message);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "The launcher update could not be downloaded");
            return new SelfUpdateResult(SelfUpdateStatus.Failed, e.Message);
        }
    }

    public async Task<SelfUpdateResult> ApplyAndRestartAsync(LauncherManifest manifest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!this.IsInstalled)
        {
            return new SelfUpdateResult(SelfUpdateStatus.NotInstalled, "This launcher was not installed by Velopack.");
        }

        VelopackAsset? staged = gateway.PendingRestart;
        if (staged is null)
        {
            return new SelfUpdateResult(SelfUpdateStatus.NothingToApply, "No update is staged.");
        }

        try
        {
            await PackageCheck.VerifyStoredAsync(gateway.LocalPackagePath(staged), manifest.FullPackage, cancellationToken).ConfigureAwait(false);
        }
        catch (PackageCheckException e)
        {
            return new SelfUpdateResult(SelfUpdateStatus.PackageCheckFailed, e.Message);
        }

        gateway.ApplyAndRestart(staged);
        return new SelfUpdateResult(SelfUpdateStatus.Applying, null);
    }
}
