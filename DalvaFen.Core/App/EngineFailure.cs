using DalvaFen.Core.Downloads;
using DalvaFen.Core.Play;

namespace DalvaFen.Core.App;

/// <summary>
/// Captures a user-facing failure, its structured origin kind, and context path artifacts.
/// </summary>
/// <param name="Context">Which surface the failure is about.</param>
/// <param name="Kind">What kind of failure (the timestamped log's second-line vocabulary).</param>
/// <param name="Message">User-facing text.</param>
/// <param name="Path">The file, folder, or zip it concerns, when there is one.</param>
/// <param name="LogPath">The timestamped text log, when one exists.</param>
/// <param name="Play">How the game session ended — for non-normal outcomes only.</param>
public sealed record EngineFailure(
    FailureContext Context,
    FailureKind Kind,
    string    Message,
    string?   Path    = null,
    string?   LogPath = null,
    PlayFailureKind? Play = null);
