namespace DalvaFen.Core.Play;

/// <summary>Runs the patcher for a play start or a dry run.</summary>
public interface IPatcherRunner
{
    /// <summary>
    /// One entry point serves both a real start and a dry run.
    /// </summary>
    Task<PatcherRunResult> RunAsync(PatcherInvocation invocation, CancellationToken cancellationToken);
}
