/*
 * Drives a dialog that compares a project's local and remote file trees and then copies files to
 * bring them into line. Open cancels any earlier operation, runs a diff through
 * BaselineSyncService on the engine's transport, and fills four observable lists whose counts feed
 * the preview text and the apply button. ApplyBaselineSyncAsync opens its own connection,
 * recomputes the diff, pauses the engine, and runs pull, push and newer-push loops in which each
 * file is isolated, so one failure is posted to the Live Stream and the rest still run. Open,
 * Close and apply share _activeCts: starting one cancels the previous run, and code that resumes
 * after an await compares its token with the current one before writing status. UI state changes
 * go through EnsureUiThread because some transfer continuations run off the dispatcher thread.
 */
using System.Collections.ObjectModel;

namespace SyncMirror.UI.ViewModels;

public sealed class BaselineSyncViewModel : ViewModelBase
{
	/// <summary>
	/// Cap applied separately to each download or upload and to each permission call; timestamp
	/// alignment gets only the run token, without this cap.
	/// </summary>
	private const int PerFileTimeoutSeconds = 30;

	private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
	/// <summary>
	/// Read through a delegate on every call so each scan or apply uses the engine current at that
	/// moment; a null engine or project makes Open and apply return without changing anything.
	/// </summary>
	private readonly Func<Core.Engine.SyncEngine?> _getEngine;
	private readonly Func<Core.Models.ProjectProfile?> _getActiveProject;
	/// <summary>
	/// Turns the project's stored encrypted secret into the password for the apply connection; an
	/// empty result aborts the apply.
	/// </summary>
	private readonly Func<string, string> _decryptSecret;
	/// <summary>
	/// Error items are posted with true, and each item's callback re-posts it with false.
	/// </summary>
	private readonly Action<LiveStreamItemViewModel, bool> _appendStream;
	private readonly Action _onTransferError;
	/// <summary>
	/// Source for the running scan or apply, or null after Close or when nothing has started. Stale
	/// runs compare their captured token with this field to learn whether a newer run has taken
	/// over.
	/// </summary>
	private System.Threading.CancellationTokenSource? _activeCts;
	private bool _isOpen;
	private bool _isScanning;
	private double _progressValue;
	private bool _isProgressIndeterminate;
	private bool _isPreviewExpanded;
	/// <summary>
	/// Reset at the start of each apply so only the first permission failure in a run reaches the
	/// Live Stream.
	/// </summary>
	private bool _chmodWarningIssued;
	private string _headlineText = string.Empty;
	private string _messageText = string.Empty;
	private string _transferDetailText = string.Empty;
	private Core.Models.BaselineMode _selectedMode = Core.Models.BaselineMode.BiDirectional;

	public BaselineSyncViewModel(
		Microsoft.UI.Dispatching.DispatcherQueue dispatcher,
		Func<Core.Engine.SyncEngine?> getEngine,
		Func<Core.Models.ProjectProfile?> getActiveProject,
		Func<string, string> decryptSecret,
		Action<LiveStreamItemViewModel, bool> appendStream,
		Action onTransferError) {
		_dispatcher = dispatcher;
		_getEngine = getEngine;
		_getActiveProject = getActiveProject;
		_decryptSecret = decryptSecret;
		_appendStream = appendStream;
		_onTransferError = onTransferError;

		OpenCommand = new RelayCommand(Open);
		CloseCommand = new RelayCommand(Close);
		TogglePreviewCommand = new RelayCommand(() => IsPreviewExpanded = !IsPreviewExpanded);
		// Errors are caught inside ApplyBaselineSyncAsync, so this lambda does not let them
		// escape.
		ApplyBaselineSyncCommand = new RelayCommand(async () => await ApplyBaselineSyncAsync());

		// Any add, remove or clear in the four lists re-raises the derived preview and apply
		// properties.
		MissingLocalFiles.CollectionChanged += (_, _) => NotifyPreviewChanged();
		MissingRemoteFiles.CollectionChanged += (_, _) => NotifyPreviewChanged();
		NewerLocalFiles.CollectionChanged += (_, _) => NotifyPreviewChanged();
		NewerRemoteFiles.CollectionChanged += (_, _) => NotifyPreviewChanged();
	}

