namespace DalvaFen.Core.Play;

/// <summary>
/// The process facts the play guard needs.
/// </summary>
public interface IGameProcessProbe
{
    /// <summary>Process ids of programs running from under the given folder.</summary>
    IReadOnlyList<int> FindProcessesUnder(string folder);
}
