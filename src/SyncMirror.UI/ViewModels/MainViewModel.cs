/*
 * Coordinates the main window around one active project. profiles.json is loaded once at start-up,
 * and every project switch stops the current SyncEngine, rebuilds the cloak chips and Hot List
 * rows, saves, then starts a new engine for that project. Engine events are queued onto the
 * dispatcher and turned into Live Stream rows keyed by relative path, status texts and alert
 * events. Failed rows feed an unresolved-error count that raises one alert at a threshold. Pause,
 * cloak and Hot List edits write into the active profile and then save the whole configuration,
 * and a one-minute timer refreshes row ages and trims finished rows.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using SyncMirror.Core.Engine;
using SyncMirror.Core.Models;
using SyncMirror.Core.Security;
using SyncMirror.Core.Services;
using SyncMirror.Core.Transport;

namespace SyncMirror.UI.ViewModels;

/// <summary>
/// The window's view model. It owns profiles.json, the DPAPI secrets and the active project's
/// <see cref="SyncEngine"/>, and turns engine events into Live Stream rows and state texts on the
/// dispatcher.
/// </summary>
public sealed class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Failed transfers that may build up before the error alert is raised.
    /// </summary>
    private const int ErrorAlertThreshold = 5;
    private const string NewProjectText = "+ New Project";

    private readonly DispatcherQueue _dispatcher;
    private readonly ProfileStorageService _storage = new();
    private readonly DpapiSecurityService _security = new();
    private readonly DispatcherQueueTimer _streamTimer;
    /// <summary>
    /// Replaced by the loaded file in InitializeAsync; until then _configLoaded stays false and
    /// SaveConfigAsync refuses to write.
    /// </summary>
    private ProfileConfiguration _config = ProfileConfiguration.CreateZeroState();
    private bool _configLoaded;
    private SyncEngine? _engine;
    private ProjectProfile? _activeProject;
    private ProjectSelectorItem? _selectedProjectItem;
    private GlobalSettings _settings = new();
    /// <summary>
    /// Null until the Hot List card sets an interval; from then on it overrides the global default
    /// in ResolveNewHotListInterval.
    /// </summary>
    private int? _hotListInterval;
    /// <summary>
    /// Error rows not yet resolved: OnTransferError raises it, each removed error row lowers it,
    /// and ClearStream resets it.
    /// </summary>
    private int _unresolvedErrors;
    /// <summary>
    /// Latch so the error alert fires only once per climb past the threshold.
    /// </summary>
    private bool _errorAlertRaised;
    /// <summary>
    /// Counts timer ticks so that trimming runs on every tenth one.
    /// </summary>
    private int _streamTicks;
    /// <summary>
    /// Starts true, so the window shows the no-project state until the configuration says
    /// otherwise.
    /// </summary>
    private bool _isVaultless = true;
    private bool _isSetupOverlayOpen;
    private bool _isSettingsOverlayOpen;
    private bool _isProjectConfigOverlayOpen;
    private bool _isTripwireOverlayOpen;
    private string _tripwireMessage = string.Empty;
    private string _connectionStatusText = "Offline";
    private string _syncStateButtonText = "SYNC OFF";
    private bool _isSyncActive;
    private bool _isSyncPaused;
    private int _syncStateVersion;
    private bool _isTesting;
    private string _testStageText = string.Empty;
    private bool _isLocalCloakBucket = true;
    private string _editProjectName = string.Empty;
    private string _editProjectLocalPath = string.Empty;
    private string _editProjectHost = string.Empty;
    private string _editProjectUsername = string.Empty;
    private int _editProjectPort;
    private string _editProjectKeyPath = string.Empty;
    private string _editProjectRemotePath = string.Empty;
    private string _editProjectPassword = string.Empty;
    private ProtocolType _editProjectProtocol;
    private AuthType _editProjectAuthType;
    private string _editProjectPermissions = string.Empty;

    public MainViewModel(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        // The child view models receive getters rather than values, so they always see the engine
        // and project current at call time, and they share AppendStream and OnTransferError so
        // their failures count toward the same error alert.
        BaselineSync = new BaselineSyncViewModel(dispatcher, () => _engine, () => ActiveProject, DecryptSecret, AppendStream, OnTransferError);
        ServerSnag = new ServerSnagViewModel(dispatcher, () => _engine, () => ActiveProject, AppendStream, OnTransferError);

        SettingsCommand = new RelayCommand(() => IsSettingsOverlayOpen = true);
        SetUpFirstProjectCommand = new RelayCommand(() => IsSetupOverlayOpen = true);
        ForceReconnectCommand = new RelayCommand(() => _ = TriggerReconnectNowAsync());
        ClearStreamCommand = new RelayCommand(ClearStream);
        TriggerHotListNowCommand = new RelayCommand(() => _ = CheckHotListAsync(null));
        SetHotListIntervalCommand = new RelayCommand<string>(SetHotListInterval);
        AddCloakCommand = new RelayCommand<string>(AddCloak);
        OpenDucksCommand = new RelayCommand(BaselineSync.Open);
        OpenServerSnagCommand = new RelayCommand(ServerSnag.Open);
        StageSnagPathCommand = new RelayCommand(() => ServerSnag.StagePathCommand.Execute(null));
        Pause5Command = new RelayCommand(() => OnPause(TimeSpan.FromMinutes(5)));
        Pause15Command = new RelayCommand(() => OnPause(TimeSpan.FromMinutes(15)));
        PauseIndefiniteCommand = new RelayCommand(OnPauseIndefinite);
        ResumeSyncCommand = new RelayCommand(OnResumeSync);
        SaveProjectConfigCommand = new RelayCommand(() => _ = SaveProjectConfigAsync());
        CloseProjectConfigCommand = new RelayCommand(() => IsProjectConfigOverlayOpen = false);
        // With no engine these commands do nothing.
        ConfirmTripwireCommand = new RelayCommand(() => _engine?.ConfirmTripwire());
        DismissTripwireCommand = new RelayCommand(() =>
        {
            _engine?.DismissTripwire();
            // Dismissing the held deletions also records sync as disabled with no pause end.
            PersistPause(null, enabled: false);
        });

        // One tick a minute keeps the rows' relative times current; every tenth tick trims finished
        // rows when the retention mode asks for it.
        _streamTimer = dispatcher.CreateTimer();
        _streamTimer.Interval = TimeSpan.FromMinutes(1);
        _streamTimer.Tick += (_, _) => OnStreamTick();
        _streamTimer.Start();
    }

    public event EventHandler<ErrorTripwireEventArgs>? ErrorTripwireAlertRequested;
    public event EventHandler<TripwireAlertEventArgs>? TripwireAlertRequested;
    public event EventHandler<ConnectionLostEventArgs>? ConnectionLostAlertRequested;
    public event EventHandler? MinimizeRequested;

    public BaselineSyncViewModel BaselineSync { get; }
    public ServerSnagViewModel ServerSnag { get; }
    public ObservableCollection<ProjectSelectorItem> ProjectSelectorItems { get; } = [];
    public ObservableCollection<LiveStreamItemViewModel> LiveStream { get; } = [];
    public ObservableCollection<CloakChipViewModel> LocalCloakChips { get; } = [];
    public ObservableCollection<CloakChipViewModel> ServerCloakChips { get; } = [];
    public HotListViewModel HotList { get; } = new();

    public RelayCommand SettingsCommand { get; }
    public RelayCommand SetUpFirstProjectCommand { get; }
    public RelayCommand ForceReconnectCommand { get; }
    public RelayCommand ClearStreamCommand { get; }
    public RelayCommand TriggerHotListNowCommand { get; }
    public RelayCommand<string> SetHotListIntervalCommand { get; }
    public RelayCommand<string> AddCloakCommand { get; }
    public RelayCommand OpenDucksCommand { get; }
    public RelayCommand OpenServerSnagCommand { get; }
    public RelayCommand StageSnagPathCommand { get; }
    public RelayCommand Pause5Command { get; }
    public RelayCommand Pause15Command { get; }
    public RelayCommand PauseIndefiniteCommand { get; }
    public RelayCommand ResumeSyncCommand { get; }
    public RelayCommand SaveProjectConfigCommand { get; }
    public RelayCommand CloseProjectConfigCommand { get; }
    public RelayCommand ConfirmTripwireCommand { get; }
    public RelayCommand DismissTripwireCommand { get; }

    public GlobalSettings Settings
    {
        get => _settings;
        private set => SetProperty(ref _settings, value);
    }

    public ProjectProfile? ActiveProject
    {
        get => _activeProject;
        private set => SetProperty(ref _activeProject, value);
    }

    /// <summary>
    /// Picking a project switches to it; picking "+ New Project" opens the setup overlay and keeps
    /// the active project selected.
    /// </summary>
    public ProjectSelectorItem? SelectedProjectItem
    {
        get => _selectedProjectItem;
        set
        {
            // The action item is never stored; the notice is queued on the dispatcher rather than
            // raised inside the setter, so the selector reads back the previous item after its own
            // change completes.
            if (value is { IsNewProjectAction: true })
            {
                IsSetupOverlayOpen = true;
                _dispatcher.TryEnqueue(() => OnPropertyChanged(nameof(SelectedProjectItem)));
                return;
            }

            // No change, null, or re-picking the active project does nothing; otherwise the switch
            // runs without being awaited.
            if (!SetProperty(ref _selectedProjectItem, value) || value is null || value.Profile == ActiveProject) return;
            _ = ActivateProjectAsync(value.Profile);
        }
    }

    public bool IsVaultless
    {
        get => _isVaultless;
        private set => SetProperty(ref _isVaultless, value);
    }

    public bool IsSetupOverlayOpen
    {
        get => _isSetupOverlayOpen;
        set => SetProperty(ref _isSetupOverlayOpen, value);
    }

    public bool IsSettingsOverlayOpen
    {
        get => _isSettingsOverlayOpen;
        set => SetProperty(ref _isSettingsOverlayOpen, value);
    }

    public bool IsProjectConfigOverlayOpen
    {
        get => _isProjectConfigOverlayOpen;
        set => SetProperty(ref _isProjectConfigOverlayOpen, value);
    }

    public bool IsTripwireOverlayOpen
    {
        get => _isTripwireOverlayOpen;
        private set => SetProperty(ref _isTripwireOverlayOpen, value);
    }

    public string TripwireMessage
    {
        get => _tripwireMessage;
        private set => SetProperty(ref _tripwireMessage, value);
    }

    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        private set => SetProperty(ref _connectionStatusText, value);
    }

    public string SyncStateButtonText
    {
        get => _syncStateButtonText;
        private set => SetProperty(ref _syncStateButtonText, value);
    }

    public bool IsSyncActive
    {
        get => _isSyncActive;
        private set => SetProperty(ref _isSyncActive, value);
    }

    public bool IsSyncPaused
    {
        get => _isSyncPaused;
        private set => SetProperty(ref _isSyncPaused, value);
    }

    /// <summary>
    /// Bumped on every engine state change.
    /// </summary>
    public int SyncStateVersion
    {
        get => _syncStateVersion;
        private set => SetProperty(ref _syncStateVersion, value);
    }

    /// <summary>
    /// Computed on each read and never announced, so bindings do not update it by themselves.
    /// </summary>
    public bool HasActiveTransfers => _engine?.HasActiveTransfers == true || BaselineSync.IsScanning || ServerSnag.IsRetrieving;

    public bool IsTesting
    {
        get => _isTesting;
        private set => SetProperty(ref _isTesting, value);
    }

    public string TestStageText
    {
        get => _testStageText;
        private set => SetProperty(ref _testStageText, value);
    }

    public bool IsLocalCloakBucket
    {
        get => _isLocalCloakBucket;
        set => SetProperty(ref _isLocalCloakBucket, value);
    }

    public string HotListIntervalText
    {
        get
        {
            var seconds = ResolveNewHotListInterval();
            // Worked values: 300 gives "Every 5 min", 45 gives "Every 45 s", 90 gives "Every 90
            // s", and 0 or a negative value gives "Off".
            return seconds <= 0 ? "Off" : seconds % 60 == 0 ? $"Every {seconds / 60} min" : $"Every {seconds} s";
        }
    }

    public string EditProjectName { get => _editProjectName; set => SetProperty(ref _editProjectName, value); }
    public string EditProjectLocalPath { get => _editProjectLocalPath; set => SetProperty(ref _editProjectLocalPath, value); }
    public string EditProjectHost { get => _editProjectHost; set => SetProperty(ref _editProjectHost, value); }
    public string EditProjectUsername { get => _editProjectUsername; set => SetProperty(ref _editProjectUsername, value); }
    public int EditProjectPort { get => _editProjectPort; set => SetProperty(ref _editProjectPort, value); }
    public string EditProjectKeyPath { get => _editProjectKeyPath; set => SetProperty(ref _editProjectKeyPath, value); }
    public string EditProjectRemotePath { get => _editProjectRemotePath; set => SetProperty(ref _editProjectRemotePath, value); }
    public string EditProjectPassword { get => _editProjectPassword; set => SetProperty(ref _editProjectPassword, value); }
    public ProtocolType EditProjectProtocol { get => _editProjectProtocol; set => SetProperty(ref _editProjectProtocol, value); }
    public AuthType EditProjectAuthType { get => _editProjectAuthType; set => SetProperty(ref _editProjectAuthType, value); }
    public string EditProjectPermissions { get => _editProjectPermissions; set => SetProperty(ref _editProjectPermissions, value); }

    // --- Start-up and projects ------------------------------------------

    public async Task InitializeAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so properties and collections
        // below are touched from the dispatcher thread; the same holds for the awaits throughout
        // this class.
        _config = await _storage.LoadAsync().ConfigureAwait(true);
        // If LoadAsync throws, this line is never reached and every later save is refused.
        _configLoaded = true;
        Settings = _config.GlobalSettings;
        OnPropertyChanged(nameof(HotListIntervalText));
        // Falls back to the first project when no profile matches ActiveProjectId; with no
        // projects, no engine is started.
        var active = _config.Projects.FirstOrDefault(p => p.Id == _config.ActiveProjectId) ?? _config.Projects.FirstOrDefault();
        RebuildProjectSelector();
        if (active is not null) await ActivateProjectAsync(active).ConfigureAwait(true);
    }

    public async Task SaveNewProjectAsync(ProjectProfile profile, string password, CancellationToken ct)
    {
        // The profile is saved to disk by ActivateProjectAsync, which also starts its engine.
        profile.Connection.EncryptedSecret = _security.Encrypt(password);
        _config.Projects.Add(profile);
        RebuildProjectSelector();
        IsSetupOverlayOpen = false;
        await ActivateProjectAsync(profile).ConfigureAwait(true);
        // A new project is set up and watching; the window goes to the tray.
        MinimizeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds the transport as the engine does, connects and lists the remote path.
    /// </summary>
    public async Task<ConnectionTestOutcome> TestConnectionAsync(
        string host, int port, string user, string password, string remotePath,
        ProtocolType protocol, AuthType authType, string keyPath, CancellationToken ct)
    {
        // The transport is temporary, built from the form's values rather than a stored profile,
        // and disposed in the finally block on every path.
        IsTesting = true;
        var transport = RemoteTransportFactory.Create(new ConnectionSettings
        {
            Protocol = protocol, Host = host, Port = port, Username = user, AuthType = authType, PrivateKeyPath = keyPath,
        });
        try
        {
            TestStageText = $"Connecting to {host}:{port}…";
            var result = await transport.ConnectAsync(new ConnectionProfile(protocol, host, port, user, password, remotePath), ct).ConfigureAwait(true);
            if (!result.IsSuccess)
            {
                return new ConnectionTestOutcome(false, result.ErrorMessage ?? "Cannot connect to the remote host.", string.Empty, string.Empty);
            }

            TestStageText = $"Listing {remotePath}…";
            // An empty relative path lists the remote root that the connection resolved, which the
            // message reports as EffectiveRemoteRoot.
            var listing = await transport.ListDirectoryAsync(string.Empty, false, ct).ConfigureAwait(true);
            var os = result.Environment?.ServerOs ?? ServerOsType.Unknown;
            return new ConnectionTestOutcome(true, string.Empty, "Connection OK.",
                $"{listing.Count} entries in {transport.EffectiveRemoteRoot} ({os} server).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestOutcome(false, ex.Message, string.Empty, string.Empty);
        }
        finally
        {
            await transport.DisposeAsync().ConfigureAwait(true);
            TestStageText = string.Empty;
            IsTesting = false;
        }
    }

    public void OpenProjectConfigDirect()
    {
        var project = ActiveProject;
        if (project is null) return;
        EditProjectName = project.Name;
        EditProjectLocalPath = project.LocalRoot;
        EditProjectHost = project.Connection.Host;
        EditProjectUsername = project.Connection.Username;
        EditProjectPort = project.Connection.Port;
        EditProjectKeyPath = project.Connection.PrivateKeyPath;
        EditProjectRemotePath = project.RemoteRoot;
        // A secret that cannot be decrypted shows as an empty password.
        EditProjectPassword = DecryptSecret(project.Connection.EncryptedSecret ?? string.Empty);
        EditProjectProtocol = project.Connection.Protocol;
        EditProjectAuthType = project.Connection.AuthType;
        // Written in the same shape that SaveProjectConfigAsync parses the modes back out of.
        EditProjectPermissions = $"Files: {project.ServerEnvironment.DefaultFilePermissions}  /  Dirs: {project.ServerEnvironment.DefaultDirPermissions}";
        IsProjectConfigOverlayOpen = true;
    }

    private async Task SaveProjectConfigAsync()
    {
        var project = ActiveProject;
        if (project is null) return;
        // The engine is stopped before the profile is edited, so it never runs on half-changed
        // settings, and is restarted only after the save.
        await StopEngineAsync().ConfigureAwait(true);
        project.Name = EditProjectName.Trim();
        project.LocalRoot = EditProjectLocalPath.Trim();
        project.RemoteRoot = EditProjectRemotePath.Trim();
        project.Connection.Host = EditProjectHost.Trim();
        project.Connection.Username = EditProjectUsername.Trim();
        project.Connection.Port = EditProjectPort;
        project.Connection.Protocol = EditProjectProtocol;
        project.Connection.AuthType = EditProjectAuthType;
        project.Connection.PrivateKeyPath = EditProjectKeyPath.Trim();
        // The password is re-encrypted on every save, even when unchanged.
        project.Connection.EncryptedSecret = _security.Encrypt(EditProjectPassword);
        // "Files: 0600  /  Dirs: 0700" carries the two modes the setup form offers.
        var modes = EditProjectPermissions.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => t.All(char.IsDigit)).ToArray();
        // For "Files: 0600  /  Dirs: 0700" only "0600" and "0700" are all digits, since "Files:"
        // and "/" contain other characters; any other count leaves the stored modes unchanged.
        if (modes.Length == 2)
        {
            project.ServerEnvironment.DefaultFilePermissions = modes[0];
            project.ServerEnvironment.DefaultDirPermissions = modes[1];
        }

        // Rebuilt because the project name may have changed.
        RebuildProjectSelector();
        IsProjectConfigOverlayOpen = false;
        await SaveConfigAsync().ConfigureAwait(true);
        await StartEngineAsync().ConfigureAwait(true);
    }

    private async Task ActivateProjectAsync(ProjectProfile project)
    {
        // Order: stop the old engine, switch and record the active project, save, then start the
        // new engine.
        await StopEngineAsync().ConfigureAwait(true);
        _config.ActiveProjectId = project.Id;
        ActiveProject = project;
        // The backing field is set directly so the SelectedProjectItem setter does not run and
        // start another activation.
        _selectedProjectItem = ProjectSelectorItems.FirstOrDefault(i => i.Profile == project);
        OnPropertyChanged(nameof(SelectedProjectItem));
        RebuildCloakChips();
        RebuildHotListRows();
        await SaveConfigAsync().ConfigureAwait(true);
        await StartEngineAsync().ConfigureAwait(true);
    }

    private void RebuildProjectSelector()
    {
        ProjectSelectorItems.Clear();
        foreach (var project in _config.Projects)
            ProjectSelectorItems.Add(new ProjectSelectorItem(project, project.Name, false));
        // The action item has no profile; the setter checks IsNewProjectAction before ever reading
        // Profile.
        ProjectSelectorItems.Add(new ProjectSelectorItem(null!, NewProjectText, true));
        IsVaultless = _config.Projects.Count == 0;
        // The null check keeps the action item from being selected.
        _selectedProjectItem = ProjectSelectorItems.FirstOrDefault(i => i.Profile is not null && i.Profile == ActiveProject);
        OnPropertyChanged(nameof(SelectedProjectItem));
    }

    public Task SaveGlobalSettingsAsync() => SaveConfigAsync();

    private async Task SaveConfigAsync()
    {
        try
        {
            // Until profiles.json has loaded, _config is the initial Zero-State: saving it would
            // overwrite every profile in a file that could not be read at start.
            if (!_configLoaded) throw new IOException("it could not be read at start, so it is left as it is.");
            await _storage.SaveAsync(_config).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Each notice gets a unique key so it never replaces another; its dismiss callback
            // removes it again.
            AppendStream(new LiveStreamItemViewModel("notice:" + Guid.NewGuid(), StreamKind.Error,
                "Cannot save profiles.json — " + ex.Message, null, item => AppendStream(item, false)), true);
        }
    }

    /// <summary>
    /// A null result from Decrypt becomes an empty string.
    /// </summary>
    private string DecryptSecret(string encrypted) => _security.Decrypt(encrypted) ?? string.Empty;

    // --- Engine ---------------------------------------------------------

    private async Task StartEngineAsync()
    {
        var project = ActiveProject;
        // Does nothing without a project or while an engine exists, so switching requires
        // StopEngineAsync first.
        if (project is null || _engine is not null) return;
        var engine = new SyncEngine(project, Settings, DecryptSecret(project.Connection.EncryptedSecret ?? string.Empty));
        var events = engine.Events;
        // Every handler goes through OnUi, so rows and status texts change only on the dispatcher.
        events.StateChanged += (_, e) => OnUi(() => OnStateChanged(e));
        // Deletes get a Delete row and everything else a Push row; the progress bar is shown only
        // for uploads.
        events.ItemQueued += (_, e) => OnUi(() => UpsertRow(e.RelativePath, e.Operation == TransferOperation.Delete ? StreamKind.Delete : StreamKind.Push,
            row => row.IsProgressVisible = e.Operation == TransferOperation.Upload));
        events.ItemProgress += (_, e) => OnUi(() => UpsertRow(e.RelativePath, StreamKind.Push, row =>
        {
            row.SizeBytes = e.TotalBytes;
            // Example: 512 of 2048 bytes gives 25; a total of 0 counts as 100 rather than dividing
            // by zero.
            row.Progress = e.TotalBytes > 0 ? 100.0 * e.BytesTransferred / e.TotalBytes : 100;
        }));
        events.ItemTransferred += (_, e) => OnUi(() => UpsertRow(e.RelativePath, StreamKind.Push, row => row.IsProgressVisible = false));
        events.ItemDeleted += (_, e) => OnUi(() => UpsertRow(e.RelativePath, StreamKind.Delete, row => row.IsProgressVisible = false));
        // The row turns into an error and is also counted toward the error alert.
        events.ItemFailed += (_, e) => OnUi(() =>
        {
            UpsertRow(e.RelativePath, StreamKind.Error, row =>
            {
                row.IsProgressVisible = false;
                row.ErrorMessage = e.ErrorMessage ?? string.Empty;
            });
            OnTransferError();
        });
        events.Notice += (_, e) => OnUi(() => AppendStream(new LiveStreamItemViewModel("notice:" + Guid.NewGuid(),
            e.IsError ? StreamKind.Error : StreamKind.Notice, e.Message, null, item => AppendStream(item, false)), true));
        events.HotListFileUpdated += (_, e) => OnUi(() => OnHotListChecked(e));
        events.TripwireTriggered += (_, e) => OnUi(() => OnTripwire(e));
        events.EnvironmentDetected += (_, e) => OnUi(() =>
        {
            // Written into the profile this engine was built for, even if another project is
            // active by the time the event runs.
            project.ServerEnvironment.Os = e.ServerOs;
            project.ServerEnvironment.TimeOffsetSeconds = e.TimeOffsetSeconds;
            _ = SaveConfigAsync();
        });
        // Assigned before StartAsync, so after a failed start the engine remains and a reconnect
        // calls ReconnectNow on it instead of building another.
        _engine = engine;
        try
        {
            await engine.StartAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ConnectionStatusText = "Offline — " + ex.Message;
        }
    }

    private async Task StopEngineAsync()
    {
        var engine = _engine;
        // Cleared before awaiting StopAsync, so commands and starts during the stop see no engine.
        _engine = null;
        if (engine is not null) await engine.StopAsync().ConfigureAwait(true);
        // The stopped engine's held deletions went with it; its overlay would act on nothing.
        IsTripwireOverlayOpen = false;
        IsSyncActive = false;
        IsSyncPaused = false;
        ConnectionStatusText = "Offline";
        SyncStateButtonText = "SYNC OFF";
    }

    /// <summary>
    /// TryEnqueue's result is ignored, so an action that cannot be queued is dropped.
    /// </summary>
    private void OnUi(Action action) => _dispatcher.TryEnqueue(() => action());

    private void OnStateChanged(StateChangedEventArgs e)
    {
        // Paused and tripwire states both count as not active.
        IsSyncActive = e.NewState is EngineState.IdleWatching or EngineState.Transferring;
        IsSyncPaused = e.NewState == EngineState.PausedUser;
        var status = e.NewState switch
        {
            EngineState.Connecting => "Connecting…",
            EngineState.IdleWatching => "Connected — watching",
            EngineState.Transferring => "Connected — transferring",
            EngineState.PausedUser => "Paused",
            EngineState.TripwireTripped => "Tripwire — deletions held",
            EngineState.ReconnectingBackoff => "Reconnecting",
            EngineState.DirectoryUnavailable => "Remote folder unavailable",
            _ => "Offline",
        };
        // Any engine message is appended, e.g. "Reconnecting — timeout".
        ConnectionStatusText = string.IsNullOrEmpty(e.Message) ? status : $"{status} — {e.Message}";
        SyncStateButtonText = e.NewState switch
        {
            EngineState.IdleWatching or EngineState.Transferring => "SYNC ON",
            EngineState.PausedUser => "PAUSED",
            EngineState.TripwireTripped => "HELD",
            EngineState.Connecting or EngineState.ReconnectingBackoff => "CONNECTING",
            _ => "SYNC OFF",
        };
        // Incremented on every state event, even when the texts come out the same.
        SyncStateVersion++;
        // Raised only on entering backoff, not for repeated backoff events.
        if (e.NewState == EngineState.ReconnectingBackoff && e.PreviousState != EngineState.ReconnectingBackoff)
            ConnectionLostAlertRequested?.Invoke(this, new ConnectionLostEventArgs(ActiveProject?.Name ?? "Sync Mirror"));
        // A timed pause that ended by itself is no longer recorded.
        if (e.PreviousState == EngineState.PausedUser && e.NewState != EngineState.PausedUser && ActiveProject?.SyncSettings.PausedUntilUtc is not null)
            PersistPause(null, enabled: true);
    }

    private void OnTripwire(TripwireEventArgs e)
    {
        // An inactive event only closes the overlay; message and alert are for activation.
        IsTripwireOverlayOpen = e.Active;
        if (!e.Active) return;
        TripwireMessage = $"{e.DeleteCount} local files were deleted at once. The remote copies are kept until you allow the deletions.";
        TripwireAlertRequested?.Invoke(this, new TripwireAlertEventArgs(Settings.MassDeletionThreshold, e.DeleteCount));
    }

    // --- Live Stream ----------------------------------------------------

    /// <summary>
    /// Adds the row at the top (replacing a row with the same key) or removes the rows with its key.
    /// </summary>
    private void AppendStream(LiveStreamItemViewModel item, bool add)
    {
        // Removes every row with the item's key, each removed error row resolving one error; a
        // call with add false is a plain removal.
        var removed = LiveStream.Where(r => r.Key == item.Key).ToList();
        foreach (var row in removed)
        {
            LiveStream.Remove(row);
            if (row.Kind == StreamKind.Error) ResolveError();
        }

        // Index 0 keeps the newest row at the top.
        if (add) LiveStream.Insert(0, item);
    }

    private void UpsertRow(string relativePath, StreamKind kind, Action<LiveStreamItemViewModel> update)
    {
        var row = LiveStream.FirstOrDefault(r => r.Key == relativePath);
        // An error row is replaced by a fresh row when a non-error event arrives, and its removal
        // in AppendStream resolves one error.
        if (row is null || (row.Kind == StreamKind.Error && kind != StreamKind.Error))
        {
            row = new LiveStreamItemViewModel(relativePath, kind, relativePath, null,
                item => AppendStream(item, false),
                item =>
                {
                    // The retry request goes to the current engine, then the row is removed,
                    // resolving its error.
                    _engine?.Retry(item.Key);
                    AppendStream(item, false);
                },
                item => AddCloakPattern(item.Key, local: true));
            AppendStream(row, true);
        }

        // Existing rows are retyped too, e.g. a queued Push row becomes Error on failure.
        row.Kind = kind;
        update(row);
    }

    private void ClearStream()
    {
        LiveStream.Clear();
        // Clearing counts all errors as resolved and re-arms the alert.
        _unresolvedErrors = 0;
        _errorAlertRaised = false;
    }

    private void OnTransferError()
    {
        _unresolvedErrors++;
        // With the threshold of 5, the fifth unresolved error raises the alert once; later errors
        // stay silent until the count drops below 5 and climbs again.
        if (_unresolvedErrors < ErrorAlertThreshold || _errorAlertRaised) return;
        _errorAlertRaised = true;
        ErrorTripwireAlertRequested?.Invoke(this, new ErrorTripwireEventArgs(_unresolvedErrors));
    }

    private void ResolveError()
    {
        // Never goes below zero.
        _unresolvedErrors = Math.Max(0, _unresolvedErrors - 1);
        if (_unresolvedErrors < ErrorAlertThreshold) _errorAlertRaised = false;
    }

    private void OnStreamTick()
    {
        foreach (var row in LiveStream) row.RefreshTimestamp();
        // At one tick a minute, trimming runs every ten minutes and keeps rows still showing
        // progress and all error rows.
        if (++_streamTicks % 10 != 0 || Settings.EventRetentionMode != EventRetentionMode.TenMinuteAutoTrim) return;
        foreach (var row in LiveStream.Where(r => !r.IsProgressVisible && r.Kind != StreamKind.Error).ToList())
            LiveStream.Remove(row);
    }

    // --- Sync control ---------------------------------------------------

    public void OnPause(TimeSpan duration)
    {
        // A timed pause stores its end and keeps sync enabled; an indefinite pause stores no end
        // and disables sync; resuming clears the end and enables sync.
        _engine?.Pause(duration);
        PersistPause(DateTimeOffset.UtcNow + duration, enabled: true);
    }

    public void OnPauseIndefinite()
    {
        _engine?.Pause(Timeout.InfiniteTimeSpan);
        PersistPause(null, enabled: false);
    }

    public void OnResumeSync()
    {
        _engine?.ResumeNow();
        PersistPause(null, enabled: true);
    }

    private void PersistPause(DateTimeOffset? until, bool enabled)
    {
        // Without an active project nothing is recorded.
        if (ActiveProject is not { } project) return;
        project.SyncSettings.PausedUntilUtc = until;
        project.SyncSettings.IsSyncEnabled = enabled;
        _ = SaveConfigAsync();
    }

    public Task TriggerReconnectNowAsync()
    {
        // With no engine, reconnecting means starting one for the active project.
        if (_engine is null) return StartEngineAsync();
        _engine.ReconnectNow();
        return Task.CompletedTask;
    }

    public Task OnSystemSuspendAsync() => StopEngineAsync();

    public Task OnSystemResumeAsync() => StartEngineAsync();

    public Task ShutdownForExitAsync() => StopEngineAsync();

    public void Dispose()
    {
        // The engine's stop is not awaited here.
        _streamTimer.Stop();
        var engine = _engine;
        _engine = null;
        if (engine is not null) _ = engine.StopAsync();
    }

    // --- Cloaks and Hot List --------------------------------------------

    private void AddCloak(string? pattern)
    {
        // Blank input is ignored; the bucket comes from IsLocalCloakBucket.
        if (!string.IsNullOrWhiteSpace(pattern)) AddCloakPattern(pattern.Trim(), IsLocalCloakBucket);
    }

    private void AddCloakPattern(string pattern, bool local)
    {
        if (ActiveProject is not { } project) return;
        var list = local ? project.LocalCloak : project.ServerCloak;
        // Duplicates are checked case-insensitively, so "*.LOG" is not added when "*.log" exists.
        if (list.Contains(pattern, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(pattern);
        RebuildCloakChips();
        _ = SaveConfigAsync();
    }

    private void RebuildCloakChips()
    {
        LocalCloakChips.Clear();
        ServerCloakChips.Clear();
        if (ActiveProject is not { } project) return;
        foreach (var pattern in project.LocalCloak)
            LocalCloakChips.Add(new CloakChipViewModel(pattern, chip => RemoveCloak(project.LocalCloak, chip)));
        foreach (var pattern in project.ServerCloak)
            ServerCloakChips.Add(new CloakChipViewModel(pattern, chip => RemoveCloak(project.ServerCloak, chip)));
    }

    private void RemoveCloak(List<string> list, CloakChipViewModel chip)
    {
        // List.Remove drops the first exact match of the chip's pattern.
        list.Remove(chip.Pattern);
        RebuildCloakChips();
        _ = SaveConfigAsync();
    }

    /// <summary>
    /// The interval chosen on the Hot List card, or the global default.
    /// </summary>
    public int ResolveNewHotListInterval() => _hotListInterval ?? Settings.HotListDefaultIntervalSeconds;

    private void SetHotListInterval(string? parameter)
    {
        // Non-numeric input is ignored; "0" turns the interval off.
        if (!int.TryParse(parameter, out var seconds)) return;
        _hotListInterval = seconds;
        if (ActiveProject is { } project)
        {
            // Overwrites the interval of every existing Hot List item of the active project.
            foreach (var item in project.HotList) item.IntervalSeconds = seconds;
            _ = SaveConfigAsync();
        }

        OnPropertyChanged(nameof(HotListIntervalText));
    }

    public async Task AddHotListFileAsync(string path, int interval, CancellationToken ct)
    {
        var relative = PathFilterMatcher.Normalize(path);
        // The path is normalised first; an empty result or an already listed file is ignored.
        if (ActiveProject is not { } project || relative.Length == 0 || PathFilterMatcher.IsHotListed(relative, project.HotList)) return;
        project.HotList.Add(new HotListItem { RelativePath = relative, IntervalSeconds = interval });
        RebuildHotListRows();
        await SaveConfigAsync().ConfigureAwait(true);
        // Checks the new file immediately; without an engine this does nothing.
        await CheckHotListAsync(relative).ConfigureAwait(true);
    }

    private async Task CheckHotListAsync(string? relativePath)
    {
        if (_engine is { } engine) await engine.CheckHotListAsync(relativePath).ConfigureAwait(true);
    }

    private void RebuildHotListRows()
    {
        HotList.Rows.Clear();
        foreach (var item in ActiveProject?.HotList ?? [])
            HotList.Rows.Add(new HotListRowViewModel(item, row => _ = CheckHotListAsync(row.RelativePath)));
    }

    private void OnHotListChecked(HotListEventArgs e)
    {
        // The row's path is normalised and compared case-insensitively with the event's path.
        HotList.Rows.FirstOrDefault(r => string.Equals(PathFilterMatcher.Normalize(r.RelativePath), e.RelativePath, StringComparison.OrdinalIgnoreCase))
            ?.Update(e.Success, e.Transferred);
        if (e.Transferred || !e.Success)
        {
            // The "hot:" prefix keeps these rows apart from engine rows for the same path, and a
            // later check replaces the earlier row.
            AppendStream(new LiveStreamItemViewModel("hot:" + e.RelativePath, e.Success ? StreamKind.Pull : StreamKind.Error,
                e.Success ? e.RelativePath : e.Message ?? e.RelativePath, null, item => AppendStream(item, false)), true);
        }

        if (!e.Success) OnTransferError();
        // Saved after every check result, successful or not.
        _ = SaveConfigAsync();
    }
}
