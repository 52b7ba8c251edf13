namespace DalvaFen.Core.App;

using System.Text.Json;
using DalvaFen.Core.Play;

/// <param name="GameFolder">Game folder fingerprinted.</param>
/// <param name="FilesId">Installed files set id on that folder.</param>
/// <param name="KitId">Compatibility kit id verified.</param>
/// <param name="Passed">Whether the dry run passed.</param>
/// <param name="LogPath">Absolute patcher log path.</param>
/// <param name="Failure">Failure kind when <paramref name="Passed"/> is false.</param>
public sealed partial record DryRunRecord(
    string GameFolder,
    string FilesId,
    string KitId,
    bool Passed,
    string? LogPath,
    PlayFailureKind? Failure)
{
    /// <summary>
    /// True only when all three match; the folder ignores case, while file set and kit ids must
    /// match exactly, so any change voids this result.
    /// </summary>
    public bool Matches(string gameFolder, string filesId, string kitId) =>
        string.Equals(GameFolder, gameFolder, StringComparison.OrdinalIgnoreCase)
        && FilesId == filesId
        && KitId == kitId;
}
