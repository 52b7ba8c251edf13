/*
 * Tests VelopackSelfUpdater against FakeGateway, and ManifestCheckedWebSource against a served
 * folder. The launcher manifest's full package hash and size match PackageBytes. The updater's
 * decide, download and apply steps each return a status, and the tests walk the order of checks
 * behind them: an unusable manifest before the minimum version before the offered version, an
 * installation before the feed, the feed's name and version before the download, and the package
 * hash before anything is applied.
 */
using DalvaFen.Core.Manifests;
using DalvaFen.Core.SelfUpdate;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Velopack.Logging;

namespace DalvaFen.Tests;

public class SelfUpdateTests
{
    private static readonly byte[] PackageBytes = "package"u8.ToArray();

    /// <summary>
    /// The full package reference carries the lowercase hex SHA-256 of PackageBytes and its length,
    /// 7. The setup reference is not checked by these tests.
    /// </summary>
    private static LauncherManifest Manifest(string version = "2.0.0", string minimum = "1.0.0") => new(1, "launcher", "stable", 1,
        version, minimum, new PackageRef("DalvaFen-full.nupkg", Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(PackageBytes)),
            PackageBytes.Length), new PackageRef("DalvaFen-Setup.exe", new string('a', 64), 1));

    /// <summary>
    /// An offer of one full asset, which by default matches the manifest's version and package
    /// name.
    /// </summary>
    private static UpdateInfo Offer(string version = "2.0.0", string name = "DalvaFen-full.nupkg") =>
        new(new VelopackAsset { Version = SemanticVersion.Parse(version), FileName = name, Type = VelopackAssetType.Full }, false);

    private static VelopackSelfUpdater Updater(FakeGateway gateway) => new(gateway, NullLogger<VelopackSelfUpdater>.Instance);

    [Fact]
    public void The_decision_puts_an_unusable_manifest_first_then_the_minimum_then_the_version()
    {
        // Every manifest below is compared against a running version of 1.5.0.
        var updater = Updater(new FakeGateway { CurrentVersion = "1.5.0" });
        // An unparsable minimum gives Invalid even though version 2.0.0 would be newer.
        Assert.Equal(UpdateKind.Invalid, updater.Decide(Manifest(minimum: "x")).Kind);
        // A minimum of 1.6.0 is above 1.5.0, so the update is required, and it is reported as
        // available.
        Assert.Equal((UpdateKind.Required, true), (updater.Decide(Manifest(minimum: "1.6.0")).Kind, updater.Decide(Manifest(minimum: "1.6.0")).UpdateAvailable));
        Assert.Equal(UpdateKind.Optional, updater.Decide(Manifest()).Kind);
        // A manifest at 1.5.0, equal to the running version, offers nothing.
        Assert.Equal((UpdateKind.None, false), (updater.Decide(Manifest("1.5.0")).Kind, updater.Decide(Manifest("1.5.0")).UpdateAvailable));
    }

    [Fact]
    public async Task A_download_needs_an_install_and_the_feed_to_offer_the_named_package_that_passes_its_check()
    {
        var gateway = new FakeGateway();
        var updater = Updater(gateway);
        Assert.Equal(SelfUpdateStatus.NotInstalled, (await updater.DownloadAsync(Manifest(), null, default)).Status);

        gateway.IsInstalled = true;
        gateway.Offer = Offer("2.1.0");
        // The feed offers 2.1.0 while the manifest names 2.0.0, so the versions do not match.
        Assert.Equal(SelfUpdateStatus.FeedMismatch, (await updater.DownloadAsync(Manifest(), null, default)).Status);
        gateway.Offer = Offer(name: "Other-full.nupkg");
        // The right version with a different file name is also a mismatch.
        Assert.Equal(SelfUpdateStatus.FeedMismatch, (await updater.DownloadAsync(Manifest(), null, default)).Status);

        gateway.Offer = Offer();
        // A PackageCheckException from the download maps to PackageCheckFailed; any other
        // exception, here an HTTP failure, maps to Failed.
        gateway.DownloadFailure = new PackageCheckException("wrong hash");
        Assert.Equal(SelfUpdateStatus.PackageCheckFailed, (await updater.DownloadAsync(Manifest(), null, default)).Status);
        gateway.DownloadFailure = new HttpRequestException("gone");
        Assert.Equal(SelfUpdateStatus.Failed, (await updater.DownloadAsync(Manifest(), null, default)).Status);
        gateway.DownloadFailure = null;
        Assert.Equal(SelfUpdateStatus.Downloaded, (await updater.DownloadAsync(Manifest(), null, default)).Status);
    }

    [Fact]
    public async Task Applying_needs_a_staged_package_that_passes_its_check()
    {
        // PackagePath is a fresh temporary file that the test fills and then deletes.
        var gateway = new FakeGateway { IsInstalled = true, PackagePath = Path.GetTempFileName() };
        var updater = Updater(gateway);
        // Nothing is pending yet, so there is nothing to apply.
        Assert.Equal(SelfUpdateStatus.NothingToApply, (await updater.ApplyAndRestartAsync(Manifest(), default)).Status);

        gateway.PendingRestart = Offer().TargetFullRelease;
        // The staged file no longer matches the manifest's hash, so it is refused and nothing is
        // applied.
        File.WriteAllText(gateway.PackagePath, "tampered");
        Assert.Equal(SelfUpdateStatus.PackageCheckFailed, (await updater.ApplyAndRestartAsync(Manifest(), default)).Status);
        Assert.Null(gateway.Applied);

        File.WriteAllBytes(gateway.PackagePath, PackageBytes);
        Assert.Equal(SelfUpdateStatus.Applying, (await updater.ApplyAndRestartAsync(Manifest(), default)).Status);
        // The applied asset is the same object that was pending.
        Assert.Same(gateway.PendingRestart, gateway.Applied);
        File.Delete(gateway.PackagePath);
    }

    [Fact]
    public async Task The_checked_source_drops_deltas_refuses_an_unnamed_entry_unfetched_and_deletes_a_package_that_differs()
    {
        var root = Directory.CreateTempSubdirectory("dalvafen-").FullName;
        var served = Path.Combine(root, "DalvaFen-full.nupkg");
        // "PACKAGE" is 7 bytes, like PackageBytes, and matches the feed's Size of 7, so only the
        // hash check can refuse it.
        File.WriteAllBytes(served, "PACKAGE"u8.ToArray());
        string Entry(string type) => $$"""{"PackageId":"DalvaFen","Version":"2.0.0","Type":"{{type}}","FileName":"DalvaFen-full.nupkg","Size":7}""";
        // The feed lists the same package twice, once as Full and once as Delta.
        File.WriteAllText(Path.Combine(root, "releases.linux.json"), $$"""{"Assets":[{{Entry("Full")}},{{Entry("Delta")}}]}""");
        using var server = new Stubs.ContentHost.ContentServer(root);
        var manifest = Manifest();
        Assert.True(LauncherVersion.TryParse(manifest.Version, out var version));
        var source = new ManifestCheckedWebSource(server.Address, new ExpectedPackage(version, manifest.FullPackage));
        var logger = new NullVelopackLogger();
        var local = Path.Combine(root, "local.nupkg");

        var feed = await source.GetReleaseFeed(logger, "DalvaFen", "linux");
        // Only the full entry survives.
        Assert.Equal(VelopackAssetType.Full, Assert.Single(feed.Assets).Type);

        // An entry whose name differs from the manifest is refused before any local file is
        // written.
        await Assert.ThrowsAsync<PackageCheckException>(() => source.DownloadReleaseEntry(logger, Offer(name: "Other-full.nupkg").TargetFullRelease, local, null, default));
        Assert.False(File.Exists(local));

        // The served bytes have a different hash, so the download is refused and the local file is
        // removed.
        var refused = await Assert.ThrowsAsync<PackageCheckException>(() => source.DownloadReleaseEntry(logger, feed.Assets[0], local, null, default));
        Assert.Contains("SHA-256", refused.Message);
        Assert.False(File.Exists(local));

        // With the right bytes served, the same entry downloads and is kept.
        File.WriteAllBytes(served, PackageBytes);
        await source.DownloadReleaseEntry(logger, feed.Assets[0], local, null, default);
        Assert.Equal(PackageBytes, File.ReadAllBytes(local));
        Directory.Delete(root, true);
    }
}
