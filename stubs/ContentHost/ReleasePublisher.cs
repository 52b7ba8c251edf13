// Stand-in for the content host (a server that cannot be had here): turns an input folder into a
// release the launcher reads — content-addressed objects and the two signed manifests.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaFen.Stubs.ContentHost;

/// <summary>
/// Input folder: <c>release.json</c> (sequence, build, realms, launch and launcher settings),
/// <c>program/</c> (the game files), <c>kit/</c> (the patcher and the realm certificate) and
/// <c>config/</c> (the one config template).
/// </summary>
public static class ReleasePublisher
{
    public const string KeyFolder = ".key";

    /// <summary>Publishes the release and returns the base64 public key its manifests are signed with.</summary>
    /// <param name="packed">The output folder of a <c>vpk pack</c> run whose feed and full package are published with the
    /// launcher manifest, or <c>null</c> for placeholder launcher packages.</param>
    public static string Publish(string input, string output, string channel, string? packed = null)
    {
        var release = JsonNode.Parse(File.ReadAllText(Path.Combine(input, "release.json")))!.AsObject();
        using var key = LoadOrCreateKey(output);
        var groups = new JsonArray(
            Group("program", "owned", Path.Combine(input, "program"), output),
            Group("kit", "owned", Path.Combine(input, "kit"), output),
            Group("config", "create-once", Path.Combine(input, "config"), output));
        var client = new JsonObject
        {
            ["schema"] = 1,
            ["kind"] = "client",
            ["channel"] = channel,
            ["sequence"] = release["sequence"]!.GetValue<long>(),
            ["minimumLauncherVersion"] = release["minimumLauncherVersion"]!.GetValue<string>(),
            ["clientBuild"] = release["clientBuild"]!.GetValue<int>(),
            ["gameVersion"] = release["gameVersion"]!.GetValue<string>(),
            ["groups"] = groups,
            ["kitSource"] = release["kitSource"]!.DeepClone(),
            ["launch"] = release["launch"]!.DeepClone(),
            ["realms"] = release["realms"]!.DeepClone(),
            ["links"] = release["links"]!.DeepClone(),
        };
        var launcherRelease = release["launcher"]!;
        var launcher = new JsonObject
        {
            ["schema"] = 1,
            ["kind"] = "launcher",
            ["channel"] = channel,
            ["sequence"] = release["sequence"]!.GetValue<long>(),
            ["version"] = launcherRelease["version"]!.GetValue<string>(),
            ["minimumVersion"] = launcherRelease["minimumVersion"]!.GetValue<string>(),
            ["fullPackage"] = packed is null
                ? Package(launcherRelease["fullPackage"]!.GetValue<string>(), output, channel)
                : PackedPackage(packed, launcherRelease["version"]!.GetValue<string>(), output, channel),
            ["setup"] = Package(launcherRelease["setup"]!.GetValue<string>(), output, channel),
        };
        Sign(client, Path.Combine(output, channel, "client"), key);
        Sign(launcher, Path.Combine(output, channel, "launcher"), key);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Writes the manifest's exact bytes and the base64 P1363 ECDSA P-256 / SHA-256 signature over them.</summary>
    public static void Sign(JsonObject manifest, string folder, ECDsa key)
    {
        Directory.CreateDirectory(folder);
        var json = Encoding.UTF8.GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), json);
        File.WriteAllText(Path.Combine(folder, "manifest.sig"),
            Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    /// <summary>The release's signing key, made on the first publish and kept beside the release.</summary>
    public static ECDsa LoadOrCreateKey(string output)
    {
        var path = Path.Combine(output, KeyFolder, "signing.pem");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            key.ImportFromPem(File.ReadAllText(path));
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, key.ExportECPrivateKeyPem());
        }

        return key;
    }

    private static JsonObject Group(string id, string policy, string folder, string output)
    {
        var files = new JsonArray();
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var (sha, size) = Store(file, output);
            files.Add(new JsonObject
            {
                ["path"] = Path.GetRelativePath(folder, file).Replace('\\', '/'),
                ["sha256"] = sha,
                ["size"] = size,
            });
        }

        return new JsonObject { ["id"] = id, ["policy"] = policy, ["files"] = files };
    }

    /// <summary>Copies a file to <c>objects/ab/&lt;sha256&gt;</c>.</summary>
    private static (string Sha256, long Size) Store(string file, string output)
    {
        var bytes = File.ReadAllBytes(file);
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var target = Path.Combine(output, "objects", sha[..2], sha);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, bytes);
        return (sha, bytes.LongLength);
    }

    /// <summary>
    /// Copies the Velopack feed files of a <c>vpk pack</c> output folder and the full package of
    /// <paramref name="version"/> they list into the feed folder.
    /// </summary>
    private static JsonObject PackedPackage(string packed, string version, string output, string channel)
    {
        var folder = Path.Combine(output, channel, "launcher");
        Directory.CreateDirectory(folder);
        string? name = null;
        foreach (var feed in Directory.EnumerateFiles(packed, "releases.*.json"))
        {
            File.Copy(feed, Path.Combine(folder, Path.GetFileName(feed)), overwrite: true);
            name ??= JsonNode.Parse(File.ReadAllText(feed))!["Assets"]!.AsArray()
                .FirstOrDefault(a => (string?)a!["Type"] == "Full" && (string?)a["Version"] == version)?["FileName"]?.GetValue<string>();
        }

        return Package(name ?? throw new InvalidOperationException($"{packed} holds no full package of launcher {version}"),
            output, channel, File.ReadAllBytes(Path.Combine(packed, name)));
    }

    /// <summary>A launcher package named in the launcher manifest, placed in the feed folder.</summary>
    private static JsonObject Package(string name, string output, string channel, byte[]? bytes = null)
    {
        var folder = Path.Combine(output, channel, "launcher");
        Directory.CreateDirectory(folder);
        bytes ??= Encoding.UTF8.GetBytes("launcher package " + name);
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return new JsonObject { ["name"] = name, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["size"] = bytes.Length };
    }
}
