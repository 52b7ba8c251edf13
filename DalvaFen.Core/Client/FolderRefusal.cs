namespace DalvaFen.Core.Client;

/// <summary>The ways a selected game folder can be refused.</summary>
public enum FolderRefusal
{
    // Shared by selection, installation, recovery and verification
    InvalidPath,
    DriveRoot,
    InsideLauncherData,
    NotEmpty,
    NotWritable,
    NotEnoughSpace,
}

/// <summary>What a selected game folder is.</summary>
public enum FolderKind
{
    /// <summary>
    /// New is the zero value, so a folder kind left unset reads as New.
    /// </summary>
    New,
    Installed,
    Interrupted,
}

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

/// <summary>What the planner decides to do with one file.</summary>
public enum PlanAction
{
    /// <summary>
    /// Keep is the zero value, so an action left unset reads as Keep.
    /// </summary>
    Keep,
    Add,
    Replace,
}
