namespace DalvaFen.Core.Client;

/// <summary>Whether the client was recognised in the chosen game folder, and in which state.</summary>
public enum ClientCheckStatus
{
    /// <summary>
    /// UpToDate is the zero value, so an unset status reads as up to date.
    /// </summary>
    UpToDate,
    /// <summary>The folder holds no client receipt: install into it.</summary>
    NoReceipt,
    Changed,
    Outdated,
}
