using System.Diagnostics;
using System.Security.Cryptography;
using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Client;

/// <summary>The file operations the installer and the checks share.</summary>
public static class FileOps
{
    private const int BufferSize = 64 * 1024;

    /// <summary>The SHA-256 of a file, in lowercase hex.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Copies <paramref name="source"/> to <paramref name="destination"/> and returns the hash and length of what was written.</summary>
    public static async Task<(string Hash, long Length)> CopyHashedAsync(string source, string destination, CancellationToken cancellationToken)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        var buffer = new byte[BufferSize];
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous))
        await using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous))
        {
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hasher.AppendData(buffer, 0, read);
                length += read;
            }

            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        return (Convert.ToHexStringLower(hasher.GetHashAndReset()), length);
    }

    /// <summary>
    /// Runs <paramref name="action"/>, and again after <paramref name="delay"/> while the file is
    /// locked by another process, until <paramref name="window"/> has passed.
    /// </summary>
    public static async Task RetryWhileLockedAsync(Action action, string path, TimeSpan window, TimeSpan delay, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                action();
                return;
            }
            catch (IOException ex) when (IsLocked(ex) && clock.Elapsed < window)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex) when (IsLocked(ex))
            {
                throw new LauncherException(FailureKind.Files, $"'{path}' stayed locked by another program.", ex) { Path = path };
            }
        }
    }

    public static void ClearReadOnly(string path)
    {
        var info = new FileInfo(path);
        if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReadOnly))
        {
            info.Attributes &= ~FileAttributes.ReadOnly;
        }
    }

    /// <summary>Whether the failure is a full disk, by the codes <see cref="FailureClassifier"/> reads.</summary>
    public static bool IsDiskFull(IOException exception) =>
        FailureClassifier.KindOfFileError(exception) == FailureKind.Space;

    private static bool IsLocked(IOException exception) =>
        exception is not FileNotFoundException and not DirectoryNotFoundException
        && FailureClassifier.KindOfFileError(exception) == FailureKind.Files;
}
