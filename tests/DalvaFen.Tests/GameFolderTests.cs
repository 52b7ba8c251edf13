/*
 * Tests for the game folder and the files in it: which folders the launcher refuses and why, which
 * manifest paths are refused, and how an install plan sorts files into add, replace, keep and
 * drop. They also cover how the stage-and-swap installer fails early, how it recovers from an
 * interrupted run, and how the quick check and the full verify differ. Most tests build a Rig and
 * drive the engine or the installer against the rig's server. Some also call GameFolderRules,
 * InstallPlanner, ReceiptStore and ClientChecker directly.
 */
using DalvaFen.Core.App;
using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalvaFen.Tests;

public class GameFolderTests
{
    [Fact]
    public async Task Each_folder_refusal_comes_with_its_reason()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        // Returns the refusal carried by the folder check, or null when the choice produced no
        // check or the check has no refusal.
        async Task<FolderRefusal?> Refusal(string folder) => (await engine.ChooseGameFolderAsync(folder, default)).Check?.Refusal;
        Assert.Equal(FolderRefusal.InvalidPath, await Refusal(""));
        Assert.Equal(FolderRefusal.DriveRoot, await Refusal("/"));
        Assert.Equal(FolderRefusal.InsideLauncherData, await Refusal(Path.Combine(rig.DataRoot, "game")));
        // The rules are built here without the engine so that the disk can report only 100 bytes,
        // which is too little for the client's files.
        var rules = new GameFolderRules(new Core.Shell.LauncherPaths(rig.DataRoot), new FakeDiskSpace(100), NullLogger<GameFolderRules>.Instance);
        Assert.Equal(FolderRefusal.NotEnoughSpace, rules.Check(rig.GameFolder).Refusal);
        // A disk one byte below LowSpaceBytes triggers the warning flag. This assertion does not
        // look at whether the folder is also refused.
        Assert.True(new GameFolderRules(new Core.Shell.LauncherPaths(rig.DataRoot), new FakeDiskSpace(GameFolderRules.LowSpaceBytes - 1),
            NullLogger<GameFolderRules>.Instance).Check(rig.GameFolder).LowSpaceWarning);
    }

    /// <summary>
    /// Each case fails on syntax alone. A ".." segment escapes the folder. A rooted or drive-letter
    /// path and an empty segment ("//") are malformed. The meta folder is matched whatever its
    /// case, even with a backslash separator.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt", UnsafePathReason.Escapes)]
    [InlineData("/etc/passwd", UnsafePathReason.Malformed)]
    [InlineData("C:/Windows/win.ini", UnsafePathReason.Malformed)]
    [InlineData("Data//x.MPQ", UnsafePathReason.Malformed)]
    [InlineData("gardelinmeta\\receipt.json", UnsafePathReason.MetaFolder)]
    public void Unsafe_manifest_paths_are_refused_with_their_reason(string path, UnsafePathReason reason)
    {
        // The base folder is never touched on disk, so it need not exist. Only the reason reported
        // through the out parameter is checked.
        Assert.False(GamePaths.TryResolveSyntax("/games/g", path, out _, out var actual));
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void A_link_on_the_way_is_refused_and_a_backslash_path_resolves()
    {
        var folder = Directory.CreateTempSubdirectory("dalvafen-links-").FullName;
        // "Data" becomes a symbolic link to the temp folder, so any manifest path under Data would
        // leave the game folder through it.
        Directory.CreateSymbolicLink(Path.Combine(folder, "Data"), Path.GetTempPath());
        // Unlike TryResolveSyntax, Resolve looks at the disk along the way and throws
        // UnsafePathException with the ReparsePoint reason.
        Assert.Equal(UnsafePathReason.ReparsePoint, Assert.Throws<UnsafePathException>(() => GamePaths.Resolve(folder, "Data/x.MPQ")).Reason);
        // A backslash in a manifest path is read as a separator, and the result is joined with the
        // platform separator.
        Assert.Equal(Path.Combine(folder, "Interface", "x.toc"), GamePaths.Resolve(folder, "Interface\\x.toc"));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task The_plan_adds_replaces_keeps_and_drops()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        // Release 2 removes readme.txt and adds new.txt. Files under the release's "program" input
        // appear in the manifest at the game folder root, without the "program/" prefix.
        rig.WriteRelease(2, input =>
        {
            File.Delete(Path.Combine(input, "program", "readme.txt"));
            Rig.Write(input, "program/new.txt", "new");
        });
        // The engine fetches release 2 here. LoadClient below reads the same signed manifest
        // straight from the host folder.
        await engine.RefreshAsync(default);
        var manifest = LoadClient(rig);
        var receipt = new ReceiptStore(NullLogger<ReceiptStore>.Instance).Load(rig.GameFolder);
        // The plan compares the release 2 manifest with the folder and with the receipt written by
        // the release 1 install.
        var plan = await new InstallPlanner(NullLogger<InstallPlanner>.Instance).PlanAsync(rig.GameFolder, manifest, receipt, default);
        Assert.Equal(PlanAction.Add, plan.Files.Single(f => f.File.Path == "new.txt").Action);
        // common.MPQ changes content between releases, so it is replaced. .build.info is the same
        // in both, so it is kept.
        Assert.Equal(PlanAction.Replace, plan.Files.Single(f => f.File.Path == "Data/common.MPQ").Action);
        Assert.Equal(PlanAction.Keep, plan.Files.Single(f => f.File.Path == ".build.info").Action);
        // Drops lists receipt paths that the new manifest no longer names.
        Assert.Equal(["readme.txt"], plan.Drops);
    }

    /// <summary>
    /// Accepts the host's current client manifest with the rig's trusted key and the production
    /// floors. No previously accepted sequence is passed, and the test assumes acceptance succeeds.
    /// </summary>
    private static ClientManifest LoadClient(Rig rig)
    {
        var pair = new ManifestPair(File.ReadAllBytes(Path.Combine(rig.HostFolder, "stable", "client", "manifest.json")),
            File.ReadAllBytes(Path.Combine(rig.HostFolder, "stable", "client", "manifest.sig")));
        return new ManifestAcceptor(new ManifestSignatureVerifier(new TrustedKeys([rig.Key])), ManifestTrust.ProductionFloors())
            .AcceptClient(pair, "stable", null).Manifest!;
    }

    /// <summary>
    /// Builds an installer whose downloader talks to the rig's server. The optional checkpoint is
    /// handed each step name, such as "swapped:Data/common.MPQ", so a test can throw at an exact
    /// point.
    /// </summary>
    private static StageSwapInstaller Installer(Rig rig, IDiskSpace? disk = null, Action<string>? checkpoint = null)
    {
        var downloader = new HttpObjectDownloader(rig.Server!.Address, new ObjectDownloaderOptions(), NullLogger<HttpObjectDownloader>.Instance);
        return new StageSwapInstaller(downloader, rig.Probe, disk ?? new FakeDiskSpace(),
            new InstallPlanner(NullLogger<InstallPlanner>.Instance), new ReceiptStore(NullLogger<ReceiptStore>.Instance),
            new ClientInstallerOptions(), NullLogger<StageSwapInstaller>.Instance) { Checkpoint = checkpoint };
    }

    /// <summary>
    /// The request's identity is the manifest's FilesId, which the checker later compares against
    /// the receipt.
    /// </summary>
    private static InstallRequest Request(Rig rig, ClientManifest manifest) => new(rig.GameFolder, manifest, ManifestIds.FilesId(manifest));

    [Fact]
    public async Task Too_little_space_and_a_wrong_build_info_fail_before_the_live_tree_changes()
    {
        await using var rig = new Rig();
        var manifest = LoadClient(rig);
        // A disk reporting 10 bytes fails with a Space kind before any download.
        var space = await Assert.ThrowsAsync<LauncherException>(() =>
            Installer(rig, new FakeDiskSpace(10)).InstallAsync(Request(rig, manifest), null!, default));
        Assert.Equal(FailureKind.Space, space.Kind);

        var integrity = await Assert.ThrowsAsync<LauncherException>(() =>
            Installer(rig).InstallAsync(Request(rig, manifest with { ClientBuild = 99999 }), null!, default));
        Assert.Equal((FailureKind.Integrity, ".build.info"), (integrity.Kind, integrity.Path));
        // readme.txt is a program file, so its absence shows that neither failure wrote into the
        // live folder.
        Assert.False(File.Exists(Path.Combine(rig.GameFolder, "readme.txt")));
    }

    [Fact]
    public async Task An_install_cut_off_at_a_checkpoint_heals_on_the_next_run()
    {
        await using var rig = new Rig();
        var manifest = LoadClient(rig);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(rig, checkpoint: step =>
        {
            // Throwing right after common.MPQ is swapped in leaves some files in place and the
            // rest not.
            if (step == "swapped:Data/common.MPQ") throw new InvalidOperationException("power loss");
        }).InstallAsync(Request(rig, manifest), null!, default));
        // Classify reads the folder alone, with no manifest, and sees the unfinished install.
        Assert.Equal(FolderKind.Interrupted, GameFolderRules.Classify(rig.GameFolder));

        var result = await Installer(rig).InstallAsync(Request(rig, manifest), null!, default);
        Assert.Equal(GameFolderRules.Classify(rig.GameFolder), FolderKind.Installed);
        // The second run installs fewer files than the program group holds, because files that
        // were already swapped in are not added or replaced again.
        Assert.True(result.Added + result.Replaced < manifest.Group("program")!.Files.Count);
        var check = await new ClientChecker(new ReceiptStore(NullLogger<ReceiptStore>.Instance), NullLogger<ClientChecker>.Instance)
            .VerifyAsync(rig.GameFolder, ManifestIds.FilesId(manifest), default);
        Assert.True(check.IsUpToDate);
    }

    [Fact]
    public async Task The_quick_check_trusts_size_and_time_while_verify_hashes_and_a_torn_receipt_reads_as_none()
    {
        await using var rig = new Rig();
        await rig.InstalledAsync();
        var receipts = new ReceiptStore(NullLogger<ReceiptStore>.Instance);
        var checker = new ClientChecker(receipts, NullLogger<ClientChecker>.Instance);
        var filesId = receipts.Load(rig.GameFolder)!.FilesId;
        var file = Path.Combine(rig.GameFolder, "Data", "common.MPQ");
        var written = File.GetLastWriteTimeUtc(file);
        // "common data X" has the same 13 bytes as "common data 1", and the write time is put
        // back, so size and time both still match the receipt.
        File.WriteAllText(file, "common data X");
        File.SetLastWriteTimeUtc(file, written);

        // The quick check trusts size and time, so it misses the change.
        Assert.Equal(ClientCheckStatus.UpToDate, (await checker.QuickCheckAsync(rig.GameFolder, filesId, default)).Status);
        var verify = await checker.VerifyAsync(rig.GameFolder, filesId, default);
        // Verify hashes each file, so it reports the changed file by its manifest path.
        Assert.Equal((ClientCheckStatus.Changed, "Data/common.MPQ"), (verify.Status, verify.ProblemPaths.Single()));
        // Any FilesId other than the receipt's reads as Outdated, whatever the files hold.
        Assert.Equal(ClientCheckStatus.Outdated, (await checker.QuickCheckAsync(rig.GameFolder, "other", default)).Status);

        var receipt = Path.Combine(rig.GameFolder, "GardelinMeta", ReceiptStore.FileName);
        // Cutting the receipt to its first 40 characters leaves JSON that cannot be read, which
        // the checker reports as no receipt at all.
        File.WriteAllText(receipt, File.ReadAllText(receipt)[..40]);
        Assert.Equal(ClientCheckStatus.NoReceipt, (await checker.QuickCheckAsync(rig.GameFolder, filesId, default)).Status);
    }
}
