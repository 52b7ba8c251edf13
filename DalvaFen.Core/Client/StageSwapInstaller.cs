/*
 * Installs game files by downloading content-addressed objects into a staging folder, copying each
 * into a temp file beside its live target, checking that copy's size and SHA-256, then moving it
 * over the target. InstallAsync wraps RunAsync and turns disk-full, unsafe-path and other I/O or
 * access errors into LauncherException. RunAsync fixes the order: check the folder, take the
 * folder lock, refuse while the game runs, load the receipt, plan, clear old temps, check space,
 * download, validate the staged .build.info, swap, drop removed files, save the receipt, delete
 * the stage. Because the receipt is saved only after every swap and drop, an interrupted run keeps
 * the old receipt and plans again. Checkpoint receives a step name after each stage, so tests can
 * halt between steps.
 */
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.Client;

/// <summary>
/// The client installer: plan, stage in a staging folder next to
/// <c>GardelinMeta\stage</c> beside <c>GAME\</c>,
/// swap into the real tree, drop removed files, write the receipt last, clean the
/// staging folder. Applies are staging -&gt; live, not patching in place.
/// A crash before the receipt leaves the old receipt, and the next run plans again.
/// </summary>
public sealed class StageSwapInstaller : IClientInstaller
{
    // Name of the staging folder under GardelinMeta.
    public const string StageFolderName = "stage";

    // Suffix of the temporary file next to each target while it is being swapped.
    public const string TempSuffix = ".gardelin-tmp";

    private readonly IObjectDownloader downloader;
    private readonly IGameProcessProbe processProbe;
    private readonly IDiskSpace diskSpace;
    private readonly InstallPlanner planner;
    /// <summary>
    /// The same store both loads the receipt that goes into planning and saves the new one at the
    /// end.
    /// </summary>
    private readonly ReceiptStore receiptStore;
    /// <summary>
    /// Supplies the retry window and delay used when a target file is locked during a swap or a
    /// drop.
    /// </summary>
    private readonly ClientInstallerOptions options;
    private readonly ILogger<StageSwapInstaller> logger;

    public StageSwapInstaller(
        IObjectDownloader downloader,
        IGameProcessProbe processProbe,
        IDiskSpace diskSpace,
        InstallPlanner planner,
        ReceiptStore receiptStore,
        ClientInstallerOptions options,
        ILogger<StageSwapInstaller> logger)
    {
        this.downloader = downloader;
        this.processProbe = processProbe;
        this.diskSpace = diskSpace;
        this.planner = planner;
        this.receiptStore = receiptStore;
        this.options = options;
        this.logger = logger;
    }

    // Fired after each named step. Tests use it to cut an
    // install off between steps, the way a power loss would.
    internal Action<string>? Checkpoint { get; init; }

    /// <summary>Path of the staging folder for a game folder.</summary>
    public static string StageDirectory(string gameFolder) => Path.Combine(
        LauncherPaths.GameMetaDirectory(gameFolder),
        StageFolderName);

