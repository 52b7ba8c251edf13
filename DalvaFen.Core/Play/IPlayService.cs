namespace DalvaFen.Core.Play;

/// <summary>Prepares and starts the game, or rehearses the start without launching it.</summary>
public interface IPlayService
{
    Task<PlayResult> PlayAsync(PlayRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Rehearses the start like PlayAsync but does not launch the game.
    /// </summary>
    Task<DryRunResult> DryRunAsync(PlayRequest request, CancellationToken cancellationToken);
}
