namespace DalvaFen.Core.Downloads;

/// <summary>An object to download: its hash and exact size.</summary>
public sealed record ObjectRequest(string Sha256, long Size);
