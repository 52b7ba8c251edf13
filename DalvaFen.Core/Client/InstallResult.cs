namespace DalvaFen.Core.Client;

/// <summary>
///     The outcome of installing a client manifest.
/// </summary>
/// <param name="Receipt">The receipt written for the installed manifest.</param>
/// <param name="Added">The files downloaded because they were not present.</param>
/// <param name="Replaced">The files downloaded because they differed from the manifest.</param>
/// <param name="Dropped">The previous owned files that left the manifest and were removed.</param>
/// <param name="DownloadBytes">The byte size of the content downloaded, as the manifest states it.</param>
public sealed record InstallResult(ClientReceipt Receipt,
    int Added,
    int Replaced,
    int Dropped,
    long DownloadBytes);
