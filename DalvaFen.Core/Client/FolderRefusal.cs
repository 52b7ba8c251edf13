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
