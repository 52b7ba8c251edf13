using System.Text.Json;
using System.Text.RegularExpressions;
using DalvaFen.Core.Client;
using DalvaFen.Core.Play;

namespace DalvaFen.Core.Manifests;

/// <summary>
/// Decides whether fetched manifest bytes may be trusted: the signature first, then the parse,
/// then every rule <see cref="ManifestRule"/> names. A manifest with any violation is not accepted.
/// </summary>
public sealed partial class ManifestAcceptor(ManifestSignatureVerifier verifier, SequenceFloors floors)
{
    /// <summary>The only schema this launcher reads.</summary>
    public const int SupportedSchema = 1;

    /// <summary>The patcher every kit must carry at its root.</summary>
    public const string PatcherFile = "wow-patcher.exe";

    public (ClientManifest? Manifest, IReadOnlyList<ManifestViolation> Violations) AcceptClient(
        ManifestPair pair, string channel, long? acceptedSequence)
    {
        var violations = new List<ManifestViolation>();
        var manifest = Parse(pair, ManifestJsonContext.Default.ClientManifest, violations);
        if (manifest is not null && HasAllFields(manifest, violations))
        {
            CheckHeader(ManifestKind.Client, manifest.Kind, ClientManifest.KindValue, manifest.Channel, channel,
                manifest.Schema, manifest.Sequence, acceptedSequence, violations);
            CheckClient(manifest, violations);
        }

        return violations.Count == 0 ? (manifest, violations) : (null, violations);
    }

    public (LauncherManifest? Manifest, IReadOnlyList<ManifestViolation> Violations) AcceptLauncher(
        ManifestPair pair, string channel, long? acceptedSequence)
    {
        var violations = new List<ManifestViolation>();
        var manifest = Parse(pair, ManifestJsonContext.Default.LauncherManifest, violations);
        if (manifest is not null && HasAllFields(manifest, violations))
        {
            CheckHeader(ManifestKind.Launcher, manifest.Kind, LauncherManifest.KindValue, manifest.Channel, channel,
                manifest.Schema, manifest.Sequence, acceptedSequence, violations);
            if (!LauncherVersion.TryParse(manifest.Version, out _) || !LauncherVersion.TryParse(manifest.MinimumVersion, out _))
            {
                Add(violations, ManifestRule.Version, $"'{manifest.Version}' or '{manifest.MinimumVersion}' is not a launcher version");
            }

            foreach (var package in new[] { manifest.FullPackage, manifest.Setup })
            {
                if (string.IsNullOrWhiteSpace(package.Name) || package.Name.IndexOfAny(['/', '\\']) >= 0
                    || !Sha256Pattern().IsMatch(package.Sha256) || package.Size <= 0)
                {
                    Add(violations, ManifestRule.Package, $"package '{package.Name}' is not well formed");
                }
            }
        }

        return violations.Count == 0 ? (manifest, violations) : (null, violations);
    }

    private T? Parse<T>(ManifestPair pair, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, List<ManifestViolation> violations)
        where T : class
    {
        if (!verifier.Verify(pair.Json, pair.Signature))
        {
            Add(violations, ManifestRule.Signature, "the signature does not verify against any trusted key");
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize(pair.Json, type);
            if (manifest is null)
            {
                Add(violations, ManifestRule.Json, "the manifest is JSON null");
            }

            return manifest;
        }
        catch (JsonException ex)
        {
            Add(violations, ManifestRule.Json, ex.Message);
            return null;
        }
    }

    private void CheckHeader(ManifestKind kind, string actualKind, string expectedKind, string actualChannel, string channel,
        int schema, long sequence, long? acceptedSequence, List<ManifestViolation> violations)
    {
        if (actualKind != expectedKind)
            Add(violations, ManifestRule.Kind, $"kind '{actualKind}' where '{expectedKind}' was expected");
        if (actualChannel != channel)
            Add(violations, ManifestRule.Channel, $"channel '{actualChannel}' where '{channel}' is configured");
        if (schema != SupportedSchema)
            Add(violations, ManifestRule.Schema, $"schema {schema} is not {SupportedSchema}");
        if (acceptedSequence is { } accepted && sequence < accepted)
            Add(violations, ManifestRule.Sequence, $"sequence {sequence} is below the accepted {accepted}");
        if (sequence < floors.For(kind))
            Add(violations, ManifestRule.SequenceFloor, $"sequence {sequence} is below the floor {floors.For(kind)}");
    }

    private static void CheckClient(ClientManifest manifest, List<ManifestViolation> violations)
    {
        if (!LauncherVersion.TryParse(manifest.MinimumLauncherVersion, out _))
            Add(violations, ManifestRule.Version, $"'{manifest.MinimumLauncherVersion}' is not a launcher version");

        var ids = manifest.Groups.Select(g => g.Id).ToList();
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count
            || !new[] { GroupIds.Program, GroupIds.Kit, GroupIds.Config }.All(ids.Contains))
            Add(violations, ManifestRule.Groups, "the groups are not program, kit and config with unique ids");

        foreach (var group in manifest.Groups)
        {
            if (group.Policy is not (GroupPolicies.Owned or GroupPolicies.CreateOnce)
                || (group.Id == GroupIds.Program && group.Policy != GroupPolicies.Owned))
                Add(violations, ManifestRule.Policy, $"group '{group.Id}' has policy '{group.Policy}'");
            foreach (var file in group.Files)
            {
                if (!Sha256Pattern().IsMatch(file.Sha256))
                    Add(violations, ManifestRule.FileHash, $"'{file.Path}' has the hash '{file.Sha256}'");
                if (file.Size < 0)
                    Add(violations, ManifestRule.FileSize, $"'{file.Path}' has the size {file.Size}");
            }
        }

