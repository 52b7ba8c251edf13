/*
 * Checks that ReadinessEvaluator ranks its rules. Each case starts from all-ready facts and sets
 * one fault together with a fault of lower priority, so the expected state shows which one wins.
 */
using DalvaFen.Core.Client;

namespace DalvaFen.Tests;

public class ReadinessEvaluatorTests
{
    private static readonly ReadinessFacts Ready = new(
        OperationRunning: false, LauncherUpdateRequired: false, GameFolderChosen: true, GameFolderValid: true,
        ReceiptExists: true, ManifestAccepted: true, FilesUpToDate: true, KitReady: true, DryRunFailed: false,
        GameRunning: false);

    [Fact]
    public void Rules_apply_in_priority_order()
    {
        Assert.Equal(ReadinessState.Play, ReadinessEvaluator.Evaluate(Ready));
        // Read downward, the order runs Busy, LauncherUpdateRequired, ChooseFolder, Install,
        // Update, CannotStart, then Play. For example, a failed dry run alone gives CannotStart,
        // but it gives Update once the kit is not ready as well.
        Assert.Equal(ReadinessState.CannotStart, ReadinessEvaluator.Evaluate(Ready with { DryRunFailed = true }));
        Assert.Equal(ReadinessState.Update, ReadinessEvaluator.Evaluate(Ready with { DryRunFailed = true, KitReady = false }));
        Assert.Equal(ReadinessState.Install, ReadinessEvaluator.Evaluate(Ready with { ReceiptExists = false, FilesUpToDate = false }));
        Assert.Equal(ReadinessState.ChooseFolder, ReadinessEvaluator.Evaluate(Ready with { GameFolderValid = false, ReceiptExists = false }));
        Assert.Equal(ReadinessState.LauncherUpdateRequired, ReadinessEvaluator.Evaluate(Ready with { LauncherUpdateRequired = true, GameFolderChosen = false }));
        Assert.Equal(ReadinessState.Busy, ReadinessEvaluator.Evaluate(Ready with { OperationRunning = true, LauncherUpdateRequired = true }));
        // IsPlayBlocked is true for a running game even when every other fact is ready.
        Assert.True(ReadinessEvaluator.IsPlayBlocked(Ready with { GameRunning = true }));
    }
}
