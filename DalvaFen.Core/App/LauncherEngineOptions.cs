using DalvaFen.Core.Play;

namespace DalvaFen.Core.App;

/// <summary>
/// Timing configuration for the launcher engine's periodic polling, pre-launch trust checks,
/// shutdown wait, and session monitoring.
/// </summary>
public sealed class LauncherEngineOptions
{
    /// <summary>The interval between periodic refreshes.</summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The minimum gap between refreshes triggered by the window being activated.
    /// </summary>
    public TimeSpan ActivationRefreshGap { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How old the client manifest may be before it is fetched again.
    /// </summary>
    public TimeSpan ClientManifestMaxAge { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long to wait during shutdown.
    /// </summary>
    public TimeSpan ShutdownWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Options for the game session.
    /// </summary>
    public GameSessionOptions SessionOptions { get; init; } = new();
}
