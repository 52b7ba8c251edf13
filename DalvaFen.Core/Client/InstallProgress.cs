using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Client;

/// <summary>
///     A progress report from an install: which phase, how far, and which file it is
///     working on. Totals are in bytes.
/// </summary>
/// <param name="Phase">The phase currently reporting.</param>
/// <param name="BytesDone">Bytes handled so far in the current phase.</param>
/// <param name="BytesTotal">Bytes the current phase needs in total.</param>
/// <param name="CurrentPath">The file currently being worked on, if any.</param>
/// <param name="Download">The download's own progress, with its retry count, while <see cref="Phase" /> is <see cref="InstallPhase.Downloading" />.</param>
public readonly record struct InstallProgress(
    InstallPhase Phase,
    long BytesDone,
    long BytesTotal,
    string? CurrentPath = null,
    DownloadProgress? Download = null);
