using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DalvaFen.Core.Downloads;

/// <summary>
/// FailureClassifier only ever yields Space, Files or Unknown.
/// </summary>
public enum FailureKind
{
    Metadata,
    /// <summary>Not enough disk space.</summary>
    Space,
    Packages,
    /// <summary>The file is locked or access is denied.</summary>
    Files,
    Download,
    /// <summary>The downloaded content does not match what the manifest names.</summary>
    Integrity,
    /// <summary>The content server could not be reached or kept failing.</summary>
    Network,
    /// <summary>None of the above, or unknown.</summary>
    Unknown
}

/// <summary>
/// An expected failure, carrying what the player needs.
/// </summary>
public sealed class LauncherException : Exception
{
    public LauncherException(FailureKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    public FailureKind Kind { get; }
    /// <summary>
    /// Null unless set by the creator; FileError always sets it.
    /// </summary>
    public string? Path { get; init; }
}

/// <summary>What the status board shows while the game is downloading.</summary>
/// <param name="BytesDone">Bytes done so far.</param>
/// <param name="BytesTotal">The whole job in bytes.</param>
/// <param name="BytesPerSecond">Bytes per second.</param>
/// <param name="Remaining">Estimated time left, if known.</param>
/// <param name="Paused">True while the download is paused.</param>
public readonly record struct DownloadProgress(
    long BytesDone, long BytesTotal, double BytesPerSecond, TimeSpan? Remaining, bool Paused);

/// <summary>
/// Turns an OS or library write failure into a player sentence.
/// </summary>
internal static class FailureClassifier
{
    /// <summary>System error 5 ERROR_ACCESS_DENIED.</summary>
    private const int ErrorAccessDenied = 5;

    /// <summary>System error 32 ERROR_SHARING_VIOLATION: another process holds the file.</summary>
    private const int ErrorSharingViolation = 32;

    /// <summary>System error 33 ERROR_LOCK_VIOLATION: a byte range is locked.</summary>
    private const int ErrorLockViolation = 33;

    /// <summary>System error 39 ERROR_HANDLE_DISK_FULL.</summary>
    internal const int ErrorHandleDiskFull = 39;

    /// <summary>System error 112 ERROR_DISK_FULL.</summary>
    internal const int ErrorDiskFull = 112;

    /// <summary>POSIX ENOSPC as the low word .NET sets on Unix.</summary>
    private const int PosixNoSpace = 28;

    public static FailureKind KindOfFileError(Exception exception)
    {
      switch (exception)
      {
        // Access denied is caught first and classified as Files.
        case UnauthorizedAccessException:
          return FailureKind.Files;

        case IOException io:
          // HResult & 0xFFFF keeps the low 16 bits, where Windows puts the system error code:
          // 0x80070070 gives 0x0070, which is 112, disk full.
          int code = io.HResult & 0xFFFF;
            if (code == ErrorDiskFull || code == ErrorHandleDiskFull)
                return FailureKind.Space;
            else if (code == ErrorAccessDenied || code == ErrorSharingViolation ||
                     code == ErrorLockViolation)
                return FailureKind.Files;
          // ENOSPC is the same low word off Windows.
            return !OperatingSystem.IsWindows() && code == PosixNoSpace ? FailureKind.Space : FailureKind.Unknown;

        default:
          return FailureKind.Unknown;
      }
    }

    /// <summary>
    /// Returns the exception without throwing it; the caller throws. The path goes both into the
    /// message and into Path.
    /// </summary>
    public static LauncherException FileError(Exception exception, string path)
    {
      FailureKind kind = KindOfFileError(exception);
        string message = kind switch
        {
            FailureKind.Space => "Not enough disk space to write " + path + ".",
            FailureKind.Files => "Cannot write " + path + ": the file is locked or access is denied.",
            _ => "Cannot write " + path + ": " + exception.Message
      };
      return new LauncherException(kind, message, exception){Path = path};
    }

    /// <summary>
    /// Whether the exception is an I/O or access failure.
    /// </summary>
    public static bool IsFileError(Exception exception)
    {
        // True for every IOException, including subclasses and ones that KindOfFileError
        // reports as Unknown.
        return exception is IOException || exception is UnauthorizedAccessException;
    }
}
