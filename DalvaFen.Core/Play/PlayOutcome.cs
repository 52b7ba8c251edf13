namespace DalvaFen.Core.Play;

/// <summary>How a Play attempt ended.</summary>
public enum PlayOutcome
{
    /// <summary>
    /// Started is the zero value, so an unset outcome reads as a successful start.
    /// </summary>
    Started,
    StartedButNoGame,
    Failed,
}
