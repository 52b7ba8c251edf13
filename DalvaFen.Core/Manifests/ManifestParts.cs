namespace DalvaFen.Core.Manifests;

/// <summary>One file of a group: where it goes, its SHA-256 (lowercase hex) and its exact size.</summary>
public sealed record ManifestFile(string Path, string Sha256, long Size);

/// <summary>A named group of files and the placement policy that governs them.</summary>
public sealed record FileGroup(string Id, string Policy, IReadOnlyList<ManifestFile> Files);

/// <summary>Where the kit is published; only its address is carried.</summary>
public sealed record KitSource(string Url);

/// <summary>How the game is started: the config file the portal line goes into and the patcher's timeout.</summary>
public sealed record LaunchSettings(string ConfigName, int TimeoutSeconds);

/// <summary>A realm the game can connect to: its portal and its certificate inside the kit.</summary>
public sealed record Realm(string Id, string Name, string Portal, string ServerCert);

/// <summary>The exact wire bytes of <c>manifest.json</c> and <c>manifest.sig</c>, fetched together.</summary>
public sealed record ManifestPair(byte[] Json, byte[] Signature);

/// <summary>One refusal of a fetched manifest: the rule it broke and a sentence saying how.</summary>
public sealed record ManifestViolation(ManifestRule Rule, string Message)
{
    public override string ToString() => $"{Rule}: {Message}";
}

/// <summary>
/// What a refresh left in force: the accepted manifest (the new one, or the cached one when the
/// new one was refused or could not be fetched), the refusals and the fetch failure.
/// </summary>
public sealed record ManifestRefresh<T>(T? Manifest, IReadOnlyList<ManifestViolation> Rejected, Exception? FetchFailure)
    where T : class;

/// <summary>The lowest sequence of each manifest kind that may ever be accepted.</summary>
public sealed record SequenceFloors(long Client, long Launcher)
{
    public long For(ManifestKind kind) => kind == ManifestKind.Client ? Client : Launcher;
}

/// <summary>The trust settings the production launcher runs with.</summary>
public static class ManifestTrust
{
    /// <summary>Every published manifest starts at sequence 1, so nothing below it is ever accepted.</summary>
    public static SequenceFloors ProductionFloors() => new(1, 1);
}
