/*
 * Drives a pane for browsing the server and fetching files from it. Open resets the state and
 * lists the remote root, and directory entries navigate by reloading the listing. File entries and
 * the manual path box add normalized relative paths to StagedFiles, and RetrieveStagedAsync
 * downloads each staged path into the project's local root. Open, both navigations and retrieval
 * each cancel the shared CancellationTokenSource before creating their own, so a newer action
 * stops a listing or retrieval still running. Engine and project come through getter delegates on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using SyncMirror.Core.Engine;
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;

namespace SyncMirror.UI.ViewModels;

/// <summary>
/// Server browser and Server Snag retrieval. Per-project scope: every
/// operation runs against the supplied active project's remote root.
/// Entries whose path matches a protected zone
/// (<see cref="ProjectProfile.ServerCloak"/>) are flagged as protected.
/// </summary>
public sealed class ServerSnagViewModel : ViewModelBase
{
    private readonly DispatcherQueue _dispatcher;
    private readonly Func<SyncEngine?> _getEngine;
    private readonly Func<ProjectProfile?> _getActiveProject;
    private readonly Action<LiveStreamItemViewModel, bool> _appendStream;
    private readonly Action _onTransferError;
    /// <summary>
    /// Token source of the current listing or retrieval. Each new operation replaces it, and it is
    /// null after Close.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    private bool _isOpen;
    private bool _isBusy;
    private bool _isRetrieving;
    /// <summary>
    /// Server directory relative to the project root, with no leading or trailing slash. Empty
    /// means the root, and BreadcrumbText shows it as "/" plus this value.
    /// </summary>
    private string _currentDirectory = string.Empty;
    private string _breadcrumbText = "/";
    private string _statusText = string.Empty;
    private string _pathInput = string.Empty;

    public ServerSnagViewModel(
        DispatcherQueue dispatcher,
        Func<SyncEngine?> getEngine,
        Func<ProjectProfile?> getActiveProject,
        Action<LiveStreamItemViewModel, bool> appendStream,
        Action onTransferError)
    {
        _dispatcher = dispatcher;
        _getEngine = getEngine;
        _getActiveProject = getActiveProject;
        _appendStream = appendStream;
        _onTransferError = onTransferError;

        OpenCommand = new RelayCommand(Open);
        CloseCommand = new RelayCommand(Close);
        StagePathCommand = new RelayCommand(StagePathFromInput);
        NavigateUpCommand = new RelayCommand(NavigateUp);
        RetrieveStagedCommand = new RelayCommand(async () => await RetrieveStagedAsync());

        // Both derived properties depend on the staged count, so every add, remove or clear must
        // raise their notifications here.
        StagedFiles.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(RetrieveButtonText));
            OnPropertyChanged(nameof(CanRetrieveStaged));
        };
    }

    public RelayCommand OpenCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand StagePathCommand { get; }
    public RelayCommand NavigateUpCommand { get; }
    public RelayCommand RetrieveStagedCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanRetrieveStaged reads this flag, so a real change must also notify that property.
            if (SetProperty(ref _isBusy, value))
                OnPropertyChanged(nameof(CanRetrieveStaged));
        }
    }

    public bool IsRetrieving
    {
        get => _isRetrieving;
        private set
        {
            if (SetProperty(ref _isRetrieving, value))
                OnPropertyChanged(nameof(CanRetrieveStaged));
        }
    }

    public ObservableCollection<ServerSnagEntryViewModel> Entries { get; } = new();
    public ObservableCollection<StagedSnagFileViewModel> StagedFiles { get; } = new();

    public string BreadcrumbText
    {
        get => _breadcrumbText;
        private set => SetProperty(ref _breadcrumbText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Text box bound to the manual-path field on the Server Snag pane.</summary>
    public string PathInput
    {
        get => _pathInput;
        set => SetProperty(ref _pathInput, value);
    }

    public string RetrieveButtonText => $"Retrieve Staged ({StagedFiles.Count})";

    /// <summary>
    /// Retrieval is offered only when something is staged and no listing or retrieval is running.
    /// </summary>
    public bool CanRetrieveStaged => StagedFiles.Count > 0 && !IsBusy && !IsRetrieving;

    /// <summary>
    /// Without an engine or an active project, the pane stays closed. Paths staged in an earlier
    /// session are discarded on each open.
    /// </summary>
    public async void Open()
    {
        var engine = _getEngine();
        var project = _getActiveProject();
        if (engine is null || project is null) return;

        CancelActiveOperation();
        _activeCts = new CancellationTokenSource();

        StagedFiles.Clear();
        StatusText = string.Empty;
        PathInput = string.Empty;
        _currentDirectory = string.Empty;
        BreadcrumbText = "/";
        IsOpen = true;

        await LoadDirectoryAsync(_activeCts.Token);
    }

    public void Close()
    {
        CancelActiveOperation();
        IsOpen = false;
    }

    /// <summary>
    /// Cancel and Dispose errors are swallowed, and the field is cleared in finally, so callers can
    /// create a fresh source right after.
    /// </summary>
    private void CancelActiveOperation()
    {
        try
        {
            _activeCts?.Cancel();
            _activeCts?.Dispose();
        }
        catch { }
        finally
        {
            _activeCts = null;
        }
    }

    /// <summary>
    /// Lists with hidden entries included and rebuilds Entries. Entries is cleared only after the
    /// listing returns, so a failed or cancelled listing leaves the previous entries in place.
    /// </summary>
    private async Task LoadDirectoryAsync(CancellationToken ct)
    {
        var engine = _getEngine();
        var project = _getActiveProject();
        if (engine is null || project is null) return;

        IsBusy = true;
        StatusText = string.Empty;

        try
        {
            var listing = await engine.GetTransport()
                .ListDirectoryAsync(_currentDirectory, includeHidden: true, ct)
                .ConfigureAwait(true);

            Entries.Clear();

            // A ".." entry is offered everywhere except at the root.
            if (_currentDirectory.Length > 0)
            {
                Entries.Add(new ServerSnagEntryViewModel(
                    "..", string.Empty, "↰", isDirectory: true, isUp: true, isProtected: false,
                    string.Empty, _ => NavigateUp(), null));
            }

            foreach (var item in listing)
            {
                // Server paths are turned back into project-relative form so they can be matched
                // against ServerCloak and staged.
                var relative = ToRelativePath(
                    item.FullPath,
                    engine.GetTransport().EffectiveRemoteRoot,
                    project.RemoteRoot);
                var protectedEntry = PathFilterMatcher.IsServerProtected(relative, project.ServerCloak);

                if (item.IsDirectory)
                {
                    // An empty relative path falls back to the entry name, so clicking still moves
                    // into the directory.
                    var dirRelative = relative.Length == 0 ? item.Name : relative;
                    Entries.Add(new ServerSnagEntryViewModel(
                        item.Name, dirRelative, "▸",
                        isDirectory: true, isUp: false, protectedEntry,
                        string.Empty,
                        async _ => await NavigateToAsync(dirRelative),
                        null));
                }
                else
                {
                    Entries.Add(new ServerSnagEntryViewModel(
                        item.Name, relative, "·",
                        isDirectory: false, isUp: false, protectedEntry,
                        LiveStreamItemViewModel.FormatBytes(item.SizeBytes),
                        null,
                        _ =>
                        {
                            // Staging a file that is already staged is a no-op, but the status
                            // text is still set.
                            StagePath(relative);
                            StatusText = $"Staged {relative}.";
                        }));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any non-cancellation failure is shown in the status, and the old entries remain.
            StatusText = $"Cannot browse: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Trimming keeps _currentDirectory in its slash-free form: a normalized "/app/config/" becomes
    /// "app/config", and the breadcrumb becomes "/app/config".
    /// </summary>
    private async Task NavigateToAsync(string directory)
    {
        _currentDirectory = PathFilterMatcher.Normalize(directory).Trim('/');
        BreadcrumbText = "/" + _currentDirectory;

        CancelActiveOperation();
        _activeCts = new CancellationTokenSource();
        await LoadDirectoryAsync(_activeCts.Token);
    }

    public async void NavigateUp()
    {
        // Drops the last segment, so "app/config" becomes "app". With no slash, as in "app" where
        // LastIndexOf gives -1, the result is the root.
        var slash = _currentDirectory.LastIndexOf('/');
        _currentDirectory = slash <= 0 ? string.Empty : _currentDirectory[..slash];
        BreadcrumbText = "/" + _currentDirectory;

        CancelActiveOperation();
        _activeCts = new CancellationTokenSource();
        await LoadDirectoryAsync(_activeCts.Token);
    }

    /// <summary>
    /// Stage the file or directory typed into the manual path box. A path
    /// that resolves to a directory on the server navigates into it;
    /// anything else is staged as a single file.
    /// </summary>
    private async void StagePathFromInput()
    {
        var engine = _getEngine();
        // Ignored while a listing or retrieval runs.
        if (engine is null || IsBusy || IsRetrieving) return;

        var input = (PathInput ?? string.Empty).Trim();
        // A leading slash is removed, so "/app/x.php" and "app/x.php" stage the same path.
        var relative = PathFilterMatcher.Normalize(input.TrimStart('/'));
        if (relative.Length == 0)
        {
            StatusText = "Enter a relative path to stage (e.g. application/config.php).";
            return;
        }

        try
        {
            // Probes, with a 10-second limit, whether the path lists as a directory. Success
            // navigates into it. Any exception, including the timeout, falls through to staging
            // the path as a file.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            _ = await engine.GetTransport()
                .ListDirectoryAsync(relative, includeHidden: false, probeCts.Token);

            await NavigateToAsync(relative);
            PathInput = string.Empty;
            return;
        }
        catch
        {
            // Not a listable directory (most often: a file) — stage as a file below.
        }

        PathInput = string.Empty;
        if (StagePath(relative))
            StatusText = $"Staged {relative}.";
    }

    /// <summary>
    /// Returns false for an empty path or one already staged, so a path is never staged twice. Each
    /// entry gets a callback that removes it from the collection.
    /// </summary>
    public bool StagePath(string relative)
    {
        var normalized = PathFilterMatcher.Normalize(relative).Trim('/');
        if (normalized.Length == 0 || StagedFiles.Any(f => f.RelativePath == normalized))
            return false;

        StagedFiles.Add(new StagedSnagFileViewModel(normalized, item => StagedFiles.Remove(item)));
        return true;
    }

    private async Task RetrieveStagedAsync()
    {
        var engine = _getEngine();
        var project = _getActiveProject();
        if (engine is null || project is null || StagedFiles.Count == 0) return;

        var transport = engine.GetTransport();
        var localRoot = project.LocalRoot;
        // Paths are copied up front because StagedFiles is cleared at the end and can change
        // across the awaits.
        var items = StagedFiles.Select(f => f.RelativePath).ToList();
        var succeeded = 0;
        var failed = 0;

        // A later open, navigation or close cancels this source, which ends the loop at the next
        // check.
        CancelActiveOperation();
        _activeCts = new CancellationTokenSource();
        var cancelToken = _activeCts.Token;

        IsRetrieving = true;
        StatusText = $"Retrieving {items.Count} file(s)…";

        try
        {
            foreach (var relativePath in items)
            {
                if (cancelToken.IsCancellationRequested) break;

                // Staged paths use "/", which is converted to the local separator. For example,
                // "app/config.php" under "C:\site" becomes "C:\site\app\config.php".
                var localPath = Path.Combine(
                    localRoot,
                    relativePath.Replace('/', Path.DirectorySeparatorChar));

                try
                {
                    var dir = Path.GetDirectoryName(localPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    // Bracket the whole fetch + timestamp alignment: the
                    // alignment rewrites the local file to copy the server
                    // LastWriteTime, so the watcher must stay suppressed past
                    // the alignment — otherwise the rewrite is noted as a
                    // "change" and the file is echoed back to the server.
                    engine.SuppressLocalWatch(localPath, TimeSpan.FromSeconds(5));
                    // Per-file timeout: one stalled file must not wedge the
                    // entire sequential retrieve batch. Large directories are
                    // still handled — each file gets its own 2-minute window.
                    using var fileTimeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    // The download stops on either batch cancellation or the file's own timeout.
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                        cancelToken, fileTimeoutCts.Token);
                    await transport.DownloadFileAsync(relativePath, localPath, null, linkedCts.Token)
                        .ConfigureAwait(true);
                    // Suppression is renewed after the download so that the window covers the
                    // alignment, however long the fetch took. The alignment uses only the batch
                    // token, not the per-file timeout.
                    engine.SuppressLocalWatch(localPath, TimeSpan.FromSeconds(10));
                    await TimestampAligner
                        .AlignLocalTimestampAsync(transport, relativePath, localPath, cancelToken)
                        .ConfigureAwait(true);

                    EnsureUiThread(() => _appendStream(
                        new LiveStreamItemViewModel("Snag:" + relativePath, StreamKind.Pull, "rush pulled " + relativePath), false));
                    succeeded++;
                }
                catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
                {
                    // Only batch cancellation stops the loop. A per-file timeout also throws
                    // OperationCanceledException, but it falls to the general catch and counts as
                    // a failure.
                    break;
                }
                catch (Exception ex)
                {
                    // Each failure is written to the stream and reported through _onTransferError,
                    // on the dispatcher's thread.
                    EnsureUiThread(() =>
                    {
                        _appendStream(new LiveStreamItemViewModel(
                            "Snag:" + relativePath, StreamKind.Error,
                            "snag failed: " + relativePath + " — " + ex.Message,
                            null,
                            item => _appendStream(item, false)), true);
                        _onTransferError();
                    });
                    failed++;
                }
            }
        }
        finally
        {
            // Runs after success, failure or cancellation. The stage list is emptied even of files
            // never reached. For example, three files where two succeed and one fails give
            // "Retrieved 2; 1 failed — see Live Stream."
            IsRetrieving = false;
            StagedFiles.Clear();
            StatusText = cancelToken.IsCancellationRequested
                ? $"Retrieval canceled ({succeeded} retrieved)."
                : failed == 0
                    ? $"Retrieved {succeeded} file(s)."
                    : $"Retrieved {succeeded}; {failed} failed — see Live Stream.";
        }
    }

    private static string ToRelativePath(string fullServerPath, string effectiveRemoteRoot, string configuredRemoteRoot)
    {
        return RemotePath.ToRelative(fullServerPath, effectiveRemoteRoot, configuredRemoteRoot);
    }

    /// <summary>
    /// Runs the action inline when already on the dispatcher's thread; otherwise it queues the
    /// action.
    /// </summary>
    private void EnsureUiThread(Action action)
    {
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }
}
