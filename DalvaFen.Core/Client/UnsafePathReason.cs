namespace DalvaFen.Core.Client;

/// <summary>Why a manifest path was refused. Unknown paths never become local paths.</summary>
public enum UnsafePathReason
{
    // Syntax and containment
    Malformed,
    Escapes,

    // Places the launcher keeps its own data
    MetaFolder,

    // Links are refused regardless of target
    ReparsePoint,
}
