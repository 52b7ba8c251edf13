using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Play;

/// <summary>
/// The classified result of one play attempt. Every field's meaning depends on <see cref="Outcome"/>.
/// Use the factory methods rather than the constructor - they keep the shapes coherent.
/// </summary>
/// <param name="Outcome">The classification.</param>
/// <param name="Failure">The reason, when the game was not launched.</param>
/// <param name="ExitCode">The game's exit code, when it exited early.</param>
/// <param name="LogPath">The log path, when the game exited early.</param>
/// <param name="Session">The launched session, when the game was launched.</param>
/// <param name="Preparation">The per-file failure kind, when a file was not ready.</param>
/// <param name="Path">The relative path of the failing file, when <paramref name="Preparation"/> is set.</param>
public sealed record PlayResult(
    PlayOutcome Outcome,
    PlayFailureKind? Failure = null,
    int? ExitCode = null,
    string? LogPath = null,
    GameSession? Session = null,
    FailureKind? Preparation = null,
    string? Path = null)
{
    /// <summary>A not-launched result with the given failure kind (and optional file detail).</summary>
    public static PlayResult Fail(PlayFailureKind kind, string? path = null) =>
        new(PlayOutcome.Failed, Failure: kind, Path: path);
}

/// <summary>
/// The classified result of one dry run: whether it succeeded, or the first failure kind/code.
/// </summary>
/// <param name="Passed">Whether the dry run succeeded.</param>
/// <param name="Failure">The first failure's kind, when <paramref name="Passed"/> is <see langword="false"/>.</param>
/// <param name="ExitCode">The probed process's exit code, when one was recorded.</param>
/// <param name="LogPath">The log path, when one was recorded.</param>
/// <param name="Preparation">The per-file failure kind, when a file was not ready.</param>
/// <param name="Path">The relative path of the failing file, when <paramref name="Preparation"/> is set.</param>
public sealed record DryRunResult(
    bool Passed,
    PlayFailureKind? Failure = null,
    int? ExitCode = null,
    string? LogPath = null,
    FailureKind? Preparation = null,
    string? Path = null);
