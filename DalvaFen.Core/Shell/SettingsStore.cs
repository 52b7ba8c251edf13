namespace DalvaFen.Core.Shell;

using System.Text.Json;

/// <summary>
/// Reads and writes the launcher settings: one JSON file in the launcher data root.
/// </summary>
/// <remarks>
/// Writing goes through a temporary file and an atomic replace, so an interrupted write can
/// never leave a half-written settings file behind. A settings file that does not read is
/// treated exactly like a missing one — the launcher keeps the current session working with
/// defaults — and a copy of the broken file is kept next to it under a <c>.corrupt</c> name
/// so that a support question has something to look at.
/// </remarks>
public sealed class SettingsStore : ISettingsStore
{
    private readonly LauncherPaths _paths;

    private readonly ILogger<SettingsStore> _logger;

    /// <summary>
    /// Keeps two saves of the same store from clashing over the one temporary file.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsStore"/> class.
    /// </summary>
    /// <param name="paths">The launcher's on-disk locations.</param>
    /// <param name="logger">The logger.</param>
    public SettingsStore(LauncherPaths paths, ILogger<SettingsStore> logger)
    {
        this._paths = paths;
        this._logger = logger;
    }

    private string FilePath => this._paths.SettingsFile;

    internal string CorruptCopyPath => this.FilePath + ".corrupt";

    private string TempPath => this.FilePath + ".tmp";

    /// <inheritdoc />
    public LauncherSettings Load()
    {
        byte[] bytes;
        try
        {
            if (!File.Exists(this.FilePath))
            {
                this._logger.LogInformation("No settings file at {Path}; using defaults", this.FilePath);
                return new LauncherSettings();
            }

            // Read and parse failures are handled apart. A file that is locked or denied is not
            // copied as corrupt, because it was never read.
            bytes = File.ReadAllBytes(this.FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(e, "Settings file {Path} could not be read; using defaults", this.FilePath);
            return new LauncherSettings();
        }

        try
        {
            // Deserialize returns null for a JSON literal null rather than throwing. Raising a
            // JsonException sends that case down the same path as broken JSON, so a copy is kept
            // and defaults are used.
            LauncherSettings? loaded = JsonSerializer.Deserialize(bytes, SettingsJsonContext.Default.LauncherSettings);
            if (loaded is null)
            {
                throw new JsonException("The settings file holds a JSON null.");
            }

            return loaded.Normalized();
        }
        catch (JsonException e)
        {
            this._logger.LogWarning(
                e,
                "Settings file {Path} is not valid; using defaults and keeping a copy at {Copy}",
                this.FilePath,
                this.CorruptCopyPath);
            this.KeepCorruptCopy();
            return new LauncherSettings();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Serialized before the lock is taken, so the lock covers only file I/O. A serialization
        // failure also throws before any temporary file exists.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(settings.Normalized(), SettingsJsonContext.Default.LauncherSettings);

        await this._writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(this._paths.DataRoot);

            await using (FileStream temp = new(
                this.TempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await temp.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                // The bytes are forced to disk before the move, so the replaced settings file is
                // complete once the name switches over.
                temp.Flush(flushToDisk: true);
            }

            // Clear a read-only attribute left on the previous settings file before replacing it.
            if (File.Exists(this.FilePath))
            {
                File.SetAttributes(this.FilePath, FileAttributes.Normal);
            }

            // The previous settings file stays untouched until this single replace.
            File.Move(this.TempPath, this.FilePath, overwrite: true);
            this._logger.LogDebug("Settings saved to {Path}", this.FilePath);
        }
        catch
        {
            // This also runs on cancellation. The lock is still held here, so no other save can be
            // writing the temporary file being deleted.
            this.TryDelete(this.TempPath);
            throw;
        }
        finally
        {
            this._writeLock.Release();
        }
    }

    private void KeepCorruptCopy()
    {
        try
        {
            // Overwrites any earlier copy, so only the most recent unreadable file is kept.
            File.Copy(this.FilePath, this.CorruptCopyPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(e, "Could not keep a copy of the unreadable settings file");
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(e, "Could not delete the temporary settings file {Path}", path);
        }
    }
}
