using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Manifests;

/// <summary>Which of the two signed manifests is wanted.</summary>
public enum ManifestKind
{
    /// <summary>
    /// Client is the zero value, so an unset kind asks for the client manifest.
    /// </summary>
    Client,
    Launcher,
}

/// <summary>
/// Well-known group ids, referenced from several places.
/// </summary>
public static class GroupIds
{
    /// <summary>
    /// These ids are compared against the group ids in the signed manifests, so a changed string no
    /// longer finds its group.
    /// </summary>
    public const string Program = "program";
    public const string Kit = "kit";
    public const string Config = "config";
}

/// <summary>
/// Path placement policies carried by manifest groups. They answer "what is the installer
/// permitted to write" and nothing else - no flag here changes the download, sequence, hash or
/// recovery checks.
/// </summary>
public static class GroupPolicies
{
    /// <summary>
    /// Policy strings come from the manifest groups; a value matching neither constant is something
    /// the reader can refuse under ManifestRule.Policy.
    /// </summary>
    public const string Owned = "owned";
    public const string CreateOnce = "create-once";
}

/// <summary>One rejection rule of the manifest reader, named so a refusal reads as text.</summary>
public enum ManifestRule
{
    Signature,
    Json,
    MissingField,
    Kind,
    Channel,
    Sequence,
    SequenceFloor,
    Schema,
    Version,
    Groups,
    Policy,
    FileHash,
    FileSize,
    Path,
    PathCollision,
    ProgramLocation,
    RequiredFile,
    KitPath,
    ConfigGroup,
    ConfigName,
    Timeout,
    Portal,
    VersionUrl,
    ServerCert,
    Realms,
    Package,
}
