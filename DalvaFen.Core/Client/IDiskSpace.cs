namespace DalvaFen.Core.Client;

/// <summary>Reports the free space available at a path.</summary>
public interface IDiskSpace
{
    /// <summary>
    /// The result is in bytes, the unit GameFolderInfo.FreeBytes carries.
    /// </summary>
    long GetAvailableFreeBytes(string path);
}
