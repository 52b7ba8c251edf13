namespace DalvaFen.Core.Client;

/// <summary>
/// Derives the launcher readiness state from facts that are gathered elsewhere.
/// Evaluation itself reads no files: the facts come from the receipt reader, the
/// manifest poll, the plan and the process probe.
/// </summary>
public sealed record ReadinessFacts(
    bool OperationRunning,
    bool LauncherUpdateRequired,
    bool GameFolderChosen,
    bool GameFolderValid,
    bool ReceiptExists,
    bool ManifestAccepted,
    bool FilesUpToDate,
    bool KitReady,
    bool DryRunFailed,
    bool GameRunning);

/// <summary>
/// Rules are checked top to bottom and the first match wins, so a fact only matters when every
/// earlier rule has passed.
/// </summary>
public static class ReadinessEvaluator
{
    /// <summary>
    /// Evaluated in exactly this priority order.
    ///
    /// 1. operation running        -> Busy
    /// 2. update required          -> LauncherUpdateRequired
    /// 3. no chosen/valid folder   -> ChooseFolder
    /// 4. no receipt               -> Install
    /// 5. receipt without accepted manifest, without complete files or without a
    ///    complete kit                                              -> Update
    /// 6. dry run failed           -> CannotStart
    /// 7. everything true          -> Play
    /// </summary>
    public static ReadinessState Evaluate(ReadinessFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Busy comes first so a running operation hides every other state, even a missing folder.
        if (facts.OperationRunning)
        {
            return ReadinessState.Busy;
        }

        if (facts.LauncherUpdateRequired)
        {
            return ReadinessState.LauncherUpdateRequired;
        }

        if (!facts.GameFolderChosen || !facts.GameFolderValid)
        {
            return ReadinessState.ChooseFolder;
        }

        if (!facts.ReceiptExists)
        {
            return ReadinessState.Install;
        }

        // Any one of the three gaps is enough for Update once a receipt exists. A first install
        // without a receipt never reaches this rule.
        if (!facts.ManifestAccepted || !facts.FilesUpToDate || !facts.KitReady)
        {
            return ReadinessState.Update;
        }

        // A failed dry run only counts once the files are complete, so CannotStart never hides a
        // pending update.
        if (facts.DryRunFailed)
        {
            return ReadinessState.CannotStart;
        }

        return ReadinessState.Play;
    }

    /// <summary>
    /// True when launching must be blocked because a game process is already running
    /// (the main button then offers to close it: Restart).
    /// </summary>
    public static bool IsPlayBlocked(ReadinessFacts facts) => facts.GameRunning && Evaluate(facts) == ReadinessState.Play;
}
