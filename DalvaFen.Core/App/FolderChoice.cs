using DalvaFen.Core.Client;

namespace DalvaFen.Core.App;

/// <summary>The outcome of checking a selected empty folder.</summary>
public sealed record FolderChoice(FolderCheckResult? Check, string SuggestedSubfolder)
{
    /// <summary>True when the folder was accepted and may be installed into.</summary>
    public bool Accepted => Check?.Accepted ?? false;
}
