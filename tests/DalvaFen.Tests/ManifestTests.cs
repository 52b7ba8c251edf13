/*
 * Tests for the signed manifests: the signature check, each validation rule, sequence floors, the
 * on-disk cache, manifest ids, and the launcher version gate. Most tests take the host's published
 * client manifest, change its JSON, and sign it again with the host key. That way the signature
 * still verifies and only the rule under test fails. ManifestAcceptor returns a manifest, or null
 * with a list of violations, and the tests assert on those violations' rules.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DalvaFen.Core.App;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Shell;
using DalvaFen.Stubs.ContentHost;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalvaFen.Tests;

public class ManifestTests
{
    /// <summary>
    /// Loads the host's signing key and applies the optional change to the client manifest. It then
    /// signs the compact JSON with SHA-256 ECDSA in fixed-field form and stores the signature as
    /// Base64 ASCII. The acceptor trusts rig.Key, and the first test shows that an unchanged
    /// manifest passes with it.
    /// </summary>
    private static (ManifestPair Pair, ManifestAcceptor Acceptor, ECDsa Key) Published(Rig rig, Action<JsonObject>? change = null,
        SequenceFloors? floors = null)
    {
        var key = ReleasePublisher.LoadOrCreateKey(rig.HostFolder);
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(rig.HostFolder, "stable", "client", "manifest.json")))!.AsObject();
        change?.Invoke(json);
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        var sig = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
        var acceptor = new ManifestAcceptor(new ManifestSignatureVerifier(new TrustedKeys([rig.Key])), floors ?? ManifestTrust.ProductionFloors());
        return (new ManifestPair(bytes, sig), acceptor, key);
    }

    /// <summary>
    /// Returns the files array of the group with the given id. Single throws if the id is missing
    /// or appears twice.
    /// </summary>
    private static JsonArray Files(JsonObject m, string group) =>
        m["groups"]!.AsArray().Single(g => (string)g!["id"]! == group)!["files"]!.AsArray();

    [Fact]
    public async Task A_tampered_byte_or_a_foreign_key_is_refused()
    {
        await using var rig = new Rig();
        var (pair, acceptor, _) = Published(rig);
        Assert.Empty(acceptor.AcceptClient(pair, "stable", null).Violations);

        var tampered = pair.Json.ToArray();
        // Flipping one bit in byte 10 of the signed JSON is enough to fail the signature, and it
        // is the only violation.
        tampered[10] ^= 1;
        Assert.Equal(ManifestRule.Signature, acceptor.AcceptClient(pair with { Json = tampered }, "stable", null).Violations.Single().Rule);

        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A freshly made P-256 key is the only trusted one here, so the host's signature matches
        // no trusted key and nothing is accepted.
        var other = new ManifestAcceptor(new ManifestSignatureVerifier(new TrustedKeys([Convert.ToBase64String(foreign.ExportSubjectPublicKeyInfo())])),
            ManifestTrust.ProductionFloors());
        Assert.Null(other.AcceptClient(pair, "stable", null).Manifest);
    }

    /// <summary>
    /// Each entry pairs a breach name, which the test switch turns into a JSON change, with the
    /// rule that must report it.
    /// </summary>
    public static TheoryData<string, ManifestRule> Rules => new()
    {
        { "json", ManifestRule.Json }, { "missing", ManifestRule.MissingField }, { "kind", ManifestRule.Kind },
        { "channel", ManifestRule.Channel }, { "schema", ManifestRule.Schema }, { "version", ManifestRule.Version },
        { "groups", ManifestRule.Groups }, { "policy", ManifestRule.Policy }, { "hash", ManifestRule.FileHash },
        { "size", ManifestRule.FileSize }, { "path", ManifestRule.Path }, { "collision", ManifestRule.PathCollision },
        { "meta", ManifestRule.ProgramLocation }, { "patcher", ManifestRule.RequiredFile }, { "kitpath", ManifestRule.KitPath },
        { "config", ManifestRule.ConfigGroup }, { "configname", ManifestRule.ConfigName }, { "timeout", ManifestRule.Timeout },
        { "portal", ManifestRule.Portal }, { "cert", ManifestRule.ServerCert }, { "realms", ManifestRule.Realms },
        { "url", ManifestRule.VersionUrl },
    };

    [Theory]
    [MemberData(nameof(Rules))]
    public async Task Each_rule_refuses_its_case(string breach, ManifestRule rule)
    {
        await using var rig = new Rig();
        var (pair, acceptor, _) = Published(rig, m =>
        {
            switch (breach)
            {
                case "missing": m.Remove("launch"); break;
                case "kind": m["kind"] = "launcher"; break;
                case "channel": m["channel"] = "beta"; break;
                case "schema": m["schema"] = 2; break;
                case "version": m["minimumLauncherVersion"] = "one"; break;
                // Removing the third group leaves the manifest without a group it needs.
                case "groups": m["groups"]!.AsArray().RemoveAt(2); break;
                case "policy": m["groups"]![0]!["policy"] = "create-once"; break;
                case "hash": Files(m, "program")[0]!["sha256"] = "ABC"; break;
                case "size": Files(m, "program")[0]!["size"] = -1; break;
                case "path": Files(m, "program")[0]!["path"] = "../evil.exe"; break;
                // Upper-casing the first program path into the second file makes two paths that
                // differ only in case, which counts as a collision.
                case "collision": Files(m, "program")[1]!["path"] = ((string)Files(m, "program")[0]!["path"]!).ToUpperInvariant(); break;
                case "meta": Files(m, "program")[0]!["path"] = "GardelinMeta/receipt.json"; break;
                // Renaming wow-patcher.exe in the kit group removes a file the kit must contain.
                case "patcher": Files(m, "kit").Single(f => (string)f!["path"]! == "wow-patcher.exe")!["path"] = "patcher.exe"; break;
                case "kitpath": Files(m, "kit")[0]!["path"] = "kit.json"; break;
                // A program file copied into the config group breaks the rules for that group.
                case "config": Files(m, "config").Add(Files(m, "program")[0]!.DeepClone()); break;
                case "configname": m["launch"]!["configName"] = "/etc/passwd"; break;
                case "timeout": m["launch"]!["timeoutSeconds"] = 0; break;
                // A quote in the portal would break out of the quoted realmlist value written to
                // the config file.
                case "portal": m["realms"]![0]!["portal"] = "a\" b"; break;
                case "cert": m["realms"]![0]!["serverCert"] = "certs/other.cer"; break;
                case "realms": m["realms"] = new JsonArray(); break;
                case "url": m["links"]!["support"] = "ftp://example/support"; break;
            }
        });
        // Truncated JSON is signed correctly, so the failure comes from parsing rather than from
        // the signature.
        if (breach == "json")
        {
            (pair, acceptor, var key) = Published(rig);
            var text = Encoding.UTF8.GetBytes("{\"schema\": 1, ");
            pair = new ManifestPair(text, Encoding.ASCII.GetBytes(Convert.ToBase64String(
                key.SignData(text, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))));
        }

        var (manifest, violations) = acceptor.AcceptClient(pair, "stable", null);
        Assert.Null(manifest);
        Assert.Contains(rule, violations.Select(v => v.Rule));
    }

    [Fact]
    public async Task A_launcher_manifest_with_a_malformed_package_is_refused()
    {
        await using var rig = new Rig();
        var key = ReleasePublisher.LoadOrCreateKey(rig.HostFolder);
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(rig.HostFolder, "stable", "launcher", "manifest.json")))!.AsObject();
        // A full package of size 0 is refused with its own Package rule.
        json["fullPackage"]!["size"] = 0;
        // Sign writes manifest.json and manifest.sig into a separate folder, so the host's release
        // is left as it is.
        ReleasePublisher.Sign(json, Path.Combine(rig.Root, "changed"), key);
        var pair = new ManifestPair(File.ReadAllBytes(Path.Combine(rig.Root, "changed", "manifest.json")),
            File.ReadAllBytes(Path.Combine(rig.Root, "changed", "manifest.sig")));
        var acceptor = new ManifestAcceptor(new ManifestSignatureVerifier(new TrustedKeys([rig.Key])), ManifestTrust.ProductionFloors());
        Assert.Equal(ManifestRule.Package, acceptor.AcceptLauncher(pair, "stable", null).Violations.Single().Rule);
    }

    [Fact]
    public async Task A_sequence_below_the_accepted_one_or_below_the_floor_is_refused()
    {
        await using var rig = new Rig();
        var (pair, acceptor, _) = Published(rig);
        // Passing 2 as the last accepted sequence refuses the published manifest, whose sequence
        // is lower.
        Assert.Equal(ManifestRule.Sequence, acceptor.AcceptClient(pair, "stable", 2).Violations.Single().Rule);
        (pair, acceptor, _) = Published(rig, floors: new SequenceFloors(5, 1));
        // With no accepted sequence but a floor of 5 in force, the published sequence still falls
        // below the floor.
        Assert.Equal(ManifestRule.SequenceFloor, acceptor.AcceptClient(pair, "stable", null).Violations.Single().Rule);
    }

    [Fact]
    public async Task A_torn_cache_reads_as_none()
    {
        await using var rig = new Rig();
        var paths = new LauncherPaths(rig.DataRoot);
        var verifier = new ManifestSignatureVerifier(new TrustedKeys([rig.Key]));
        var cache = new ManifestCache(paths, verifier, NullLogger<ManifestCache>.Instance);
        var (pair, _, _) = Published(rig);
        // The cache keeps the signed pair, and Load checks it with the verifier, so a good pair
        // reads back.
        cache.Store(ManifestKind.Client, pair);
        Assert.NotNull(cache.Load(ManifestKind.Client));

        // Cutting the last five bytes off the cached JSON makes the load return null, not a broken
        // manifest.
        File.WriteAllBytes(Path.Combine(paths.CacheDirectory, "client.manifest.json"), pair.Json[..^5]);
        Assert.Null(cache.Load(ManifestKind.Client));
    }

    [Fact]
    public async Task A_tampered_manifest_shows_rejected_while_the_cached_one_stays_in_force()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        var manifest = Path.Combine(rig.HostFolder, "stable", "client", "manifest.json");
        // Changing the hosted JSON without signing it again breaks its signature.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("logon.example", "logon.evil"));
        await engine.RefreshAsync(default);
        Assert.Equal(ManifestCheck.Rejected, engine.Snapshot.ClientCheck);
        // The rejected fetch leaves the manifest accepted earlier, with its realm name, in force.
        Assert.Equal(ReleaseStatus.Accepted, engine.Snapshot.Release);
        Assert.Equal("Main", engine.Snapshot.RealmName);
    }

    [Fact]
    public async Task Ids_change_with_content_and_the_gate_reads_both_minimums()
    {
        await using var rig = new Rig();
        var (pair, acceptor, _) = Published(rig);
        var first = acceptor.AcceptClient(pair, "stable", null).Manifest!;
        var (changed, _, _) = Published(rig, m => Files(m, "program")[0]!["size"] = 1);
        var second = acceptor.AcceptClient(changed, "stable", null).Manifest!;
        // The same content gives the same FilesId each time it is accepted.
        Assert.Equal(ManifestIds.FilesId(first), ManifestIds.FilesId(acceptor.AcceptClient(pair, "stable", null).Manifest!));
        Assert.NotEqual(ManifestIds.FilesId(first), ManifestIds.FilesId(second));
        // The change touched only a program file, so FilesId changes while KitId does not.
        Assert.Equal(ManifestIds.KitId(first), ManifestIds.KitId(second));

        LauncherVersion.TryParse("1.2.0", out var current);
        Assert.True(LauncherVersionGate.MeetsMinimum(current!, null, first));
        // Versions compare by number in each part: 1.2.0 is below 1.10.0, although "1.2.0" would
        // sort after "1.10.0" as text.
        Assert.False(LauncherVersionGate.MeetsMinimum(current!, null, first with { MinimumLauncherVersion = "1.10.0" }));
    }
}
