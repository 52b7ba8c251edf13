/*
 * Installs and checks kits, each a set of manifest files kept in its own folder under KitRoot
 * together with a kit.json record of every file's path, hash, size and last write time.
 * EnsureAsync reuses a folder that QuickCheck reports Ready. Otherwise it downloads each distinct
 * object by hash and checks it against the manifest. It then copies the objects to their paths in
 * a stage folder, writes the record last and moves the stage into place. QuickCheck hashes a file
 * only when its size or write time no longer matches the record, and then refreshes the stored
 * time. Both stamp _verifiedAt, which decides whether a later missing file counts as Vanished or
 * Changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.Play;

public sealed class KitStoreOptions
{
    /// <summary>
    /// How long after a successful install or check a missing file counts as Vanished rather than
    /// Changed.
    /// </summary>
    public TimeSpan VanishWindow { get; set; } = TimeSpan.FromMinutes(10);
}

public sealed class KitStore : IKitStore
{
    public const string RecordFileName = "kit.json";

    /// <summary>
    /// Download and stage folders sit in KitRoot beside the kit folders, named by prefix plus kit
    /// id, so DeleteOtherKits also removes them.
    /// </summary>
    private const string DownloadPrefix = ".download-";
    private const string StagePrefix = ".stage-";

    private readonly LauncherPaths _paths;
    private readonly KitStoreOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<KitStore> _logger;
    /// <summary>
    /// Held in memory only, so after a restart no kit has an entry and a missing file reports
    /// Changed. Keys ignore case, like the folder match in DeleteOtherKits.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _verifiedAt = new(StringComparer.OrdinalIgnoreCase);

    public KitStore(LauncherPaths paths, KitStoreOptions options, TimeProvider time, ILogger<KitStore> logger)
    {
        _paths = paths;
        _options = options;
        _time = time;
        _logger = logger;
    }

    public string KitDirectory(string kitId)
    {
        // The id becomes a folder name, so it is checked before any path is built from it.
        ValidateKitId(kitId);
        return _paths.KitDirectory(kitId);
    }

    public async Task<string> EnsureAsync(
        string kitId,
        FileGroup kit,
        IObjectDownloader downloader,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateKitId(kitId);
        ValidateGroup(kit);

        string directory = _paths.KitDirectory(kitId);

        // Any status other than Ready, including a folder with no kit.json, deletes the whole
        // folder before it is fetched again.
        if (Directory.Exists(directory))
        {
            KitCheckResult check = await QuickCheckAsync(kitId, kit, cancellationToken).ConfigureAwait(false);
            if (check.Status == KitStatus.Ready)
                return directory;

            _logger.LogInformation("Kit {KitId} is {Status} ({Path}); fetching it again", kitId, check.Status, check.Path);
            RunFileOperation(directory, () => PlayFiles.DeleteDirectory(directory));
        }

        Directory.CreateDirectory(_paths.KitRoot);

        string downloadDirectory = Path.Combine(_paths.KitRoot, DownloadPrefix + kitId);

        // Hashes are lowercased and deduplicated, so manifest files sharing content download once.
        // For example, three files with two distinct hashes give two requests, and each keeps the
        // size of the first file that had it.
        List<ObjectRequest> requests = kit.Files
            .Select(f => new ObjectRequest(f.Sha256.ToLowerInvariant(), f.Size))
            .DistinctBy(r => r.Sha256)
            .ToList();

        await downloader.DownloadAsync(requests, downloadDirectory, progress, cancellationToken).ConfigureAwait(false);

        // Every downloaded object is checked against the manifest before it is copied into the kit.
        foreach (ObjectRequest request in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string path = Path.Combine(downloadDirectory, request.Sha256);
            // Size is compared before hashing, so a wrong-length object is never hashed. A bad
            // object is deleted before the throw, so the next attempt fetches it again.
            if (!File.Exists(path) || new FileInfo(path).Length != request.Size || PlayFiles.Sha256Of(path) != request.Sha256)
            {
                TryDelete(path);
                throw new LauncherException(FailureKind.Integrity, $"Kit object {request.Sha256} does not match the manifest.") { Path = path };
            }
        }

        string stage = Path.Combine(_paths.KitRoot, StagePrefix + kitId);
        List<KitRecordFile> records = [];

        // RunFileOperation turns a missing file into KitFileVanishedException, a full disk into a
        // Space failure and other IO or access errors into a Files failure.
        RunFileOperation(stage, () =>
        {
            // Clears any stage left by an earlier failed attempt, so the copies below start from
            // an empty folder.
            PlayFiles.DeleteDirectory(stage);
            Directory.CreateDirectory(stage);

            foreach (ManifestFile file in kit.Files)
            {
                string destination = PlayFiles.ResolveUnder(stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Sources are named by lowercased hash, as the downloader was asked for them. One
                // object may be copied to several paths.
                string source = Path.Combine(downloadDirectory, file.Sha256.ToLowerInvariant());
                File.Copy(source, destination);
            }

            foreach (ManifestFile file in kit.Files)
            {
                string destination = PlayFiles.ResolveUnder(stage, file.Path);

                // The write time read here, after the copy, is the value QuickCheck later compares
                // without hashing.
                FileInfo installed = new(destination);
                if (!installed.Exists)
                    throw new KitFileVanishedException { Path = installed.FullName };
                if (installed.Length != file.Size)
                    throw new LauncherException(FailureKind.Integrity, $"Kit file {file.Path} has the wrong size after copying.")
                        { Path = installed.FullName };

                records.Add(new KitRecordFile(
                    file.Path,
                    file.Sha256.ToLowerInvariant(),
                    file.Size,
                    installed.LastWriteTimeUtc));
            }

            // The record is written last, so a stage left unfinished never carries one.
            WriteRecord(stage, new KitRecord(1, kitId, records));

            // The target folder was deleted above or never existed. The kit therefore appears only
            // once its record is already written.
            Directory.Move(stage, directory);
        });

        // A failure here only leaves the download folder behind.
        try
        {
            PlayFiles.DeleteDirectory(downloadDirectory);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not delete the kit download folder {Folder}", downloadDirectory);
        }

        // A file removed right after the move would otherwise be reported as installed.
        foreach (ManifestFile file in kit.Files)
        {
            // Only checks that each file exists. Sizes were checked in the stage before the move.
            string installed = PlayFiles.ResolveUnder(directory, file.Path);
            if (!File.Exists(installed))
                throw new KitFileVanishedException { Path = installed };
        }

        // A file vanishing within VanishWindow of this is reported as Vanished.
        _verifiedAt[kitId] = _time.GetUtcNow();
        _logger.LogInformation("Kit {KitId} installed in {Folder}", kitId, directory);
        return directory;
    }

    public Task<KitCheckResult> QuickCheckAsync(string kitId, FileGroup kit, CancellationToken cancellationToken)
    {
        ValidateKitId(kitId);
        ValidateGroup(kit);
        // Validation runs before the task starts, so bad arguments throw to the caller directly.
        // Only the file walk and hashing run on the thread pool.
        return Task.Run(() => QuickCheck(kitId, kit, cancellationToken), cancellationToken);
    }

    private KitCheckResult QuickCheck(string kitId, FileGroup kit, CancellationToken cancellationToken)
    {
        string directory = _paths.KitDirectory(kitId);
        string recordPath = Path.Combine(directory, RecordFileName);

        // A folder without kit.json, such as one left by an interrupted delete, reports
        // NotInstalled.
        if (!File.Exists(recordPath))
            return new KitCheckResult(KitStatus.NotInstalled, directory);

        // Malformed JSON gives null and reports Changed, as does a record whose file list no
        // longer fits the manifest.
        KitRecord? record = ReadRecord(recordPath);
        if (record is null || !RecordMatchesManifest(record, kit))
            return new KitCheckResult(KitStatus.Changed, directory, recordPath);

        List<KitRecordFile> updatedRecords = new(record.Files.Count);
        bool updated = false;

        foreach (KitRecordFile recorded in record.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Paths from kit.json on disk go through ResolveUnder just like manifest paths.
            string path = PlayFiles.ResolveUnder(directory, recorded.Path);
            FileInfo file = new(path);

            if (!file.Exists)
            {
                // With the default 10 minute window, a file found missing 5 minutes after a
                // successful install or check reports Vanished. At 11 minutes it reports Changed.
                KitStatus status = WasRecentlyVerified(kitId) ? KitStatus.Vanished : KitStatus.Changed;
                _logger.LogWarning("Kit file {Path} is missing ({Status})", path, status);
                return new KitCheckResult(status, directory, path);
            }

            DateTime lastWriteUtc = file.LastWriteTimeUtc;

            // Same size and same write time are accepted without hashing. This is the common fast
            // path.
            if (file.Length == recorded.Size && lastWriteUtc == recorded.LastWriteUtc)
            {
                updatedRecords.Add(recorded);
                continue;
            }

            // A changed time alone is not enough to fail. If the size still matches, the hash
            // decides.
            if (file.Length != recorded.Size || PlayFiles.Sha256Of(path) != recorded.Sha256)
            {
                _logger.LogWarning("Kit file {Path} differs from kit.json", path);
                return new KitCheckResult(KitStatus.Changed, directory, path);
            }

            // The content matched, so the new time is stored and the next check takes the fast
            // path for this file.
            updatedRecords.Add(recorded with { LastWriteUtc = lastWriteUtc });
            updated = true;
        }

        if (updated)
        {
            // Failing to refresh the record does not stop a kit whose files were just verified from playing.
            try
            {
                WriteRecord(directory, record with { Files = updatedRecords });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not refresh {Record}", recordPath);
            }
        }

        // Stamped only after every file has passed, so a failed check never extends the Vanished
        // window.
        _verifiedAt[kitId] = _time.GetUtcNow();

        return new KitCheckResult(KitStatus.Ready, directory);
    }

    public void DeleteOtherKits(string currentKitId)
    {
        ValidateKitId(currentKitId);

        if (!Directory.Exists(_paths.KitRoot))
            return;

        foreach (string folder in Directory.EnumerateDirectories(_paths.KitRoot))
        {
            string name = Path.GetFileName(folder);
            // The current kit is skipped ignoring case. Every other folder, including its leftover
            // download and stage folders, is deleted.
            if (string.Equals(name, currentKitId, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                PlayFiles.DeleteDirectory(folder);
                _logger.LogInformation("Deleted old kit folder {Folder}", folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not delete old kit folder {Folder}", folder);
            }
        }
    }

    private bool WasRecentlyVerified(string kitId)
    {
        // The window includes its end. A kit never verified in this process is never recent.
        return _verifiedAt.TryGetValue(kitId, out DateTimeOffset verifiedAt)
            && _time.GetUtcNow() - verifiedAt <= _options.VanishWindow;
    }

    private static bool RecordMatchesManifest(KitRecord record, FileGroup kit)
    {
        // Requires equal counts, and that each recorded path has a manifest entry with the same
        // hash (ignoring case) and the same size.
        if (record.Files.Count != kit.Files.Count)
            return false;

        // Manifest paths are unique ignoring case, because ValidateGroup runs before this, so
        // ToDictionary does not hit duplicate keys.
        Dictionary<string, ManifestFile> expected = kit.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        return record.Files.All(r => expected.TryGetValue(r.Path, out ManifestFile? f)
            && string.Equals(f.Sha256, r.Sha256, StringComparison.OrdinalIgnoreCase)
            && f.Size == r.Size);
    }

    private static KitRecord? ReadRecord(string path)
    {
        try
        {
            // Only malformed JSON is caught. Read errors propagate to the caller of QuickCheck.
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), PlayJsonContext.Default.KitRecord);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void WriteRecord(string directory, KitRecord record)
    {
        string path = Path.Combine(directory, RecordFileName);
        // The record is written to a temporary file and then moved over kit.json, so kit.json is
        // only ever replaced by a fully written file.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(record, PlayJsonContext.Default.KitRecord));
        File.Move(temp, path, overwrite: true);
    }

    private static void ValidateKitId(string kitId)
    {
        if (!PlayFiles.IsSafeFolderName(kitId))
            throw new ArgumentException($"Invalid kit id '{kitId}'.", nameof(kitId));
    }

    private static void ValidateGroup(FileGroup kit)
    {
        if (kit.Files.Count == 0)
            throw new ArgumentException("The kit group has no files.", nameof(kit));

        // The resolved paths are discarded. The calls are made only for whatever ResolveUnder
        // rejects, and nothing is written under this root.
        string root = Path.Combine(Path.GetTempPath(), "kit");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (ManifestFile file in kit.Files)
        {
            PlayFiles.ResolveUnder(root, file.Path);
            // A file named kit.json would overwrite the record, and duplicate paths would make
            // File.Copy fail during staging.
            if (!seen.Add(file.Path) || file.Path.Equals(RecordFileName, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Kit path '{file.Path}' is duplicated or reserved.", nameof(kit));
        }
    }

    private void RunFileOperation(string path, Action action)
    {
        try
        {
            action();
        }
        catch (FileNotFoundException ex)
        {
            // The name of the file that went missing is preferred over the folder the operation
            // worked in.
            throw new KitFileVanishedException { Path = ex.FileName ?? path };
        }
        catch (IOException ex) when (IsDiskFull(ex))
        {
            throw new LauncherException(FailureKind.Space, "The disk is full.", ex) { Path = path };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "File operation failed under {Path}", path);
            throw new LauncherException(FailureKind.Files, $"Could not write the kit under {path}.", ex) { Path = path };
        }
    }

    private static bool IsDiskFull(IOException ex)
    {
        // The low 16 bits of HResult hold the Windows error code, which is compared against the
        // two disk-full codes.
        int code = ex.HResult & 0xFFFF;
        return code == FailureClassifier.ErrorHandleDiskFull || code == FailureClassifier.ErrorDiskFull;
    }

    /// <summary>
    /// Best effort, used only just before an integrity failure is thrown, so a delete error never
    /// hides that failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

