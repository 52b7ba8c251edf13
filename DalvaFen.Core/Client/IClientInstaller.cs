namespace DalvaFen.Core.Client;

/// <summary>Installs or repairs the client in a game folder.</summary>
public interface IClientInstaller
{
    /// <summary>
    /// Install and repair both go through this one call.
    /// </summary>
    Task<InstallResult> InstallAsync(InstallRequest request, IProgress<InstallProgress> progress, CancellationToken cancellationToken);
}