    public async Task<InstallResult> InstallAsync(
        InstallRequest request,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The disk-full filter is tried first, so a full disk reports as Space rather than Files.
        // Cancellation and all other exceptions pass through unchanged.
        try
        {
            return await RunAsync(request, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException ex) when (FileOps.IsDiskFull(ex))
        {
            throw new LauncherException(FailureKind.Space, "The disk is full.", ex);
        }
        catch (UnsafePathException ex)
        {
            // The unsafe manifest path is copied onto the LauncherException so the caller can name
            // the file.
            throw new LauncherException(FailureKind.Files, ex.Message, ex) { Path = ex.ManifestPath };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(FailureKind.Files, ex.Message, ex);
        }
    }

    private async Task<InstallResult> RunAsync(
        InstallRequest request,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Every later path is built from this normalized string: lock, process probe, receipt,
        // plan and stage.
        var folder = GamePaths.NormalizeFolder(request.GameFolder);
        progress?.Report(new InstallProgress(InstallPhase.Checking, 0, 0, null, null));

        // Fail loudly if the manifest has no place for a program file.
        InstallPlanner.ProgramGroup(request.Manifest);
        // A null classification rejects the folder before the lock is taken or any file is
        // touched.
        if (GameFolderRules.Classify(folder) is null)
        {
            throw new LauncherException(
                FailureKind.Files,
                $"The folder '{folder}' holds files the launcher did not install.")
            { Path = folder };

        }

        // The using declaration holds the lock until RunAsync returns or throws, so it covers
        // download, swap, drops and the receipt write. Null means another holder owns it.
        using var folderLock = GameFolderLock.TryAcquire(folder);
        if (folderLock is null)
        {
            throw new LauncherException(
                FailureKind.Files,
                "Another launcher is working on this game folder.")
            { Path = folder };
        }

        // A running process keeps its files locked read-only; replacing them would fail in
        // the middle of the swap. Refuse before changing anything.
        EnsureNoGameRunning(folder);

        // The previous receipt and the manifest both go into planning. The plan's Objects, Files,
        // ToWrite, Drops and byte totals drive every later step.
        var receipt = this.receiptStore.Load(folder);
        var plan = await this.planner.PlanAsync(folder, request.Manifest, receipt, cancellationToken)
            .ConfigureAwait(false);
        Step("planned");

        var stage = StageDirectory(folder);

        // Leftovers of an interrupted earlier run are just stale bytes; remove them so the
        // free-space estimate is honest. Staged downloads are content-addressed and stay.
        RemoveLeftoverTemps(folder, plan);
        // Runs after the temp cleanup and before the stage folder is created or anything is
        // downloaded, so a drive that is too small fails without writing anything.
        EnsureFreeSpace(folder, stage, plan);

        // When the plan lists no objects, no stage folder is created and no download phase is
        // reported.
        if (plan.Objects.Count > 0)
        {
            Directory.CreateDirectory(stage);
            var totalDownload = plan.DownloadBytes;
            // Wraps each DownloadProgress into an InstallProgress with phase Downloading. It stays
            // null when the caller passed no progress, so the downloader also gets null.
            var forward = progress is null ? null : new ForwardProgress<DownloadProgress>(
                report => progress.Report(new InstallProgress(
                    InstallPhase.Downloading, report.BytesDone, report.BytesTotal, null, report)));
            progress?.Report(new InstallProgress(
                InstallPhase.Downloading, 0, totalDownload, null, null));
            await this.downloader.DownloadAsync(plan.Objects, stage, forward, cancellationToken)
                .ConfigureAwait(false);
        }

        Step("staged");

        // Checks the staged bytes before any live file is replaced. A .build.info that does not
        // name the manifest's build aborts with the tree untouched.
        await ValidateStagedBuildInfoAsync(stage, plan, request.Manifest.ClientBuild, cancellationToken)
            .ConfigureAwait(false);

        await SwapAsync(folder, stage, plan, progress, cancellationToken).ConfigureAwait(false);

        // Removed files are dropped only after every target is already in place: a game run
        // between two updates never finds a half new, half old tree.
        progress?.Report(new InstallProgress(InstallPhase.Finishing, 0, 0, null, null));
        // Cancellation is checked before each drop. A cancel partway through leaves some files
        // dropped and the old receipt in place, so the next run plans again.
        foreach (var path in plan.Drops)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await DropAsync(folder, path, cancellationToken).ConfigureAwait(false);
            Step("dropped:" + path);
        }

        // Built from the live files after swaps and drops, and before Save, so a size mismatch
        // throws while the old receipt stays on disk.
        var newReceipt = BuildReceipt(folder, request, plan);
        this.receiptStore.Save(folder, newReceipt);
        Step("committed");

        this.logger.LogInformation(
            "Receipt written for {Folder}, files id {FilesId}, build {Build}",
            folder,
            request.FilesId,
            request.Manifest.ClientBuild);

        // Only reached after the receipt is saved. Any earlier failure leaves the staged objects
        // for the next run, where EnsureFreeSpace counts them as already present.
        DeleteStage(stage);
        Step("cleaned");

        // For example, a plan with 3 Add files, 2 Replace files and 1 drop yields counts 3, 2 and
        // 1, plus the plan's DownloadBytes.
        return new InstallResult(
            newReceipt,
            plan.Files.Count(f => f.Action == PlanAction.Add),
            plan.Files.Count(f => f.Action == PlanAction.Replace),
            plan.Drops.Count,
            plan.DownloadBytes);
    }