	public ObservableCollection<string> MissingLocalFiles { get; } = [];
	public ObservableCollection<string> MissingRemoteFiles { get; } = [];
	public ObservableCollection<string> NewerLocalFiles { get; } = [];
	public ObservableCollection<string> NewerRemoteFiles { get; } = [];

	public RelayCommand OpenCommand { get; }
	public RelayCommand CloseCommand { get; }
	public RelayCommand TogglePreviewCommand { get; }
	public RelayCommand ApplyBaselineSyncCommand { get; }

	public bool IsOpen {
		get => _isOpen;
		set => SetProperty(ref _isOpen, value);
	}

	public string HeadlineText {
		get => _headlineText;
		private set => SetProperty(ref _headlineText, value);
	}

	public string MessageText
	{
		get => _messageText;
		private set => SetProperty(ref _messageText, value);
	}

	public bool IsScanning {
		get => _isScanning;
		private set {
			// CanApplyBaseline and CancelEnabled are computed from IsScanning, so they are raised
			// only when the value actually changes.
			if (SetProperty(ref _isScanning, value)) {
				OnPropertyChanged(nameof(CanApplyBaseline));
				OnPropertyChanged(nameof(CancelEnabled));
			}
		}
	}

	public double ProgressValue {
		get => _progressValue;
		private set => SetProperty(ref _progressValue, value);
	}

	public bool IsProgressIndeterminate {
		get => _isProgressIndeterminate;
		private set => SetProperty(ref _isProgressIndeterminate, value);
	}

	public string TransferDetailText {
		get => _transferDetailText;
		private set => SetProperty(ref _transferDetailText, value);
	}

	public Core.Models.BaselineMode SelectedMode {
		get => _selectedMode;
		set {
			// The mode changes ActionableTransferCount, so CanApplyBaseline is raised together
			// with the three radio flags.
			if (SetProperty(ref _selectedMode, value)) {
				OnPropertyChanged(nameof(IsPullMissingSelected));
				OnPropertyChanged(nameof(IsPushMissingSelected));
				OnPropertyChanged(nameof(IsBiDirectionalSelected));
				OnPropertyChanged(nameof(CanApplyBaseline));
			}
		}
	}

	/// <summary>
	/// Radio-style flags: a false assignment is ignored, so unchecking one option leaves the mode
	/// to the option being checked.
	/// </summary>
	public bool IsPullMissingSelected { get => SelectedMode == Core.Models.BaselineMode.PullMissing; set { if (value) SelectedMode = Core.Models.BaselineMode.PullMissing; } }
	public bool IsPushMissingSelected { get => SelectedMode == Core.Models.BaselineMode.PushMissing; set { if (value) SelectedMode = Core.Models.BaselineMode.PushMissing; } }
	public bool IsBiDirectionalSelected { get => SelectedMode == Core.Models.BaselineMode.BiDirectional; set { if (value) SelectedMode = Core.Models.BaselineMode.BiDirectional; } }

	public bool IsPreviewExpanded {
		get => _isPreviewExpanded;
		set => SetProperty(ref _isPreviewExpanded, value);
	}

	public bool HasPreview => MissingLocalFiles.Count > 0 || MissingRemoteFiles.Count > 0 || NewerLocalFiles.Count > 0 || NewerRemoteFiles.Count > 0;
	/// <summary>
	/// Counts all four lists whatever the mode, e.g. 2 + 3 + 0 + 1 gives "(6 files)".
	/// </summary>
	public string PreviewButtonText => $"Preview Planned Changes ({MissingLocalFiles.Count + MissingRemoteFiles.Count + NewerLocalFiles.Count + NewerRemoteFiles.Count} files)";

	public bool CanApplyBaseline => !IsScanning && ActionableTransferCount > 0;
	public bool CancelEnabled => !IsScanning;

