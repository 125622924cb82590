using System.Collections.Concurrent;
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Engine;

/// <summary>
/// Mirrors one project's local folder to its server: watches the folder, debounces changes, sends
/// uploads and deletions through one serialized <see cref="SyncTransferQueue"/>, holds mass deletions
/// behind the tripwire, polls the Hot List, keeps the connection alive and reconnects with backoff.
/// The project's lists and sync settings and the global settings are read live, because the UI edits
/// those same objects. One instance runs once: start, then stop.
/// </summary>
public sealed class SyncEngine
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FirstReconnectDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PullSuppression = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Walks a folder tree; a subfolder that cannot be read is skipped (IgnoreInaccessible).
    /// </summary>
    private static readonly EnumerationOptions WalkOptions = new() { RecurseSubdirectories = true, AttributesToSkip = 0 };

    private readonly ProjectProfile _project;
    private readonly GlobalSettings _settings;
    private readonly string _secret;
    private readonly SyncTransferQueue _queue;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _hotListGate = new(1, 1);
    private readonly Timer _debounceTimer;

    /// <summary>
    /// Gate protecting every field below it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Relative paths with a watch event that still waits for its debounced evaluation.
    /// </summary>
    private readonly HashSet<string> _pendingPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Local full paths whose watch events are ignored until the given instant.
    /// </summary>
    private readonly Dictionary<string, DateTime> _suppressedUntil = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Relative paths known to be local folders, so a deleted one deletes the remote folder.
    /// </summary>
    private readonly HashSet<string> _knownDirectories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Deletions queued but not yet started, so the tripwire can take them back. Not under
    /// <see cref="_gate"/>: the queue adds to it while holding its own lock, and the engine calls the
    /// queue while holding <see cref="_gate"/>, so the locks are taken in that order only.
    /// </summary>
    private readonly ConcurrentDictionary<string, QueueItem> _queuedDeletions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Deletions held back by the tripwire until it is confirmed or dismissed.
    /// </summary>
    private readonly List<QueueItem> _heldDeletions = [];

    private IRemoteTransport? _transport;
    private FileSystemWatcher? _watcher;
    private Task? _worker;
    private Task? _maintenance;
    private DateTimeOffset? _pausedUntil;
    private bool _tripwireActive;
    private bool _reconnecting;
    private bool _directoryUnavailable;
    private bool _started;
    private bool _stopped;
    private int _activeTransfers;
    private TimeSpan _reconnectDelay = FirstReconnectDelay;
    private DateTime _nextReconnectUtc;
    private DateTime _nextPingUtc;

    public SyncEngine(ProjectProfile project, GlobalSettings settings, string plainSecret)
    {
        _project = project;
        _settings = settings;
        _secret = plainSecret;
        _queue = new SyncTransferQueue { ItemProcessor = ProcessItemAsync };
        _queue.ItemQueued += OnItemQueued;
        _queue.ItemStarted += OnItemStarted;
        _queue.ItemSucceeded += OnItemSucceeded;
        _queue.ItemFailed += OnItemFailed;
        _debounceTimer = new Timer(_ =>
        {
            try
            {
                FlushPendingEvaluations();
            }
            catch (Exception ex)
            {
                Events.RaiseNotice(new NoticeEventArgs { Message = ex.Message, IsError = true });
            }
        });
    }

    public EngineEvents Events { get; } = new();

    public EngineState State { get; private set; } = EngineState.Disconnected;

    /// <summary>
    /// True while an item is being sent or waits in the queue.
    /// </summary>
    public bool HasActiveTransfers => Volatile.Read(ref _activeTransfers) > 0 || _queue.PendingCount > 0;

    /// <summary>
    /// The connected transport; null before start and after stop.
    /// </summary>
    public IRemoteTransport? GetTransport() => _transport;

    /// <summary>
    /// Connects, then watches the local root, runs the queue worker and the loop that ends timed
    /// pauses, polls the Hot List, pings the server and reconnects. A failed connect goes to
    /// <see cref="EngineState.ReconnectingBackoff"/> with the reason in the state message.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            var sync = _project.SyncSettings;
            if (!sync.IsSyncEnabled)
                _pausedUntil = DateTimeOffset.MaxValue;
            else if (sync.PausedUntilUtc > DateTimeOffset.UtcNow)
                _pausedUntil = sync.PausedUntilUtc;
        }

        foreach (var dir in Directory.EnumerateDirectories(_project.LocalRoot, "*", WalkOptions))
            _knownDirectories.Add(ToRelative(dir));

        SetState(EngineState.Connecting, null);
        _transport = RemoteTransportFactory.Create(_project.Connection);
        PermissionPolicy.SyncTransportPermissions(_transport, _project);
        var failure = await TryConnectAsync(ct).ConfigureAwait(false);

        _watcher = new FileSystemWatcher(_project.LocalRoot)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += (_, e) => OnLocalEvent(e.FullPath, isChange: false);
        _watcher.Changed += (_, e) => OnLocalEvent(e.FullPath, isChange: true);
        _watcher.Deleted += (_, e) => OnLocalEvent(e.FullPath, isChange: false);
        _watcher.Renamed += (_, e) =>
        {
            OnLocalEvent(e.OldFullPath, isChange: false);
            OnLocalEvent(e.FullPath, isChange: false);
        };
        _watcher.EnableRaisingEvents = true;

        _worker = Task.Run(() => _queue.RunAsync(_cts.Token));
        _maintenance = Task.Run(MaintenanceLoopAsync);

        if (failure is not null)
            BeginReconnect(failure, immediate: false);
        else
            AfterGateChange();
    }

    /// <summary>
    /// Stops watching, stops the worker and the loop, and disconnects.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
        }

        _cts.Cancel();
        _watcher?.Dispose();
        await _debounceTimer.DisposeAsync().ConfigureAwait(false);
        await _queue.StopAsync().ConfigureAwait(false);
        _queue.Dispose();
        try
        {
            await Task.WhenAll(new[] { _worker, _maintenance }.OfType<Task>()).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        var transport = _transport;
        _transport = null;
        if (transport is not null)
        {
            await transport.DisconnectAsync().ConfigureAwait(false);
            await transport.DisposeAsync().ConfigureAwait(false);
        }

        SetState(EngineState.Disconnected, null);
    }

    /// <summary>
    /// Pauses the queue and the evaluation of local changes. <see cref="Timeout.InfiniteTimeSpan"/>
    /// pauses until resumed; <see cref="TimeSpan.Zero"/> clears a timed pause.
    /// </summary>
    public void Pause(TimeSpan duration)
    {
        lock (_gate)
        {
            if (duration == TimeSpan.Zero)
            {
                if (_pausedUntil != DateTimeOffset.MaxValue) _pausedUntil = null;
            }
            else
            {
                _pausedUntil = duration == Timeout.InfiniteTimeSpan ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow + duration;
            }
        }

        AfterGateChange();
    }

    public void ResumeNow()
    {
        lock (_gate) _pausedUntil = null;
        AfterGateChange();
    }

    /// <summary>
    /// Drops debounced local events and queued items.
    /// </summary>
    public void DiscardPendingEvaluations()
    {
        lock (_gate)
        {
            _pendingPaths.Clear();
            _queuedDeletions.Clear();
            _queue.Clear();
        }
    }

    /// <summary>
    /// Ignores watch events for the file (or anything under the folder) until the time has passed.
    /// </summary>
    public void SuppressLocalWatch(string localFullPath, TimeSpan duration)
    {
        lock (_gate) _suppressedUntil[Path.GetFullPath(localFullPath)] = DateTime.UtcNow + duration;
    }

    /// <summary>
    /// Sends the deletions held by the tripwire and clears the alert.
    /// </summary>
    public void ConfirmTripwire() => EndTripwire(send: true);

    /// <summary>
    /// Drops the held deletions, clears the alert and leaves sync paused until resumed.
    /// </summary>
    public void DismissTripwire() => EndTripwire(send: false);

    /// <summary>
    /// Reconnects at once, skipping any backoff wait.
    /// </summary>
    public void ReconnectNow() => BeginReconnect("Reconnecting now.", immediate: true);

    /// <summary>
    /// Checks one Hot List file now, or all when <paramref name="relativePath"/> is null.
    /// </summary>
    public async Task CheckHotListAsync(string? relativePath, CancellationToken ct = default)
    {
        var items = _project.HotList.ToArray()
            .Where(i => relativePath is null || string.Equals(PathFilterMatcher.Normalize(i.RelativePath), PathFilterMatcher.Normalize(relativePath), StringComparison.OrdinalIgnoreCase));
        foreach (var item in items)
            await CheckHotListItemAsync(item, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Evaluates one path again at the head of the queue.
    /// </summary>
    public void Retry(string relativePath)
    {
        var (uploads, deletions) = Evaluate([PathFilterMatcher.Normalize(relativePath)], requiresCycle: true);
        foreach (var item in uploads.Concat(deletions)) _queue.Enqueue(item);
    }

    // --- Local changes ----------------------------------------------------

    private void OnLocalEvent(string fullPath, bool isChange)
    {
        // A folder's own change event only says that its contents changed.
        if (isChange && Directory.Exists(fullPath)) return;
        var relative = ToRelative(fullPath);
        if (relative.Length == 0 || IsSkipped(relative)) return;

        lock (_gate)
        {
            if (_stopped || IsSuppressed(fullPath)) return;
            _pendingPaths.Add(relative);
        }

        try
        {
            _debounceTimer.Change(Math.Max(0, _settings.SaveDebounceMs), Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Evaluates every path whose events have settled as one burst, so a mass deletion is seen whole.
    /// </summary>
    private void FlushPendingEvaluations()
    {
        string[] burst;
        lock (_gate)
        {
            if (_stopped || _pausedUntil is not null || _pendingPaths.Count == 0) return;
            burst = [.. _pendingPaths];
            _pendingPaths.Clear();
        }

        var (uploads, deletions) = Evaluate(burst, requiresCycle: false);
        foreach (var item in uploads) _queue.Enqueue(item);
        if (deletions.Count == 0) return;

        TripwireEventArgs? alert = null;
        lock (_gate)
        {
            var threshold = _settings.MassDeletionThreshold;
            if (_tripwireActive || (threshold > 0 && deletions.Count >= threshold))
            {
                _queue.ClearDeletions();
                _heldDeletions.AddRange(_queuedDeletions.Values);
                _queuedDeletions.Clear();
                _heldDeletions.AddRange(deletions);
                _tripwireActive = true;
                alert = new TripwireEventArgs
                {
                    Active = true,
                    DeleteCount = _heldDeletions.Count,
                    DeletedPaths = _heldDeletions.Select(d => d.RelativePath).ToList(),
                };
            }
        }

        if (alert is null)
        {
            foreach (var item in deletions) _queue.Enqueue(item);
            return;
        }

        UpdateState($"{alert.DeleteCount} local deletions are held until confirmed.");
        Events.RaiseTripwire(alert);
    }

    private (List<QueueItem> Uploads, List<QueueItem> Deletions) Evaluate(IEnumerable<string> relativePaths, bool requiresCycle)
    {
        var uploads = new List<QueueItem>();
        var deletions = new List<QueueItem>();
        foreach (var relative in relativePaths)
        {
            if (IsSkipped(relative)) continue;
            var full = ToFull(relative);
            if (Directory.Exists(full))
            {
                FileSystemInfo[] entries;
                try
                {
                    entries = [.. new DirectoryInfo(full).EnumerateFileSystemInfos("*", WalkOptions)];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Gone again since the event: a deletion; still there but unreadable: skipped.
                    if (!Directory.Exists(full) && _project.SyncSettings.MirrorDeletions)
                        deletions.Add(new QueueItem { RelativePath = relative, Operation = TransferOperation.Delete, RequiresCycle = requiresCycle });
                    continue;
                }

                lock (_gate) _knownDirectories.Add(relative);
                foreach (var entry in entries)
                {
                    var file = entry.FullName;
                    var fileRelative = ToRelative(file);
                    if (entry is DirectoryInfo)
                    {
                        lock (_gate) _knownDirectories.Add(fileRelative);
                        continue;
                    }

                    bool suppressed;
                    lock (_gate) suppressed = IsSuppressed(file);
                    if (!suppressed && !IsSkipped(fileRelative))
                        uploads.Add(new QueueItem { RelativePath = fileRelative, Operation = TransferOperation.Upload, LocalFullPath = file, RequiresCycle = requiresCycle });
                }
            }
            else if (File.Exists(full))
            {
                uploads.Add(new QueueItem { RelativePath = relative, Operation = TransferOperation.Upload, LocalFullPath = full, RequiresCycle = requiresCycle });
            }
            else if (_project.SyncSettings.MirrorDeletions)
            {
                deletions.Add(new QueueItem { RelativePath = relative, Operation = TransferOperation.Delete, RequiresCycle = requiresCycle });
            }
        }

        return (uploads, deletions);
    }

    /// <summary>
    /// Cloaked and server-protected paths, and the names the baseline scan never syncs (dotfiles and
    /// dot-folders such as .git, temporary and swap files, Thumbs.db).
    /// </summary>
    private bool IsSkipped(string relative)
    {
        var segments = relative.Split('/');
        var name = segments[^1];
        return segments.Any(s => s.StartsWith('.'))
            || name.EndsWith(".synctmp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".swp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || PathFilterMatcher.IsLocallyCloaked(relative, _project.LocalCloak.ToArray())
            || PathFilterMatcher.IsServerProtected(relative, _project.ServerCloak.ToArray());
    }

    /// <summary>
    /// Must be called under <see cref="_gate"/>.
    /// </summary>
    private bool IsSuppressed(string fullPath)
    {
        var path = Path.GetFullPath(fullPath);
        var now = DateTime.UtcNow;
        foreach (var (suppressed, until) in _suppressedUntil)
        {
            if (until > now && (string.Equals(path, suppressed, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(suppressed.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    private string ToRelative(string fullPath) =>
        PathFilterMatcher.Normalize(Path.GetRelativePath(_project.LocalRoot, fullPath));

    private string ToFull(string relative) =>
        Path.Combine(_project.LocalRoot, relative.Replace('/', Path.DirectorySeparatorChar));

    // --- Queue ------------------------------------------------------------

    private async Task ProcessItemAsync(QueueItem item, CancellationToken ct)
    {
        var transport = _transport ?? throw new InvalidOperationException("Not connected to the remote host.");
        if (item.Operation == TransferOperation.Upload)
        {
            var progress = new Progress<TransferProgress>(p => Events.RaiseItemProgress(new ItemProgressEventArgs
            {
                RelativePath = item.RelativePath,
                Operation = item.Operation,
                BytesTransferred = p.BytesTransferred,
                TotalBytes = p.TotalBytes,
                RateBytesPerSec = p.TransferRateBytesPerSec,
            }));
            await transport.UploadFileAsync(item.LocalFullPath!, item.RelativePath, progress, ct).ConfigureAwait(false);
            try
            {
                await PermissionPolicy.ApplyPostUploadAsync(transport, _project, item.RelativePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Permissions are best effort; the upload itself succeeded.
            }

            return;
        }

        // Made again locally since the deletion was queued: its upload stands, the deletion is dropped.
        if (Path.Exists(ToFull(item.RelativePath))) return;

        bool isDirectory;
        lock (_gate) isDirectory = _knownDirectories.Remove(item.RelativePath);
        if (isDirectory)
            await transport.DeleteDirectoryAsync(item.RelativePath, recursive: true, ct).ConfigureAwait(false);
        else
            await transport.DeleteFileAsync(item.RelativePath, ct).ConfigureAwait(false);
    }

    private void OnItemQueued(QueueItem item)
    {
        if (item.Operation == TransferOperation.Delete)
            _queuedDeletions[item.RelativePath] = item;

        Events.RaiseItemQueued(new QueueEventArgs { RelativePath = item.RelativePath, Operation = item.Operation });
    }

    private void OnItemStarted(QueueItem item)
    {
        _queuedDeletions.TryRemove(item.RelativePath, out _);
        Interlocked.Increment(ref _activeTransfers);
        UpdateState(null);
    }

    private void OnItemSucceeded(QueueItem item)
    {
        _directoryUnavailable = false;
        if (item.Operation == TransferOperation.Upload)
            Events.RaiseItemTransferred(new TransferEventArgs { RelativePath = item.RelativePath, Operation = item.Operation });
        else if (!Path.Exists(ToFull(item.RelativePath))) // a dropped deletion (see ProcessItemAsync) is not reported
            Events.RaiseItemDeleted(new DeletedEventArgs { RelativePath = item.RelativePath });
        ItemDone();
    }

    private void OnItemFailed(QueueItem item, Exception ex)
    {
        var verb = item.Operation == TransferOperation.Delete ? "Delete" : "Upload";
        Events.RaiseItemFailed(new TransferEventArgs
        {
            RelativePath = item.RelativePath,
            Operation = item.Operation,
            ErrorMessage = TransportErrorMapper.ToFriendlyMessage(ex, verb, item.RelativePath),
        });
        ItemDone();
    }

    private void ItemDone()
    {
        Interlocked.Decrement(ref _activeTransfers);
        UpdateState(null);
    }

    // --- Tripwire and pause -----------------------------------------------

    private void EndTripwire(bool send)
    {
        List<QueueItem> held;
        lock (_gate)
        {
            if (!_tripwireActive) return;
            _tripwireActive = false;
            held = [.. _heldDeletions];
            _heldDeletions.Clear();
        }

        if (send)
        {
            foreach (var item in held) _queue.Enqueue(item);
            UpdateState(null);
        }
        else
        {
            Pause(Timeout.InfiniteTimeSpan);
        }

        Events.RaiseTripwire(new TripwireEventArgs { Active = false, DeleteCount = held.Count });
    }

    /// <summary>
    /// The queue runs only while sync is neither paused nor reconnecting; evaluation picks up what
    /// waited during a pause.
    /// </summary>
    private void AfterGateChange(string? message = null)
    {
        bool run;
        lock (_gate) run = _pausedUntil is null && !_reconnecting;
        if (run) _queue.Resume();
        else _queue.Pause();
        UpdateState(message);
        if (_pausedUntil is null)
        {
            try
            {
                _debounceTimer.Change(0, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    // --- Connection, Hot List and the loop --------------------------------

    /// <summary>
    /// Connects the transport; returns null on success or the friendly failure reason.
    /// </summary>
    private async Task<string?> TryConnectAsync(CancellationToken ct)
    {
        var transport = _transport!;
        var profile = new ConnectionProfile(
            _project.Connection.Protocol,
            _project.Connection.Host,
            _project.Connection.Port,
            _project.Connection.Username,
            _secret,
            _project.RemoteRoot);
        ConnectionResult result;
        try
        {
            result = await transport.ConnectAsync(profile, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return TransportErrorMapper.DescribeConnectionFailure(ex);
        }

        if (!result.IsSuccess) return result.ErrorMessage ?? "Cannot connect to the remote host.";

        if (result.Environment is { } environment)
        {
            Events.RaiseEnvironmentDetected(new EnvironmentDetectedEventArgs
            {
                ServerOs = environment.ServerOs,
                TimeOffsetSeconds = (int)environment.ServerTimeOffset.TotalSeconds,
            });
        }

        try
        {
            await transport.ListDirectoryAsync(string.Empty, false, ct).ConfigureAwait(false);
            _directoryUnavailable = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _directoryUnavailable = true;
            Events.RaiseNotice(new NoticeEventArgs { Message = ex.Message, IsError = true });
        }

        _nextPingUtc = DateTime.UtcNow + KeepAliveInterval;
        return null;
    }

    private void BeginReconnect(string reason, bool immediate)
    {
        lock (_gate)
        {
            if (_stopped || !_started) return;
            if (!_reconnecting) _reconnectDelay = FirstReconnectDelay;
            _reconnecting = true;
            _nextReconnectUtc = immediate ? DateTime.MinValue : DateTime.UtcNow + _reconnectDelay;
        }

        AfterGateChange(reason);
    }

    private async Task MaintenanceLoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TickInterval, ct).ConfigureAwait(false);
                var now = DateTime.UtcNow;
                if (_pausedUntil is { } until && until != DateTimeOffset.MaxValue && until <= DateTimeOffset.UtcNow)
                    ResumeNow();

                if (_reconnecting)
                {
                    if (now < _nextReconnectUtc) continue;
                    var failure = await TryConnectAsync(ct).ConfigureAwait(false);
                    if (failure is null)
                    {
                        lock (_gate) _reconnecting = false;
                        AfterGateChange();
                    }
                    else
                    {
                        lock (_gate)
                        {
                            _reconnectDelay = TimeSpan.FromTicks(Math.Min(_reconnectDelay.Ticks * 2, MaxReconnectDelay.Ticks));
                            _nextReconnectUtc = DateTime.UtcNow + _reconnectDelay;
                        }

                        UpdateState(failure, force: true);
                    }

                    continue;
                }

                if (now >= _nextPingUtc)
                {
                    _nextPingUtc = now + KeepAliveInterval;
                    if (!await _transport!.PingAsync(ct).ConfigureAwait(false))
                    {
                        BeginReconnect("The connection to the server was lost.", immediate: false);
                        continue;
                    }
                }

                if (_pausedUntil is not null) continue;
                foreach (var item in _project.HotList.ToArray())
                {
                    if (item.IntervalSeconds > 0 && (item.LastCheckedUtc is not { } last || last.AddSeconds(item.IntervalSeconds) <= DateTimeOffset.UtcNow))
                        await CheckHotListItemAsync(item, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Events.RaiseNotice(new NoticeEventArgs { Message = ex.Message, IsError = true });
            }
        }
    }

    /// <summary>
    /// Pulls the file when its remote size or time changed, or the local copy is missing, with the
    /// local watch suppressed so the pull is not sent back.
    /// </summary>
    private async Task CheckHotListItemAsync(HotListItem item, CancellationToken ct)
    {
        var transport = _transport;
        if (transport is null || _reconnecting) return;
        var relative = PathFilterMatcher.Normalize(item.RelativePath);
        await _hotListGate.WaitAsync(ct).ConfigureAwait(false);
        HotListEventArgs result;
        try
        {
            var size = await transport.GetFileSizeAsync(relative, ct).ConfigureAwait(false);
            var modified = await transport.GetModifiedTimeAsync(relative, ct).ConfigureAwait(false);
            var local = ToFull(relative);
            if (size is null)
            {
                result = new HotListEventArgs { RelativePath = relative, Message = $"{relative} was not found on the server." };
            }
            else if (size != item.LastKnownRemoteSize || modified != item.LastKnownRemoteMtimeUtc || !File.Exists(local))
            {
                SuppressLocalWatch(local, PullSuppression);
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await transport.DownloadFileAsync(relative, local, null, ct).ConfigureAwait(false);
                await TimestampAligner.AlignLocalTimestampAsync(transport, relative, local, ct).ConfigureAwait(false);
                SuppressLocalWatch(local, PullSuppression);
                item.LastKnownRemoteSize = size;
                item.LastKnownRemoteMtimeUtc = modified;
                result = new HotListEventArgs { RelativePath = relative, Success = true, Transferred = true, Message = $"Pulled {relative}." };
            }
            else
            {
                result = new HotListEventArgs { RelativePath = relative, Success = true, Message = $"{relative} is unchanged." };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new HotListEventArgs { RelativePath = relative, Message = TransportErrorMapper.ToFriendlyMessage(ex, "Pull", relative) };
        }
        finally
        {
            item.LastCheckedUtc = DateTimeOffset.UtcNow;
            _hotListGate.Release();
        }

        Events.RaiseHotListUpdated(result);
    }

    // --- State ------------------------------------------------------------

    /// <summary>
    /// Derives the state from the flags, so leaving a reconnect or a pause returns to the state before.
    /// </summary>
    private void UpdateState(string? message, bool force = false)
    {
        EngineState next;
        lock (_gate)
        {
            if (_stopped || !_started) return;
            next = _reconnecting ? EngineState.ReconnectingBackoff
                : _tripwireActive ? EngineState.TripwireTripped
                : _pausedUntil is not null ? EngineState.PausedUser
                : Volatile.Read(ref _activeTransfers) > 0 ? EngineState.Transferring
                : _directoryUnavailable ? EngineState.DirectoryUnavailable
                : EngineState.IdleWatching;
        }

        if (next != State || force) SetState(next, message);
    }

    private void SetState(EngineState next, string? message)
    {
        var previous = State;
        State = next;
        Events.RaiseStateChanged(new StateChangedEventArgs { PreviousState = previous, NewState = next, Message = message });
    }
}