        CheckProgramPaths(manifest.Group(GroupIds.Program), violations);
        var kit = manifest.Group(GroupIds.Kit);
        var kitPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in kit?.Files ?? [])
        {
            if (!ResolvesUnderAFolder(file.Path) || file.Path.Equals(KitStore.RecordFileName, StringComparison.OrdinalIgnoreCase))
                Add(violations, ManifestRule.KitPath, $"kit path '{file.Path}' is not allowed");
            kitPaths.Add(file.Path);
        }

        if (kit is not null && !kitPaths.Contains(PatcherFile))
            Add(violations, ManifestRule.RequiredFile, $"the kit does not hold {PatcherFile}");
        if (manifest.Group(GroupIds.Config) is { } config && config.Files.Count != 1)
            Add(violations, ManifestRule.ConfigGroup, $"the config group holds {config.Files.Count} files, not one");
        if (string.IsNullOrWhiteSpace(manifest.Launch.ConfigName) || !ResolvesUnderAFolder(manifest.Launch.ConfigName))
            Add(violations, ManifestRule.ConfigName, $"config name '{manifest.Launch.ConfigName}' is not allowed");
        if (manifest.Launch.TimeoutSeconds <= 0)
            Add(violations, ManifestRule.Timeout, $"timeout {manifest.Launch.TimeoutSeconds} is not positive");

        var realmIds = manifest.Realms.Select(r => r.Id).ToList();
        if (realmIds.Count == 0 || realmIds.Distinct(StringComparer.Ordinal).Count() != realmIds.Count)
            Add(violations, ManifestRule.Realms, "there is no realm, or two share an id");
        foreach (var realm in manifest.Realms)
        {
            if (!PortalPattern().IsMatch(realm.Portal))
                Add(violations, ManifestRule.Portal, $"realm '{realm.Id}' has the portal '{realm.Portal}'");
            if (!kitPaths.Contains(realm.ServerCert))
                Add(violations, ManifestRule.ServerCert, $"realm '{realm.Id}' names the certificate '{realm.ServerCert}', which the kit does not hold");
        }

        foreach (var url in new[] { manifest.Links.Register, manifest.Links.Support, manifest.KitSource.Url })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                Add(violations, ManifestRule.VersionUrl, $"'{url}' is not an absolute http or https address");
        }
    }

    /// <summary>The same rules <see cref="InstallPlanner.ProgramGroup"/> applies, each under its own rule.</summary>
    private static void CheckProgramPaths(FileGroup? program, List<ManifestViolation> violations)
    {
        var seen = new HashSet<string>(GamePaths.PathComparer);
        foreach (var file in program?.Files ?? [])
        {
            if (!GamePaths.TryResolveSyntax("C:\\g", file.Path, out _, out var reason))
                Add(violations, reason == UnsafePathReason.MetaFolder ? ManifestRule.ProgramLocation : ManifestRule.Path,
                    $"program path '{file.Path}' is not allowed ({reason})");
            else if (!seen.Add(file.Path))
                Add(violations, ManifestRule.PathCollision, $"program path '{file.Path}' is named twice");
        }
    }

    private static bool ResolvesUnderAFolder(string path)
    {
        try
        {
            PlayFiles.ResolveUnder(Path.Combine(Path.GetTempPath(), "kit"), path);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool HasAllFields(ClientManifest m, List<ManifestViolation> violations) =>
        Present(violations, ("kind", m.Kind), ("channel", m.Channel), ("minimumLauncherVersion", m.MinimumLauncherVersion),
            ("gameVersion", m.GameVersion), ("groups", m.Groups), ("kitSource", m.KitSource), ("launch", m.Launch),
            ("realms", m.Realms), ("links", m.Links))
        && Present(violations, ("kitSource.url", m.KitSource.Url), ("launch.configName", m.Launch.ConfigName),
            ("links.register", m.Links.Register), ("links.support", m.Links.Support))
        && m.Groups.All(g => g is not null && Present(violations, ("group.id", g.Id), ("group.policy", g.Policy), ("group.files", g.Files))
            && g.Files.All(f => f is not null && Present(violations, ("file.path", f.Path), ("file.sha256", f.Sha256))))
        && m.Realms.All(r => r is not null && Present(violations, ("realm.id", r.Id), ("realm.name", r.Name),
            ("realm.portal", r.Portal), ("realm.serverCert", r.ServerCert)));

    private static bool HasAllFields(LauncherManifest m, List<ManifestViolation> violations) =>
        Present(violations, ("kind", m.Kind), ("channel", m.Channel), ("version", m.Version),
            ("minimumVersion", m.MinimumVersion), ("fullPackage", m.FullPackage), ("setup", m.Setup))
        && Present(violations, ("fullPackage.name", m.FullPackage.Name), ("fullPackage.sha256", m.FullPackage.Sha256),
            ("setup.name", m.Setup.Name), ("setup.sha256", m.Setup.Sha256));

    private static bool Present(List<ManifestViolation> violations, params (string Name, object? Value)[] fields)
    {
        var missing = fields.Where(f => f.Value is null).Select(f => f.Name).ToList();
        if (missing.Count > 0)
            Add(violations, ManifestRule.MissingField, "missing " + string.Join(", ", missing));
        return missing.Count == 0;
    }

    private static void Add(List<ManifestViolation> violations, ManifestRule rule, string message) =>
        violations.Add(new ManifestViolation(rule, message));

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();

    /// <summary>A host name or address with an optional port: it goes into a quoted config line.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-\[\]:]+$")]
    private static partial Regex PortalPattern();
}
