using DalvaFen.Core.Client;

namespace DalvaFen.Core.App;

/// <summary>What the UI needs to know about the chosen game folder: its state, free space, and any
/// problem the client check reported.</summary>
public sealed record GameFolderInfo(string Path, long? FreeBytes, bool LowSpace, FolderRefusal? Refusal);