	/// <summary>
	/// Mirrors the mode flags used by apply. With MissingLocal 2, NewerRemote 1 and MissingRemote
	/// 3, PullMissing gives 3, PushMissing gives 3 and BiDirectional gives 6 plus any NewerLocal.
	/// </summary>
	private int ActionableTransferCount => SelectedMode switch {
		Core.Models.BaselineMode.PullMissing => MissingLocalFiles.Count + NewerRemoteFiles.Count,
		Core.Models.BaselineMode.PushMissing => MissingRemoteFiles.Count,
		_ => MissingLocalFiles.Count + MissingRemoteFiles.Count + NewerLocalFiles.Count + NewerRemoteFiles.Count
	};

	private void NotifyPreviewChanged() {
		OnPropertyChanged(nameof(CanApplyBaseline));
		OnPropertyChanged(nameof(HasPreview));
		OnPropertyChanged(nameof(PreviewButtonText));
	}

	// ------------------------------------------------------------------
	// Open / Close
	// ------------------------------------------------------------------

	public async void Open() {
		// Async void, so every exception after the first await must be handled here; the try block
		// below catches them.
		var engine = _getEngine();
		var project = _getActiveProject();
		if (project is null || engine is null) return;

		// Cancels any running scan or apply so that its late result is dropped instead of
		// overwriting this scan's lists.
		CancelActiveOperation();
		_activeCts = new System.Threading.CancellationTokenSource();
		var cancelToken = _activeCts.Token;

		IsOpen = true;
		HeadlineText = "GET MY DUCKS IN A ROW";
		MessageText = "Scanning local and remote...";
		IsScanning = true;
		IsPreviewExpanded = false;
		// Each open starts in BiDirectional mode, whatever was chosen before.
		SelectedMode = Core.Models.BaselineMode.BiDirectional;

		// Cleared before the scan so the preview shows nothing stale while scanning.
		MissingLocalFiles.Clear();
		MissingRemoteFiles.Clear();
		NewerLocalFiles.Clear();
		NewerRemoteFiles.Clear();

		try {
			var env = CreateTransportEnvironment(project.ServerEnvironment);
			// The scan reuses the engine's transport, which this method does not dispose.
			var diffSvc = new Core.Services.BaselineSyncService(
				engine.GetTransport()!,
				project,
				env,
				project.LocalCloak,
				project.ServerCloak);

			// ConfigureAwait(true) resumes on the UI thread, so the observable collections below
			// are modified directly.
			var diff = await diffSvc.ComputeDiffAsync().ConfigureAwait(true);
			// Close or a newer Open cancels this token. The scan result is then dropped so it
			// cannot overwrite the lists of a later scan, and finally clears IsScanning only when
			// no newer scan or apply has taken over.
			if (cancelToken.IsCancellationRequested) return;

			MissingLocalFiles.Clear();
			foreach (var f in diff.MissingLocal) MissingLocalFiles.Add(f);

			MissingRemoteFiles.Clear();
			foreach (var f in diff.MissingRemote) MissingRemoteFiles.Add(f);

			NewerLocalFiles.Clear();
			foreach (var f in diff.NewerLocal) NewerLocalFiles.Add(f);

			NewerRemoteFiles.Clear();
			foreach (var f in diff.NewerRemote) NewerRemoteFiles.Add(f);

			// MissingRemote holds local-only files (to push) and MissingLocal holds remote-only
			// files (to pull).
			MessageText = $"Local: {diff.MissingRemote.Count} files to push  •  Remote: {diff.MissingLocal.Count} files to pull  •  Newer local: {diff.NewerLocal.Count}  •  Newer remote: {diff.NewerRemote.Count}";
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) {
			// The lists stay as cleared above, so the apply button remains disabled after a failed
			// scan.
			MessageText = $"Scan failed: {ex.Message}";
		}
		finally {
			// Not cancelled clears the flag. Cancelled by Close leaves _activeCts null and also
			// clears it. Cancelled by a newer scan or apply leaves the flag to that run.
			if (!cancelToken.IsCancellationRequested || _activeCts is null) IsScanning = false;
		}
	}

	/// <summary>
	/// A running apply stops at its next per-file token check, and an in-flight transfer stops
	/// through its linked token.
	/// </summary>
	public void Close() {
		CancelActiveOperation();
		IsOpen = false;
	}

