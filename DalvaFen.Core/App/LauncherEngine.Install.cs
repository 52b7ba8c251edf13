using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.App;

public sealed partial class LauncherEngine
{
    /// <summary>
    /// Installs or updates the client from the accepted manifest, then makes sure the kit is in
    /// place and rehearses the start.
    /// </summary>
    private async Task InstallBodyAsync(CancellationToken token)
    {
        (_, string? folder, var running) = ReadState();
        if (folder is null)
        {
            return; // No folder: the screen offers one to choose.
        }

        if (running)
        {
            throw new LauncherException(FailureKind.Files, "The game is running from this folder; close it first.") { Path = folder };
        }

        (ClientManifest? client, ManifestIdPair? ids) = Current();
        if (client is null || ids is null)
        {
            throw new ReleaseMissingException("No accepted client manifest is available yet.");
        }

        InstallResult result = await _parts.Installer.InstallAsync(new InstallRequest(folder, client, ids.FilesId),
            new Relay<InstallProgress>(OnInstallProgress), token).ConfigureAwait(false);
        _logger.LogInformation("Installed {Folder}: {Added} added, {Replaced} replaced, {Dropped} dropped",
            folder, result.Added, result.Replaced, result.Dropped);
        lock (_lock)
        {
            // The files now match the release, so what an earlier verify found no longer applies.
            _verifyFoundChanges = null;
        }

        SetStep(OperationStep.Kit);
        await _parts.Kits.EnsureAsync(ids.KitId, Group(client, GroupIds.Kit), _parts.Downloader,
            new Relay<DownloadProgress>(p => OnDownloadProgress(OperationStep.Kit, p)), token).ConfigureAwait(false);
        _parts.Kits.DeleteOtherKits(ids.KitId);

        SetStep(OperationStep.DryRun);
        await DryRunAsync(client, ids, folder, token).ConfigureAwait(false);
    }
}