    private void EnsureNoGameRunning(string folder)
    {
        // Any process found under the folder blocks the install; only a count of zero lets it
        // proceed.
        if (this.processProbe.FindProcessesUnder(folder).Count > 0)
        {
            throw new LauncherException(
                FailureKind.Files,
                "The game is running from this folder; close it first.")
            { Path = folder };
        }
    }

    /// <summary>
    /// need = bytes of objects not yet correctly staged + WriteBytes. Example: objects of 100 and
    /// 50 bytes, the 100-byte one already staged at the right length, WriteBytes 300: need = 50 +
    /// 300 = 350.
    /// </summary>
    private void EnsureFreeSpace(string folder, string stage, InstallPlan plan)
    {
        // The downloaded objects are still in the staging folder at this point, so the
        // on-disk sizes do not count twice; the swap adds one extra copy per replaced file.
        long downloadMissing = 0;
        foreach (var request in plan.Objects)
        {
            var staged = new FileInfo(Path.Combine(stage, request.Sha256));
            // A staged file of the wrong length counts in full as missing, even if it is partly
            // there.
            if (!staged.Exists || staged.Length != request.Size)
            {
                downloadMissing += request.Size;
            }
        }

        var need = downloadMissing + plan.WriteBytes;
        long free;
        try
        {
            free = this.diskSpace.GetAvailableFreeBytes(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Unknown filesystem or odd drive: skip the check rather than failing a run that
            // may well fit. The swap reports real disk-full all the same.
            this.logger.LogWarning(ex, "Cannot read free space for {Folder}; continuing without the space check", folder);
            // Skips the check without throwing.
            return;
        }

        if (free < need)
        {
            throw new LauncherException(
                FailureKind.Space,
                $"The install needs {need} bytes free on the game drive; {free} are free.")
            { Path = folder };

        }
    }

    /// <summary>
    /// Deletes any leftover "target + .gardelin-tmp" file for each planned file. The read-only flag
    /// is cleared first because File.Delete fails on read-only files.
    /// </summary>
    private void RemoveLeftoverTemps(string folder, InstallPlan plan)
    {
        foreach (var planned in plan.Files)
        {
            var temp = GamePaths.ResolveSyntax(folder, planned.File.Path) + TempSuffix;
            if (File.Exists(temp))
            {
                FileOps.ClearReadOnly(temp);
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Only the first .build.info entry in ToWrite is checked. If no .build.info is being written,
    /// the method returns without reading anything.
    /// </summary>
    private static async Task ValidateStagedBuildInfoAsync(
        string stage,
        InstallPlan plan,
        int clientBuild,
        CancellationToken cancellationToken)
    {
        var staged = plan.ToWrite.FirstOrDefault(f => GamePaths.IsBuildInfo(f.File.Path));
        if (staged is null)
        {
            return;
        }

        var acceptable = await BuildInfo.IsValidFileAsync(
                Path.Combine(stage, staged.File.Sha256),
                clientBuild,
                cancellationToken)
            .ConfigureAwait(false);
        if (!acceptable)
        {
            throw new LauncherException(
                FailureKind.Integrity,
                $"The new .build.info does not name build {clientBuild} as its one active build.")
            { Path = GamePaths.BuildInfoName };
        }
    }

    private async Task SwapAsync(
        string folder,
        string stage,
        InstallPlan plan,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Every other file gets key 0 and .build.info gets key 1, so .build.info is swapped last.
        // OrderBy is stable, so the other files keep their plan order.
        var ordered = plan.ToWrite
            .OrderBy(f => GamePaths.IsBuildInfo(f.File.Path) ? 1 : 0)
            .ToList();

        // Progress runs against WriteBytes. done grows by each file's manifest size only after its
        // move succeeds.
        var total = plan.WriteBytes;
        long done = 0;

        foreach (var planned in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = planned.File;
            progress?.Report(new InstallProgress(InstallPhase.Applying, done, total, file.Path, null));

            var target = GamePaths.Resolve(folder, file.Path);
            // Parent folders are created first so the reparse-point check can walk the complete
            // path to the target.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            GamePaths.EnsureNoReparsePointOnTheWay(folder, target, file.Path);

            var temp = target + TempSuffix;
            var staged = Path.Combine(stage, file.Sha256);
            // A staged object is found by its SHA-256 name. If it is absent, the swap stops with
            // an Integrity failure before this target is touched.
            if (!File.Exists(staged))
            {
                throw new LauncherException(
                    FailureKind.Integrity,
                    $"The staged object for '{file.Path}' is missing.")
                { Path = file.Path };
            }

            // Copies the staged object into the temp file and returns the hash and length of the
            // copied bytes. The hash is compared without regard to case.
            var (hash, length) = await FileOps.CopyHashedAsync(staged, temp, cancellationToken)
                .ConfigureAwait(false);
            if (length != file.Size || !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // On a mismatch the live target is left untouched. Only the temp file and the bad
                // staged object are removed.
                File.Delete(temp);
                // The staged copy is wrong; drop it so the next run downloads it again.
                File.Delete(staged);
                throw new LauncherException(
                    FailureKind.Integrity,
                    $"The staged object for '{file.Path}' does not match the manifest.")
                { Path = file.Path };
            }

            Step("temp:" + file.Path);

            // Overwrites the target in one move, after clearing its read-only flag. The move is
            // retried while the file is locked, for the window and delay set in options.
            await FileOps.RetryWhileLockedAsync(
                    () =>
                    {
                        FileOps.ClearReadOnly(target);
                        File.Move(temp, target, overwrite: true);
                    },
                    file.Path,
                    this.options.LockedFileRetryWindow,
                    this.options.LockedFileRetryDelay,
                    cancellationToken)
                .ConfigureAwait(false);

            done += file.Size;
            Step("swapped:" + file.Path);
        }

        progress?.Report(new InstallProgress(InstallPhase.Applying, done, total, null, null));
    }

    /// <summary>
    /// A path that fails to resolve safely is logged and skipped rather than aborting the install.
    /// A target that is already missing counts as dropped.
    /// </summary>
    private async Task DropAsync(string folder, string manifestPath, CancellationToken cancellationToken)
    {
        string target;
        try
        {
            target = GamePaths.Resolve(folder, manifestPath);
        }
        catch (UnsafePathException ex)
        {
            this.logger.LogWarning(ex, "Not dropping {Path}", manifestPath);
            return;
        }

        if (!File.Exists(target))
        {
            return;
        }

        await FileOps.RetryWhileLockedAsync(
                () =>
                {
                    FileOps.ClearReadOnly(target);
                    File.Delete(target);
                },
                manifestPath,
                this.options.LockedFileRetryWindow,
                this.options.LockedFileRetryDelay,
                cancellationToken)
            .ConfigureAwait(false);

        this.logger.LogInformation("Dropped {Path}", manifestPath);
    }

    /// <summary>
    /// Checks only that each planned file exists and has the planned size. It records the manifest
    /// hash, the length and the last write time as a UTC FILETIME, under receipt format 1.
    /// </summary>
    private static ClientReceipt BuildReceipt(string folder, InstallRequest request, InstallPlan plan)
    {
        var files = new List<ReceiptFile>(plan.Files.Count);

        foreach (var planned in plan.Files)
        {
            var info = new FileInfo(GamePaths.Resolve(folder, planned.File.Path));
            if (!info.Exists || info.Length != planned.File.Size)
            {
                throw new LauncherException(
                    FailureKind.Files,
                    $"'{planned.File.Path}' changed while it was being installed.")
                { Path = planned.File.Path };
            }

            files.Add(new ReceiptFile(
                planned.File.Path,
                planned.File.Sha256,
                info.Length,
                info.LastWriteTimeUtc.ToFileTimeUtc()));
        }

        return new ClientReceipt(
            1,
            request.FilesId,
            request.Manifest.ClientBuild,
            request.Manifest.Sequence,
            files);
    }

    /// <summary>
    /// Failures here are only logged: the receipt is already saved, so the install still succeeds.
    /// </summary>
    private void DeleteStage(string stage)
    {
        try
        {
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this.logger.LogWarning(ex, "Could not delete the stage folder {Stage}", stage);
        }
    }

    /// <summary>
    /// Does nothing when no Checkpoint is set.
    /// </summary>
    private void Step(string name) => Checkpoint?.Invoke(name);

    /// <summary>
    /// Calls the delegate at once on the reporting thread. Progress&lt;T&gt; would instead post to
    /// a captured synchronization context.
    /// </summary>
    private sealed class ForwardProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public ForwardProgress(Action<T> report) => this.report = report;

        public void Report(T value) => this.report(value);
    }

}