	/// <summary>
	/// Cancel and Dispose errors are swallowed, and the field is nulled in every case so the next
	/// run always starts fresh.
	/// </summary>
	private void CancelActiveOperation() {
		try {
			_activeCts?.Cancel();
			_activeCts?.Dispose();
		}
		catch { }
		finally {
			_activeCts = null;
		}
	}

	// ------------------------------------------------------------------
	// Apply
	// ------------------------------------------------------------------

	public async Task ApplyBaselineSyncAsync() {
		var engine = _getEngine();
		var project = _getActiveProject();
		if (project is null || engine is null) return;

		// A scan still pending from Open sees the new _activeCts in its finally and leaves
		// IsScanning to this run.
		CancelActiveOperation();
		_activeCts = new System.Threading.CancellationTokenSource();
		var cancelToken = _activeCts.Token;

		IsScanning = true;
		IsProgressIndeterminate = true;
		ProgressValue = 0;
		TransferDetailText = string.Empty;
		MessageText = "Applying baseline sync...";

		var localRoot = project.LocalRoot;
		// The mode is captured once, so changing the selection mid-run has no effect on this run.
		var selectedMode = SelectedMode;
		// For example, PushMissing gives pull false, push true and pushNewer false; only
		// BiDirectional enables all three.
		var pullMissing = selectedMode is Core.Models.BaselineMode.PullMissing or Core.Models.BaselineMode.BiDirectional;
		var pushMissing = selectedMode is Core.Models.BaselineMode.PushMissing or Core.Models.BaselineMode.BiDirectional;
		var pushNewer = selectedMode is Core.Models.BaselineMode.BiDirectional;

		try {
			var env = CreateTransportEnvironment(project.ServerEnvironment);
			var encrypted = project.Connection.EncryptedSecret;
			// An empty stored secret or an empty decryption result both throw into the outer
			// catch, which shows "Sync failed: ...".
			if (string.IsNullOrEmpty(encrypted)) {
				throw new InvalidOperationException("Cannot decrypt the connection secret for this project.");
			}
			var decrypted = _decryptSecret(encrypted);
			if (string.IsNullOrEmpty(decrypted)) {
				throw new InvalidOperationException("Cannot decrypt the connection secret for this project.");
			}

			// Apply uses its own connection built from the project settings, separate from the
			// engine's transport, and disposes it in the finally below.
			var transport = Core.Transport.RemoteTransportFactory.Create(project.Connection);
			try {
				var profile = new Core.Transport.ConnectionProfile(
					project.Connection.Protocol,
					project.Connection.Host,
					project.Connection.Port,
					project.Connection.Username,
					decrypted,
					project.RemoteRoot);
				// A failed connect with no error message falls back to a generic one.
				var connResult = await transport.ConnectAsync(profile, cancelToken).ConfigureAwait(true);
				if (!connResult.IsSuccess) {
					throw new InvalidOperationException(connResult.ErrorMessage ?? "Cannot connect to the remote host.");
				}
				Core.Transport.PermissionPolicy.SyncTransportPermissions(transport, project);

				var diffSvc = new Core.Services.BaselineSyncService(
					transport,
					project,
					env,
					project.LocalCloak,
					project.ServerCloak);

				// The diff is recomputed on the fresh connection instead of reusing the preview
				// lists, so transfers act on the current state.
				var diff = await diffSvc.ComputeDiffAsync().ConfigureAwait(true);
				if (cancelToken.IsCancellationRequested) return;

				// Distinct pulls a path only once when it is in both lists: ["a","b"] plus
				// ["b","c"] gives a, b, c.
				var pullFiles = pullMissing
					? diff.MissingLocal.Concat(diff.NewerRemote).Distinct().ToList()
					: [];
				var pushFiles = pushMissing ? diff.MissingRemote : new List<string>();
				var newerFiles = pushNewer ? diff.NewerLocal : new List<string>();
				var totalCount = pullFiles.Count + pushFiles.Count + newerFiles.Count;
				// With nothing to transfer the bar stays indeterminate and the loops are skipped;
				// the final step then sets progress to 100.
				IsProgressIndeterminate = totalCount == 0;
				ProgressValue = 0;

				_chmodWarningIssued = false;

				// Pause the engine so watcher events generated by our own
				// transfers don't trigger a cascade of evaluations after
				// baseline sync completes.
				engine.Pause(TimeSpan.FromMinutes(10));
				// Progress<T> captures the UI synchronization context here, and EnsureUiThread
				// also covers callbacks that arrive on another thread.
				var progress = new Progress<Core.Transport.TransferProgress>(p => EnsureUiThread(() => {
					TransferDetailText = BuildTransferDetailText(p);
				}));
				try {
					await ExecuteTransferLoopAsync(
						transport, project, localRoot,
						pullFiles, pushFiles, newerFiles,
						totalCount, progress, cancelToken).ConfigureAwait(true);
				}
				finally {
					// Drop queued evaluations with the pause still in place,
					// then resume the engine.
					engine.DiscardPendingEvaluations();
					engine.Pause(TimeSpan.Zero);
					engine.ResumeNow();
				}

				// The indeterminate state is cleared whether the run finished or was cancelled.
				EnsureUiThread(() => { IsProgressIndeterminate = false; });
				if (!cancelToken.IsCancellationRequested) {
					// On success the final message stays visible for about one second, then the
					// dialog closes. A cancel during the delay only shortens it, because the
					// exception is swallowed.
					using var delayCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(1));
					using var linkedDelay = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancelToken, delayCts.Token);
					try { await Task.Delay(1000, linkedDelay.Token).ConfigureAwait(true); } catch (OperationCanceledException) { }
					EnsureUiThread(() => {
						IsOpen = false;
						IsScanning = false;
					});
				}
				// Closed mid-run with nothing newer started: the run no longer counts as active.
				else if (_activeCts is null) {
					EnsureUiThread(() => { IsScanning = false; });
				}
			}
			finally {
				// Runs whether transfers succeed, fail or are cancelled.
				if (transport is not null) await transport.DisposeAsync();
			}
		}
		catch (OperationCanceledException) {
			// A newer scan or apply that cancelled this run owns the status now.
			if (_activeCts is not null && _activeCts.Token != cancelToken) return;
			// Reached when a cancel surfaces as an exception, for example during ConnectAsync.
			EnsureUiThread(() => {
				MessageText = "Baseline sync canceled.";
				IsProgressIndeterminate = false;
				IsScanning = false;
			});
		}
		catch (Exception ex) {
			// Covers secret, connection and diff failures; per-file errors never reach this point
			// because RunIsolatedTransferAsync catches them.
			EnsureUiThread(() => {
				MessageText = $"Sync failed: {ex.Message}";
				IsProgressIndeterminate = false;
				IsScanning = false;
			});
		}
	}

	private async Task ExecuteTransferLoopAsync(
		Core.Transport.IRemoteTransport transport,
		Core.Models.ProjectProfile project,
		string localRoot,
		List<string> pullFiles, List<string> pushFiles, List<string> newerFiles,
		int totalCount,
		IProgress<Core.Transport.TransferProgress> progress,
		System.Threading.CancellationToken ct) {

		// current counts attempted files across all three phases so the bar moves continuously;
		// failedCount counts transfers that returned false.
		var current = 0;
		var failedCount = 0;
		// May be null; the null-conditional calls below then skip watch suppression.
		var engine = _getEngine();

		// Pull missing files
		if (pullFiles.Count > 0) {
			foreach (var file in pullFiles) {
				// Checked before each file: break ends this phase, and each later phase breaks on
				// its own first check.
				if (ct.IsCancellationRequested) break;
				EnsureUiThread(() => {
					MessageText = $"Pulling {file}...";
					// Progress is set before the transfer, e.g. the 3rd of 8 files has current 2,
					// giving 25%.
					ProgressValue = totalCount == 0 ? 0 : (double)current / totalCount * 100.0;
				});

				if (!await RunIsolatedTransferAsync(async () => {
					// A path that resolves outside the root throws here, and the failure is
					// recorded as one failed file.
					var localPath = ResolvePathUnderRoot(localRoot, file);
					var local = Path.GetDirectoryName(localPath);
					if (!string.IsNullOrEmpty(local)) Directory.CreateDirectory(local);

					// Called again after timestamp alignment, so the suppression window covers
					// both the download write and the timestamp change.
					engine?.SuppressLocalWatch(localPath, TimeSpan.FromSeconds(15));

					// Per-file cap so a single stalled transfer can't freeze the
					// loop for the remainder of the session.
					using var fileCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(PerFileTimeoutSeconds));
					using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, fileCts.Token);
					await transport.DownloadFileAsync(file, localPath, progress, linked.Token).ConfigureAwait(false);
					await Core.Transport.TimestampAligner.AlignLocalTimestampAsync(transport, file, localPath, ct).ConfigureAwait(false);
					engine?.SuppressLocalWatch(localPath, TimeSpan.FromSeconds(15));
				}, file, "pull").ConfigureAwait(true)) {
					failedCount++;
				}

				// Incremented on failure too, so progress reflects attempts, not successes.
				current++;
			}
		}

		// Push missing files to remote
		if (pushFiles.Count > 0) {
			foreach (var file in pushFiles) {
				if (ct.IsCancellationRequested) break;
				EnsureUiThread(() => {
					MessageText = $"Pushing {file}...";
					ProgressValue = totalCount == 0 ? 0 : (double)current / totalCount * 100.0;
				});

				var localPath = Path.Combine(localRoot, file.Replace('/', Path.DirectorySeparatorChar));
				if (!await RunIsolatedTransferAsync(async () => {
					using var fileCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(PerFileTimeoutSeconds));
					using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, fileCts.Token);
					await transport.UploadFileAsync(localPath, file, progress, linked.Token).ConfigureAwait(false);
					// ApplyPermissionsAsync swallows its own errors, so a permission failure never
					// marks the upload as failed.
					await ApplyPermissionsAsync(transport, project, file, ct).ConfigureAwait(false);
					await Core.Transport.TimestampAligner.AlignLocalTimestampAsync(transport, file, localPath, ct).ConfigureAwait(false);
				}, file, "push").ConfigureAwait(true)) {
					failedCount++;
				}

				current++;
			}
		}

		// Push newer local files to remote
		if (newerFiles.Count > 0) {
			foreach (var file in newerFiles) {
				if (ct.IsCancellationRequested) break;
				EnsureUiThread(() => {
					MessageText = $"Pushing newer {file}...";
					ProgressValue = totalCount == 0 ? 0 : (double)current / totalCount * 100.0;
				});

				// Same steps as the push-missing phase; the "newer" verb keeps the Live Stream ids
				// apart from the push ones.
				var localPath = Path.Combine(localRoot, file.Replace('/', Path.DirectorySeparatorChar));
				if (!await RunIsolatedTransferAsync(async () => {
					using var fileCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(PerFileTimeoutSeconds));
					using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, fileCts.Token);
					await transport.UploadFileAsync(localPath, file, progress, linked.Token).ConfigureAwait(false);
					await ApplyPermissionsAsync(transport, project, file, ct).ConfigureAwait(false);
					await Core.Transport.TimestampAligner.AlignLocalTimestampAsync(transport, file, localPath, ct).ConfigureAwait(false);
				}, file, "newer").ConfigureAwait(true)) {
					failedCount++;
				}

				current++;
			}
		}

		// A run cancelled by Close or a newer Open posts no result over the newer status.
		if (ct.IsCancellationRequested) return;

		EnsureUiThread(() => {
			// Set to 100 even when some transfers failed; the message carries the failure count.
			ProgressValue = 100.0;
			MessageText = failedCount == 0
				? "Baseline sync applied successfully."
				: $"Baseline sync completed — {failedCount} failed transfer(s) reported in the Live Stream.";
		});
	}

	private async Task ApplyPermissionsAsync(
		Core.Transport.IRemoteTransport transport,
		Core.Models.ProjectProfile project,
		string file,
		System.Threading.CancellationToken ct) {
		try {
			// The permission call gets its own cap, linked with the run token.
			using var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(PerFileTimeoutSeconds));
			using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
			await Core.Transport.PermissionPolicy.ApplyPostUploadAsync(transport, project, file, linked.Token).ConfigureAwait(false);
		}
		catch (Exception ex) {
			// Only the first permission failure per run is posted; later ones are dropped
			// silently.
			if (_chmodWarningIssued) return;
			_chmodWarningIssued = true;
			EnsureUiThread(() => {
				_appendStream(new LiveStreamItemViewModel(
					$"baseline:chmod:{file}",
					StreamKind.Error,
					$"Permission bits not applied to '{file}' — {ex.Message}",
					null,
					item => _appendStream(item, false),
					null,
					null), true);
				// Called once for each item that is posted, not for failures that are dropped.
				_onTransferError();
			});
		}
	}

	/// <summary>
	/// Runs one file's transfer as an isolated unit: a failure (timeout, connection
	/// drop, IO error) is logged to the Live Stream and the loop continues with the
	/// next file instead of aborting the entire baseline sync.
	/// </summary>
	private async Task<bool> RunIsolatedTransferAsync(System.Func<Task> transferAsync, string file, string verb) {
		// Every exception is caught, including OperationCanceledException, so a per-file timeout
		// or a run cancel counts as a failed file; the caller then checks the run token.
		try {
			await transferAsync().ConfigureAwait(false);
			return true;
		}
		catch (Exception ex) {
			EnsureUiThread(() => {
				// Item id has the form "baseline:{verb}:{file}", e.g. "baseline:pull:docs/a.txt".
				_appendStream(new LiveStreamItemViewModel(
					$"baseline:{verb}:{file}",
					StreamKind.Error,
					$"Failed: {file} — {ex.Message}",
					null,
					item => _appendStream(item, false),
					null,
					null), true);
				_onTransferError();
			});
			return false;
		}
	}

	/// <summary>
	/// An empty root means the current directory. With root C:\proj, "../x" resolves to C:\x, which
	/// lacks the C:\proj\ prefix and throws. The appended separator stops C:\proj2 from matching
	/// C:\proj, and the comparison ignores case.
	/// </summary>
	private static string ResolvePathUnderRoot(string localRoot, string relativePath) {
		var rootFull = Path.GetFullPath(string.IsNullOrEmpty(localRoot) ? "." : localRoot);
		var fullPath = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
		var rootWithSep = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
		if (!fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)) {
			throw new InvalidOperationException($"Path '{relativePath}' resolves outside the local root.");
		}
		return fullPath;
	}

	private static Core.Transport.ServerEnvironment CreateTransportEnvironment(Core.Models.ServerEnvironmentSettings s) {
		// The separator follows the server OS; the permission defaults 0644 and 0755 apply when
		// the settings leave them null.
		var sep = s.Os == Core.Transport.ServerOsType.Windows ? '\\' : '/';
		return new Core.Transport.ServerEnvironment(
			s.Os,
			TimeSpan.FromSeconds(s.TimeOffsetSeconds),
			sep,
			s.DefaultFilePermissions ?? "0644",
			s.DefaultDirPermissions ?? "0755");
	}

	private static string BuildTransferDetailText(Core.Transport.TransferProgress progress) {
		// With a known total the text reads "sent / total", otherwise just the bytes sent; a path,
		// when present, is appended after " - ".
		var sizeText = progress.TotalBytes > 0
			? LiveStreamItemViewModel.FormatBytes(progress.BytesTransferred) + " / " + LiveStreamItemViewModel.FormatBytes(progress.TotalBytes)
			: LiveStreamItemViewModel.FormatBytes(progress.BytesTransferred);
		var fileText = string.IsNullOrWhiteSpace(progress.RelativePath) ? string.Empty : " - " + progress.RelativePath;
		return sizeText + fileText;
	}

	private void EnsureUiThread(Action action) {
		// Runs inline on the UI thread, otherwise queues the action, which then runs after the
		// caller has continued.
		if (_dispatcher.HasThreadAccess) action();
		else _dispatcher.TryEnqueue(() => action());
	}
}
