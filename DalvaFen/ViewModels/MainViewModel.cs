using System.ComponentModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DalvaFen.Core.App;
using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Play;

using Strings = DalvaFen.Resources.Strings;

namespace DalvaFen.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Binary megabyte: a limit of "1" means 1_048_576 bytes per second.
    /// </summary>
    private const double BytesPerMegabyte = 1_048_576;

    // The largest limit the speed-limit field accepts.
    private const double MaxSpeedLimitMegabytes = 10_000;

    /// <summary>
    /// Every property that reads _snapshot must be listed here, or it keeps showing the old value
    /// after a new snapshot arrives. The texts that depend only on the language are left out; a
    /// language switch refreshes everything.
    /// </summary>
    private static readonly string[] SnapshotProperties =
    [
        nameof(VersionText), nameof(RealmTitle), nameof(HasRealm), nameof(ConnectionText), nameof(IsConnectionOnline),
        nameof(IsConnectionFailed), nameof(Headline), nameof(Description), nameof(HasDescription), nameof(IsToneNeutral),
        nameof(IsToneCaution), nameof(IsToneCritical), nameof(MainButtonText), nameof(MainButtonEnabled), nameof(MainButtonReason),
        nameof(HasMainButtonReason), nameof(ShowMainButton), nameof(ShowCannotStartActions), nameof(ShowCancelInSlot), nameof(ShowCancelBelow),
        nameof(CanVerify), nameof(HasGameFolder), nameof(ReleaseProblemText), nameof(HasReleaseProblem), nameof(ShowUpdateCheckNotice),
        nameof(UpdateCheckNoticeText), nameof(ShowGameClosedQuickly), nameof(HasNotices), nameof(ShowProgress), nameof(IsOperationRunning),
        nameof(ProgressPercent), nameof(ProgressIndeterminate), nameof(IsPaused), nameof(StepText), nameof(PercentText),
        nameof(HasBytes), nameof(ProgressAmountText), nameof(SpeedText), nameof(TimeLeftText), nameof(HasTimeLeft),
        nameof(ShowPause), nameof(ShowResume), nameof(HasFailure), nameof(FailureText), nameof(FailureDetail),
        nameof(CanRetry), nameof(ShowVerifyOnFailure), nameof(ShowErrorBlock), nameof(ErrorTitle), nameof(ErrorMessage),
        nameof(ErrorPath), nameof(HasErrorPath), nameof(ErrorDetail), nameof(ErrorCanRetry), nameof(ErrorCanVerify),
        nameof(FolderText), nameof(FreeSpaceText), nameof(HasFreeSpace), nameof(IsLowSpace), nameof(FolderMessage),
        nameof(HasFolderMessage)
    ];

    /// <summary>
    /// Null in the preview constructors; every command checks it before calling the engine.
    /// </summary>
    private readonly LauncherEngine? _engine;
    private readonly IWindowServices? _window;
    /// <summary>
    /// Runs work on the UI thread. Property changes raised from snapshots go through it.
    /// </summary>
    private readonly Action<Action> _post;
    private LauncherSnapshot _snapshot;
    private string? _folderMessage;
    /// <summary>
    /// 1 while a snapshot pass is posted but not yet applied. It is only touched through
    /// Interlocked.
    /// </summary>
    private int _applyPending;

    // The settings page's open section; the view binds its tabs to the IsSection* flags.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSectionLauncher))]
    [NotifyPropertyChangedFor(nameof(IsSectionDownloads))]
    [NotifyPropertyChangedFor(nameof(IsSectionGame))]
    public partial SettingsSection Section { get; set; }

    /// <summary>
    /// A false write is ignored, so a radio group unchecking the old tab cannot change the section.
    /// </summary>
    public bool IsSectionLauncher { get => Section == SettingsSection.Launcher; set { if (value) Section = SettingsSection.Launcher; } }
    public bool IsSectionDownloads { get => Section == SettingsSection.Downloads; set { if (value) Section = SettingsSection.Downloads; } }
    public bool IsSectionGame { get => Section == SettingsSection.Game; set { if (value) Section = SettingsSection.Game; } }

    // Opening the overlay re-derives the field and clears any prior outcome, so reopening shows the current choice rather than the last result.
    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        // Re-derived from the snapshot, so text typed but never applied is discarded when the
        // overlay reopens.
        SpeedLimitText = FormatSpeedLimit(_snapshot.SpeedLimitBytesPerSecond);
        SpeedLimitMessage = "";
        SpeedLimitIsInvalid = false;
        if (_window is not null)
            await _window.ShowSettingsAsync(this);
    }

    /// <summary>
    /// Starts in the started state, so the previewer shows a real screen rather than the starting
    /// placeholder.
    /// </summary>
    public MainViewModel() : this(
        new LauncherSnapshot
        {
            Started = true,
            LauncherVersion = "0.0.0"
        },
        null)
    {
    }

    public MainViewModel(LauncherSnapshot snapshot, IWindowServices? window)
    {
        // No dispatcher here: posted work runs inline.
        _post = action => action();
        _snapshot = snapshot;
        _window = window;
        SpeedLimitText = FormatSpeedLimit(snapshot.SpeedLimitBytesPerSecond);
        UiLanguage.Changed += OnLanguageChanged;
    }

    public MainViewModel(LauncherEngine engine, IWindowServices window, Action<Action> post)
    {
        _engine = engine;
        _window = window;
        _post = post;
        _snapshot = engine.Snapshot;
        SpeedLimitText = FormatSpeedLimit(_snapshot.SpeedLimitBytesPerSecond);
        // _snapshot is taken before subscribing; a change that lands in between still raises the
        // event and posts a pass.
        engine.SnapshotChanged += OnSnapshotChanged;
        UiLanguage.Changed += OnLanguageChanged;
    }

    // The language every displayed value is formatted in. Switching the language resets the UI culture, so numbers and durations
    // follow the translated words.
    private static CultureInfo Culture => CultureInfo.CurrentUICulture;

    public string Title => Strings.AppTitle;

    public string VersionText => string.Format(Culture, Strings.VersionFormat, _snapshot.LauncherVersion);

    public string RealmTitle => _snapshot.RealmName ?? Strings.AppTitle;
    public bool HasRealm => _snapshot.RealmName is not null;

    public string ConnectionText =>
        _snapshot.Connection switch
        {
            ConnectionState.Online => Strings.ConnectionOnline,
            ConnectionState.Offline => Strings.ConnectionOffline,
            ConnectionState.Partial when _snapshot.ClientCheck == ManifestCheck.NotReachable => Strings.ConnectionGameCheckFailed,
            ConnectionState.Partial => Strings.ConnectionLauncherCheckFailed,
            _ => Strings.ConnectionUnknown
        };

    // Which dot the status text gets beside it: online, or failed when offline or when the launcher could not be verified.
    public bool IsConnectionOnline => _snapshot.Connection == ConnectionState.Online;
    public bool IsConnectionFailed => _snapshot.Connection is ConnectionState.Offline or ConnectionState.Partial;

    // The language is bound both ways like Section; switching it changes the UI language and tells the engine.
    public bool IsRussian { get => UiLanguage.Current == "ru"; set { if (value) SetLanguage("ru"); } }
    public bool IsEnglish { get => UiLanguage.Current == "en"; set { if (value) SetLanguage("en"); } }

    // Without the engine (previewer, tests) only the UI switches.
    private void SetLanguage(string language)
    {
        // Reselecting the current language does nothing, so the speed field and folder message are
        // not reset.
        if (UiLanguage.Current == language) return;
        UiLanguage.Switch(language);
        _engine?.SetLanguageAsync(language, default);
    }

    // Every displayed text changes with the language, so the speed-limit field is re-formatted, its outcome and the folder message
    // are cleared, and every binding is refreshed.
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        SpeedLimitText = FormatSpeedLimit(_snapshot.SpeedLimitBytesPerSecond);
        SpeedLimitMessage = "";
        SpeedLimitIsInvalid = false;
        _folderMessage = null;
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    // Derived rather than authored: the launcher outranks the operation, which outranks the running game, which outranks the readiness state.
    private (string Headline, string? Description, Tone Tone) Status()
    {
        LauncherSnapshot s = _snapshot;
        if (!s.Started) return (Strings.HeadlineStarting, Strings.StatusStarting, Tone.Neutral);
        if (s.LauncherUpdating) return (Strings.HeadlineLauncherUpdating, Strings.ReasonLauncherUpdating, Tone.Accent);
        if (s.Operation is { } op)
        {
            if (op.Paused) return (Strings.HeadlinePaused, Strings.StatusPaused, Tone.Caution);
            return op.Kind switch
            {
                OperationKind.Install => (Strings.HeadlineInstalling, null, Tone.Accent),
                OperationKind.Update => (Strings.HeadlineUpdating, null, Tone.Accent),
                OperationKind.Verify => (Strings.HeadlineVerifying, null, Tone.Accent),
                _ => (Strings.HeadlineStartingGame, null, Tone.Accent)
            };
        }
        // While bootstrapping, the busy headline wins over a running game.
        if (s.GameRunning && s.State != ReadinessState.Busy) return (Strings.HeadlineGameRunning, null, Tone.Accent);
        // Checked before the readiness switch, so a client that needs files but has no complete
        // release explains why rather than offering an action.
        if (IsNoReleaseHeadline)
            return (Strings.HeadlineNoRelease, ReleaseProblemText, Tone.Caution);
        return s.State switch
        {
            ReadinessState.Busy => (Strings.HeadlineBusy, null, Tone.Neutral),
            ReadinessState.LauncherUpdateRequired => (Strings.HeadlineLauncherUpdateRequired, Strings.ReasonLauncherUpdateRequired, Tone.Caution),
            ReadinessState.ChooseFolder => (Strings.HeadlineChooseFolder, Strings.StatusChooseFolder, Tone.Neutral),
            ReadinessState.Install => (Strings.HeadlineInstall, null, Tone.Accent),
            ReadinessState.Update => (Strings.HeadlineUpdate, Strings.StatusUpdate, Tone.Accent),
            ReadinessState.CannotStart => (Strings.HeadlineCannotStart, null, Tone.Critical),
            ReadinessState.Play => (Strings.HeadlinePlay, null, Tone.Accent),
            _ => (Strings.HeadlineRepair, Strings.StatusRepair, Tone.Caution)
        };
    }

    public string Headline => Status().Headline;
    public string Description => Status().Description ?? "";
    public bool HasDescription => Status().Description is not null;
    public bool IsToneNeutral => Status().Tone == Tone.Neutral;
    public bool IsToneCaution => Status().Tone == Tone.Caution;
    public bool IsToneCritical => Status().Tone == Tone.Critical;

    private (string Text, bool Enabled, string? Reason) MainButton()
    {
        LauncherSnapshot s = _snapshot;
        if (!s.Started) return (Strings.ButtonStarting, false, null);
        if (s.LauncherUpdating) return (Strings.ButtonUpdatingLauncher, false, null);
        return s.State switch
        {
            ReadinessState.CannotStart => (Strings.ButtonPlay, false, null),
            ReadinessState.LauncherUpdateRequired => (Strings.ButtonWaitingForUpdate, false, null),
            ReadinessState.ChooseFolder => (Strings.ButtonChooseFolder, true, null),
            ReadinessState.Play => s switch
            {
                { GameRunning: true } or { PlayBlocked: true } => (Strings.ButtonPlay, false, Strings.ReasonGameRunning),
                { Refreshing: true } => (Strings.ButtonPlay, false, Strings.ReasonRefreshing),
                _ => (Strings.ButtonPlay, true, null)
            },
            ReadinessState.Install
            or ReadinessState.Update
            or ReadinessState.Repair
            or ReadinessState.RecoveryPending =>
                MainButtonAction(s, s.State switch
                {
                    ReadinessState.Install => Strings.ButtonInstall,
                    ReadinessState.Update => Strings.ButtonUpdate,
                    _ => Strings.ButtonRepair
                }),
            _ => (Strings.ButtonWorking, false, null)
        };
    }

    // Missing release data, a running game and a refresh each gate the action, in that order.
    private static (string Text, bool Enabled, string? Reason) MainButtonAction(LauncherSnapshot s, string text)
    {
        // No reason is given here: the missing release is already reported by the headline or the
        // release notice.
        if (s.Release != ReleaseStatus.Accepted) return (text, false, null);
        if (s.GameRunning) return (text, false, Strings.ReasonGameRunning);
        if (s.Refreshing) return (text, false, Strings.ReasonRefreshing);
        return (text, true, null);
    }

    // When the client still needs an install, update or repair, missing release data is the headline.
    private bool IsNoReleaseHeadline =>
        _snapshot is { Started: true, LauncherUpdating: false, Operation: null } and { Release: not ReleaseStatus.Accepted }
        && _snapshot.State is
            ReadinessState.Install
            or ReadinessState.Update
            or ReadinessState.Repair
            or ReadinessState.RecoveryPending;

    public string MainButtonText => MainButton().Text;
    public bool MainButtonEnabled => MainButton().Enabled;
    public string MainButtonReason => MainButton().Reason ?? "";
    /// <summary>
    /// A reason is shown only while the button itself is visible.
    /// </summary>
    public bool HasMainButtonReason => ShowMainButton && MainButton().Reason is not null;
    public bool ShowMainButton => _snapshot.Operation is null;
    public bool ShowCannotStartActions => _snapshot is { Started: true, State: ReadinessState.CannotStart, LauncherUpdating: false, Operation: null };

    /// <summary>
    /// Operations that cannot pause put Cancel in the main button's slot; pausable ones show it
    /// below, beside Pause and Resume.
    /// </summary>
    public bool ShowCancelInSlot => _snapshot.Operation is { CanPause: false };
    public bool ShowCancelBelow => _snapshot.Operation is { CanPause: true };

    // Verify restores the full client, so it waits until nothing is running, no game is open and the launcher is not updating.
    public bool CanVerify =>
        _snapshot is { Started: true, Operation: null, GameRunning: false, LauncherUpdating: false }
        && _snapshot.State is ReadinessState.Repair or ReadinessState.Update or ReadinessState.CannotStart or ReadinessState.Play;

    public bool HasGameFolder => _snapshot.GameFolder is not null;

    public string ReleaseProblemText => _snapshot.Release switch
    {
        ReleaseStatus.NoneAccepted => Strings.ReasonNoRelease,
        ReleaseStatus.NoTrustedKey => Strings.ReasonNoTrustedKey,
        _ => ""
    };

    /// <summary>
    /// Skips the case where the release problem is already the headline, so it is not stated twice.
    /// </summary>
    public bool HasReleaseProblem => _snapshot.Started && _snapshot.Release != ReleaseStatus.Accepted && !IsNoReleaseHeadline;

    // A failure block already states the problem, so an unverified version is not repeated beside it.
    public bool ShowUpdateCheckNotice => _snapshot.ClientCheck == ManifestCheck.NotReachable && !HasFailure;
    public string UpdateCheckNoticeText => _snapshot.Connection == ConnectionState.Offline
        ? Strings.StatusOffline
        : Strings.StatusGameCheckFailed;

    public bool ShowGameClosedQuickly =>
        _snapshot is { Started: true, State: ReadinessState.Play, GameClosedQuickly: true, GameRunning: false, Operation: null } && !HasFailure;

    public string GameClosedQuicklyText => Strings.StatusGameClosedQuickly;

    public bool HasNotices => ShowUpdateCheckNotice || HasReleaseProblem || HasFolderMessage || IsLowSpace;

    // Visible before the snapshot arrives too, so the window never opens on an empty body.
    public bool ShowProgress => _snapshot.Operation is not null || _snapshot.LauncherUpdating || !_snapshot.Started;

    // True whenever an operation of any kind is in progress.
    public bool IsOperationRunning => _snapshot.Operation is not null;

    /// <summary>
    /// The clamp keeps the bar within 0–100 if the done count overshoots the total. Example: 512 of
    /// 1024 bytes gives 50.
    /// </summary>
    public double ProgressPercent => _snapshot.Operation is { HasBytes: true } op ? Math.Clamp(100.0 * op.BytesDone / op.BytesTotal, 0, 100) : 0;
    /// <summary>
    /// A paused operation shows a still bar rather than an animated one, even without byte counts.
    /// </summary>
    public bool ProgressIndeterminate => _snapshot.Operation is not { HasBytes: true } && !IsPaused;
    public bool IsPaused => _snapshot.Operation is { Paused: true };

    public string StepText => _snapshot.Operation is { } op ? Step(op.Step) : "";
    public string PercentText => _snapshot.Operation is { HasBytes: true } op
        ? string.Format(Culture, Strings.ProgressPercentFormat, (int)Math.Floor(ProgressPercent))
        : "";
    public bool HasBytes => _snapshot.Operation is { HasBytes: true };

    public string ProgressAmountText => _snapshot.Operation is { HasBytes: true } op
        ? string.Format(Culture, Strings.ProgressBytesFormat, FormatBytes(op.BytesDone), FormatBytes(op.BytesTotal))
        : "";

    // The speed and remaining time describe downloading the game files or the kit, the two steps that move bytes over the network.
    // A paused operation is excluded: its rate is a stale sample that lingers until the next publish.
    private bool IsTransferring => _snapshot.Operation is { Paused: false } op
        && op.Step is OperationStep.Downloading or OperationStep.Kit;

    /// <summary>
    /// IsTransferring has already matched a non-null Operation. The cast drops any fractional byte
    /// per second.
    /// </summary>
    public string SpeedText => IsTransferring && _snapshot.Operation.BytesPerSecond > 0
        ? string.Format(Culture, Strings.ProgressSpeedFormat, FormatBytes((long)_snapshot.Operation.BytesPerSecond))
        : "";

    public string TimeLeftText => IsTransferring && _snapshot.Operation.Remaining is { } left
        ? string.Format(Culture, Strings.ProgressTimeLeftFormat, FormatDuration(left))
        : "";

    public bool HasTimeLeft => TimeLeftText.Length > 0;

    public bool ShowPause => _snapshot.Operation is { CanPause: true, Paused: false };
    public bool ShowResume => _snapshot.Operation is { CanPause: true, Paused: true };

    /// <summary>
    /// A failure is hidden once any operation runs, so a new attempt never shows the previous
    /// error.
    /// </summary>
    public bool HasFailure => _snapshot.LastFailure is not null && _snapshot.Operation is null;

    public string FailureText => _snapshot.LastFailure is { } f ? Describe(f) : "";
    public string FailureDetail => _snapshot.LastFailure?.Message ?? "";
    /// <summary>
    /// For any failure exactly one of Retry and Verify is offered: a failed start offers Verify,
    /// anything else Retry.
    /// </summary>
    public bool CanRetry => _snapshot.LastFailure is { } f && !IsFailedStart(f);
    public bool ShowVerifyOnFailure => _snapshot.LastFailure is { } f && IsFailedStart(f);

    // The one error surface in the layout. Built from the failure when there is one, otherwise from the closed start: a start that did
    // not land is the same kind of result as a failed operation and reads the same way, just without a retry to offer.
    public bool ShowErrorBlock => ErrorBlock() is not null;
    public string ErrorTitle => ErrorBlock()?.Title ?? "";
    public string ErrorMessage => ErrorBlock()?.Message ?? "";
    public string ErrorPath => ErrorBlock()?.Path ?? "";
    public bool HasErrorPath => ErrorPath.Length > 0;
    public string ErrorDetail => ErrorBlock()?.Detail ?? "";
    public bool ErrorCanRetry => ErrorBlock()?.Retry ?? false;
    public bool ErrorCanVerify => ErrorBlock()?.Verify ?? false;

    // Opens the failure's log when there is a failure, otherwise the patcher log.
    [RelayCommand]
    private Task OpenErrorLogAsync() => HasFailure ? OpenFailureLogAsync() : OpenPatcherLogAsync();

    private ErrorInfo? ErrorBlock()
    {
        LauncherSnapshot s = _snapshot;
        // A failure outranks the cannot-start state, which outranks the quick-close notice. At
        // most one of them is shown.
        if (HasFailure && s.LastFailure is { } f)
        {
            bool failedStart = IsFailedStart(f);
            // A path is shown only for a file failure that did not come from starting or playing
            // the game.
            string? path = f.Kind == FailureKind.Files && !failedStart && f.Play is null ? f.Path : null;
            // The path goes on its own line, so the sentence leaves it out.
            return new(FailureTitle(f), Describe(f, withPath: false), path, f.Message, Retry: !failedStart, Verify: failedStart);
        }
        if (ShowCannotStartActions)
            return new(Strings.HeadlineCannotStart, Strings.StatusCannotStart, null, null, Retry: false, Verify: true);
        if (ShowGameClosedQuickly)
            return new(Strings.ErrorTitleClosedQuickly, Strings.StatusGameClosedQuickly, null, null, Retry: false, Verify: false);
        return null;
    }

    private static string FailureTitle(EngineFailure failure)
    {
        if (failure.Context == FailureContext.Release) return Strings.ErrorTitleRelease;
        if (IsFailedStart(failure)) return Strings.ErrorTitleGameDidNotStart;
        if (failure.Play == PlayFailureKind.KitRemoved) return Strings.ErrorTitleKitRemoved;
        return failure.Kind switch
        {
            FailureKind.Space => Strings.ErrorTitleSpace,
            FailureKind.Integrity => Strings.ErrorTitleIntegrity,
            FailureKind.Network => Strings.ErrorTitleNetwork,
            FailureKind.Files => Strings.ErrorTitleFiles,
            _ => Strings.ErrorTitleUnknown
        };
    }

    public string FolderText => _snapshot.GameFolder?.Path ?? Strings.FolderNotChosen;

    public string FreeSpaceText => _snapshot.GameFolder?.FreeBytes is { } free
        ? string.Format(Culture, Strings.FolderFreeSpaceFormat, FormatBytes(free))
        : Strings.FreeSpaceUnknown;

    public bool HasFreeSpace => _snapshot.GameFolder?.FreeBytes is not null;

    public bool IsLowSpace => _snapshot.GameFolder?.LowSpace ?? false;

    public string LowSpaceText => Strings.FolderLowSpace;

    // A refusal this view-model caused stays until something supersedes it: the one the snapshot still carries belongs to a folder
    // that is no longer the current answer.
    public string FolderMessage => _folderMessage ?? (_snapshot.GameFolder?.Refusal is { } refusal ? RefusalText(refusal) : "");
    public bool HasFolderMessage => FolderMessage.Length > 0;

    // The box shows what was last saved; the result line below names the outcome of its last action. The engine's representation of
    // the same limit is re-read after every save, so a value the engine rounds or rejects gets shown as it is now in force.
    [ObservableProperty] public partial string SpeedLimitText { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpeedLimitMessage))]
    public partial string SpeedLimitMessage { get; set; } = "";

    public bool HasSpeedLimitMessage => SpeedLimitMessage.Length > 0;

    // Marks the box itself, so the outcome text says which field to fix rather than the user having to compare it with the figure.
    [ObservableProperty] public partial bool SpeedLimitIsInvalid { get; set; }

    // Runs what the main button currently offers; the guard repeats its enabled state so a stale click does nothing.
    [RelayCommand]
    private async Task MainActionAsync()
    {
        // The checks repeat what the button shows, so a click that arrives after the snapshot
        // changed does nothing.
        if (_engine is null || _window is null || !MainButtonEnabled || !ShowMainButton || !_snapshot.Started) return;
        switch (_snapshot.State)
        {
            case ReadinessState.ChooseFolder:
                await ChangeFolderAsync();
                break;
            case ReadinessState.RecoveryPending:
            case ReadinessState.Install:
            case ReadinessState.Repair:
            case ReadinessState.Update:
                // Install, update and both repair states all go through the same engine call; the
                // engine decides the work from its own state.
                await _engine.InstallAsync(default);
                break;
            case ReadinessState.Play:
                // The first start asks for confirmation once; declining starts nothing.
                if (_snapshot.FirstStartNoticeOwed)
                {
                    // Declining returns before the acknowledgement, so the notice is still owed on
                    // the next click.
                    if (!await _window.ConfirmAsync(Strings.NoticeTitle, Strings.NoticeText, Strings.NoticeConfirm, Strings.NoticeCancel))
                        return;
                    await _engine.AcknowledgeFirstStartNoticeAsync(default);
                }
                await _engine.PlayAsync(default);
                break;
        }
    }

    // A refused folder may come with a subfolder that would be accepted; that one is offered before the refusal is reported.
    [RelayCommand]
    private async Task ChangeFolderAsync()
    {
        if (_engine is null || _window is null) return;
        string? picked = await _window.PickFolderAsync(Strings.FolderPickerTitle);
        if (picked is null) return;
        FolderChoice choice = await _engine.ChooseGameFolderAsync(picked, default);
        // The subfolder is tried only if the user confirms. Otherwise the first choice's refusal
        // is what gets reported.
        if (!choice.Accepted && choice.SuggestedSubfolder is { } suggested
            && await _window.ConfirmAsync(
                Strings.FolderSuggestTitle,
                string.Format(Culture, Strings.FolderSuggestFormat, picked, suggested),
                Strings.FolderSuggestConfirm,
                Strings.ButtonCancel))
            choice = await _engine.ChooseGameFolderAsync(suggested, default);
        // An accepted folder clears the message. A refusal without a check result leaves it empty
        // too.
        _folderMessage = !choice.Accepted && choice.Check?.Refusal is { } refusal ? RefusalText(refusal) : null;
        // _folderMessage is a plain field, so the properties built on it are raised by hand.
        OnPropertyChanged(nameof(FolderMessage));
        OnPropertyChanged(nameof(HasFolderMessage));
        OnPropertyChanged(nameof(HasNotices));
    }

    /// <summary>
    /// Concurrent runs are allowed so the button stays usable while a previous call is still
    /// awaiting. Each click decides pause or resume from the current snapshot.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task PauseResumeAsync()
    {
        if (_engine is null) return Task.CompletedTask;
        return _snapshot.Operation is { Paused: true } ? _engine.ResumeAsync(default) : _engine.PauseAsync(default);
    }

    [RelayCommand]
    private void Cancel() => _engine?.Cancel();

    [RelayCommand]
    private Task RetryAsync() => _engine?.RetryAsync(default) ?? Task.CompletedTask;

    [RelayCommand]
    private Task VerifyAsync() => _engine?.VerifyAsync(default) ?? Task.CompletedTask;

    /// <summary>
    /// Falls back to the launcher log when the failure names no log of its own.
    /// </summary>
    [RelayCommand]
    private Task OpenFailureLogAsync() => Open(_snapshot.LastFailure?.LogPath ?? _snapshot.LauncherLogPath);

    /// <summary>
    /// Falls back to the launcher log when there is no patcher log.
    /// </summary>
    [RelayCommand]
    private Task OpenPatcherLogAsync() => Open(_snapshot.PatcherLogPath ?? _snapshot.LauncherLogPath);

    [RelayCommand]
    private Task OpenLogsFolderAsync() => Open(_snapshot.LogsDirectory);

    [RelayCommand]
    private Task OpenGameFolderAsync() => _snapshot.GameFolder?.Path is { } path ? Open(path) : Task.CompletedTask;

    // Parses before asking, so a typo never reaches the engine.
    [RelayCommand]
    private async Task ApplySpeedLimitAsync()
    {
        if (!TryParseSpeedLimit(SpeedLimitText, out long? bytesPerSecond))
        {
            SpeedLimitIsInvalid = true;
            SpeedLimitMessage = Strings.SettingsSpeedLimitInvalid;
            return;
        }
        SpeedLimitIsInvalid = false;
        if (_engine is null) return;
        await _engine.SetSpeedLimitAsync(bytesPerSecond, default);
        // Reads the engine's snapshot straight after the save instead of waiting for the coalesced
        // snapshot pass, so the field and message reflect the stored value at once.
        long? actual = _engine.Snapshot.SpeedLimitBytesPerSecond;
        SpeedLimitText = FormatSpeedLimit(actual);
        // The message is chosen from the value now in force, not the one typed: an empty field or
        // a zero both report "removed".
        SpeedLimitMessage = actual is null ? Strings.SettingsSpeedLimitRemoved : Strings.SettingsSpeedLimitSaved;
    }

    // Empty and zero both mean "no limit". A comma is read as the decimal point and the text is parsed with InvariantCulture,
    // so either separator works.
    internal static bool TryParseSpeedLimit(string text, out long? bytesPerSecond)
    {
        bytesPerSecond = null;
        string trimmed = text.Trim();
        if (trimmed.Length == 0) return true;
        // AllowDecimalPoint admits no sign and no group separator. "-1" and "1 000" fail, and
        // "1.000,5" becomes "1.000.5" and fails too.
        if (!double.TryParse(trimmed.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double megabytes) ||
            megabytes > MaxSpeedLimitMegabytes)
            return false;
        // Worked example: "1,5" becomes 1.5, and 1.5 × 1_048_576 = 1_572_864 bytes per second. The
        // upper bound of 10_000 MB gives 10_485_760_000 bytes, which fits in a long.
        long bytes = (long)Math.Round(megabytes * BytesPerMegabyte);
        // A rounded result of 0 bytes becomes null, the same as "no limit".
        bytesPerSecond = bytes <= 0 ? null : bytes;
        // A typed zero is a valid "no limit". A positive figure too small to reach one byte, such
        // as "0.0000001", is rejected rather than silently lifting the limit.
        return megabytes == 0 || bytes > 0;
    }

    // Raised from the engine; the property changes are marshalled onto the UI thread. Coalesced: snapshots that arrive before the
    // UI thread has applied the last one fold into a single pass that reads the latest.
    private void OnSnapshotChanged(object? sender, LauncherSnapshot e)
    {
        // Only the first snapshot since the last applied pass posts work; while the flag is 1,
        // later events post nothing and rely on the pending pass, which reads the engine's latest
        // snapshot rather than the one in the event argument.
        if (Interlocked.Exchange(ref _applyPending, 1) == 0)
            _post(ApplySnapshot);
    }

    private void ApplySnapshot()
    {
        // The flag is cleared before the snapshot is read. A snapshot published after this point
        // therefore posts a fresh pass. Clearing it after the read could drop the last change
        // until some later event.
        Interlocked.Exchange(ref _applyPending, 0);
        // Only the engine constructor subscribes to SnapshotChanged, so _engine is set whenever
        // this runs.
        _snapshot = _engine!.Snapshot;
        // A running operation is the new fact, so a stored refusal is stale advice about something nobody can change mid-operation.
        if (_snapshot.Operation is not null) _folderMessage = null;
        foreach (string property in SnapshotProperties) OnPropertyChanged(property);
    }

    private Task Open(string? path) => _window?.OpenAsync(path) ?? Task.CompletedTask;

    private enum Tone { Accent, Neutral, Caution, Critical }

    // The layout's single error block; each Error* property is a projection of it.
    private sealed record ErrorInfo(string Title, string Message, string? Path, string? Detail, bool Retry, bool Verify);

    // The play failure kinds that mean the game did not start on this attempt; these offer a verify rather than a retry.
    private static bool IsFailedStart(EngineFailure failure) =>
        failure.Play is PlayFailureKind.PatcherFailed or PlayFailureKind.PatcherTimedOut or PlayFailureKind.PatcherNotStarted;

    // The one sentence for a failure; FailureText and ErrorMessage both build from it, so they cannot say different things.
    // Files leaves out its path when asked to: the error block renders the path on its own line.
    private static string Describe(EngineFailure failure, bool withPath = true)
    {
        if (failure.Context == FailureContext.Release) return Strings.ReasonNoRelease;
        if (IsFailedStart(failure)) return Strings.FailureGameDidNotStart;
        if (failure.Play == PlayFailureKind.KitRemoved) return Strings.FailureKitRemoved;
        return failure.Kind switch
        {
            FailureKind.Space => Strings.FailureSpace,
            FailureKind.Integrity => Strings.FailureIntegrity,
            FailureKind.Network => Strings.FailureNetwork,
            FailureKind.Files when withPath && failure.Path is { } p => string.Format(Culture, Strings.FailureFilesWithPathFormat, p),
            FailureKind.Files => Strings.FailureFiles,
            _ => Strings.FailureUnknown
        };
    }

    private static string RefusalText(FolderRefusal refusal) => refusal switch
    {
        FolderRefusal.DriveRoot => Strings.FolderRefusedDriveRoot,
        FolderRefusal.InsideLauncherData => Strings.FolderRefusedLauncherData,
        FolderRefusal.NotEmpty => Strings.FolderRefusedNotEmpty,
        FolderRefusal.NotWritable => Strings.FolderRefusedNotWritable,
        FolderRefusal.NotEnoughSpace => Strings.FolderRefusedSpace,
        _ => Strings.FolderRefusedInvalidPath
    };

    private static string Step(OperationStep step) => step switch
    {
        OperationStep.Downloading => Strings.StepDownloading,
        OperationStep.Applying => Strings.StepApplying,
        OperationStep.Finishing => Strings.StepFinishing,
        OperationStep.Kit => Strings.StepKit,
        OperationStep.Config => Strings.StepConfig,
        OperationStep.DryRun => Strings.StepDryRun,
        OperationStep.Verifying => Strings.StepVerifying,
        OperationStep.StartingGame => Strings.StepStartingGame,
        _ => Strings.StepChecking
    };

    // The field shows a number the user can retype as it stands; empty means no limit.
    private static string FormatSpeedLimit(long? bytesPerSecond) =>
        bytesPerSecond is { } value ? (value / BytesPerMegabyte).ToString("0.##", Culture) : "";

    private static string FormatBytes(long bytes)
    {
        const double Kilo = 1024, Mega = 1024 * 1024, Giga = 1024.0 * 1024 * 1024;
        // The boundaries are binary. 1536 bytes shows as 1.5 KB, 1_572_864 bytes as 1.5 MB. A
        // negative value falls into the bytes branch.
        return bytes switch
        {
            < (long)Kilo => string.Format(Culture, Strings.UnitBytes, bytes),
            < (long)Mega => string.Format(Culture, Strings.UnitKilobytes, bytes / Kilo),
            < (long)Giga => string.Format(Culture, Strings.UnitMegabytes, bytes / Mega),
            _ => string.Format(Culture, Strings.UnitGigabytes, bytes / Giga)
        };
    }

    // Short, because it shares a line with the speed; rounds up so it never reads "0 s left" a moment before the install actually ends.
    private static string FormatDuration(TimeSpan span)
    {
        // Negative spans show as 0 seconds. Examples: 0.2 s shows 1 s; 125 s shows 2 min 5 s; 3725
        // s shows 1 h 2 min, with the seconds dropped.
        long seconds = Math.Max(0, (long)Math.Ceiling(span.TotalSeconds));
        return seconds switch
        {
            < 60 => string.Format(Culture, Strings.DurationSeconds, seconds),
            < 3600 => string.Format(Culture, Strings.DurationMinutesSeconds, seconds / 60, seconds % 60),
            _ => string.Format(Culture, Strings.DurationHoursMinutes, seconds / 3600, seconds % 3600 / 60)
        };
    }
}
