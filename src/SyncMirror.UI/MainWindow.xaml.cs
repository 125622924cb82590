/*
 * Hosts the app's main window. The constructor creates the view model on the UI thread's
 * dispatcher queue and sets the window chrome. It then connects the tray icon and notification
 * service through delegates that read the view model when called, subscribes to view model
 * changes, and starts async initialization. A title-bar close goes through OnWindowClosing and a
 * tray exit through ExitApplication; together they choose between hiding to the tray, asking
 * before aborting transfers, and quitting, after which OnClosed disposes the view model and tray.
 * Property-change handlers reload overlays when they open and refresh the tray, status pill and
 * telemetry line.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;
using SyncMirror.UI.Services;
using SyncMirror.UI.ViewModels;
using WinRT.Interop;

namespace SyncMirror.UI;

public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    /// <summary>
    /// These are assigned during construction by ConfigureWindowChrome and InitializeTrayServices,
    /// which is why they carry null-forgiving initialisers.
    /// </summary>
    private AppWindow _appWindow = null!;
    private TrayIconService _tray = null!;
    private NotificationService _notifications = null!;
    /// <summary>
    /// Set only by ExitApplication. It tells OnWindowClosing to let the close through instead of
    /// hiding the window.
    /// </summary>
    private bool _isClosingToTray;
    // Set just before the silent-abort exit so the close guard doesn't
    // re-prompt on the app's own deliberate teardown.
    private bool _suppressExitGuard;
    // The protocol picked in the setup form's radio group; the Checked
    // handler records it here.
    private ProtocolType _selectedSetupProtocol = ProtocolType.Ftp;
    /// <summary>
    /// Holds DateTimeOffset.Now at the latest LiveStream change. _hasStreamActivity stays false
    /// until the first change, and until then the telemetry line shows "--:--".
    /// </summary>
    private DateTimeOffset _lastStreamActivityUtc;
    private bool _hasStreamActivity;

    public MainWindow()
    {
        ViewModel = new MainViewModel(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        // Must run before Root, AppTitleBar and the other named controls are touched below.
        InitializeComponent();
        Closed += OnClosed;
        // Classic {Binding} expressions in the layout resolve against the view model.
        Root.DataContext = ViewModel;

        // Foreground tracking for the notification service.
        Activated += (_, args) => _isForeground = args.WindowActivationState != WindowActivationState.Deactivated;

        // The chrome runs first so _appWindow is set before any hide to the tray. InitializeAsync
        // starts last and is not awaited; it handles its own failures.
        ConfigureWindowChrome();
        InitializeTrayServices();
        WireViewModel();
        _ = InitializeAsync();
    }

    private void InitializeTrayServices()
    {
        _tray = new TrayIconService(this);

        // Providers and actions are delegates, so the tray reads view model state at the moment it
        // needs it instead of holding copies.
        _tray.ProjectNameProvider = () => ViewModel.ActiveProject?.Name ?? "No Project";
        _tray.SyncActiveProvider = () => ViewModel.IsSyncActive;
        _tray.SyncPausedProvider = () => ViewModel.IsSyncPaused;

        _tray.ShowWindowAction = () => _tray.RestoreWindow();
        _tray.OpenDucksAction = () => ViewModel.OpenDucksCommand.Execute(null);
        _tray.OpenServerSnagAction = () => ViewModel.OpenServerSnagCommand.Execute(null);
        _tray.OpenSettingsAction = () => ViewModel.IsSettingsOverlayOpen = true;
        _tray.ExitAppAction = () => ExitApplication();

        _tray.Pause5Action = () => ViewModel.Pause5Command.Execute(null);
        _tray.Pause15Action = () => ViewModel.Pause15Command.Execute(null);
        _tray.PauseIndefiniteAction = () => ViewModel.PauseIndefiniteCommand.Execute(null);
        _tray.ResumeAction = () => ViewModel.ResumeSyncCommand.Execute(null);

        // Each delegate treats missing settings as false and a missing project as a default name.
        _notifications = new NotificationService(
            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread(),
            () => ViewModel.Settings?.ShowWindowsErrorNotifications ?? false,
            () => ViewModel.ActiveProject?.Name ?? "Sync Mirror",
            () => ViewModel.Settings?.PlayTripwireSound ?? false,
            IsWindowInForeground);
        // Forwards the view model's alert events; the ?. skips them when the service field is
        // null.
        ViewModel.ErrorTripwireAlertRequested += (_, e) => _notifications?.ShowErrorTripwireAlert(e.ErrorCount);
        ViewModel.TripwireAlertRequested += (_, e) => _notifications?.ShowTripwireAlert(e.Threshold, e.DetectedCount);
        ViewModel.ConnectionLostAlertRequested += (_, e) => _notifications?.ShowConnectionLostAlert(e.ProjectName);

        // Shows the icon and sets its tip and icon state immediately, before any view model change
        // arrives.
        _tray.Show();
        UpdateTrayState();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread after initialization.
            await ViewModel.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed first init must not kill the window. Surface it and
            // record it in a startup log.
            var details = ex.ToString();
            Console.Error.WriteLine("Sync Mirror failed to initialize: " + details);
            try
            {
                // CreateDirectory does nothing when the folder exists. Each failure appends one
                // timestamped line holding the full exception text.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DraneRen Tools", "SyncMirror");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "startup-errors.log"),
                    $"[{DateTimeOffset.Now:O}] {details}{Environment.NewLine}");
            }
            catch
            {
                // Best effort — never let diagnostics mask the original error.
            }
        }
    }

    private void ConfigureWindowChrome()
    {
        var appWindow = AppWindow;
        _appWindow = appWindow;

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
        {
            appWindow.SetIcon(iconPath);
        }

        // The window has a fixed 440 × 660 size, since resizing and maximizing are turned off.
        appWindow.Resize(new SizeInt32(440, 660));
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsResizable = false;
        }

        // Content draws under the title bar, and AppTitleBar becomes the drag region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        var titleBar = appWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonHoverBackgroundColor = FromArgb(255, 0x33, 0x33, 0x33);
        titleBar.ButtonPressedBackgroundColor = FromArgb(255, 0x2A, 0x2A, 0x2A);
        titleBar.ButtonForegroundColor = FromArgb(255, 0xED, 0xED, 0xED);

        appWindow.Closing += OnWindowClosing;
    }

    /// <summary>
    /// Traces: with close-to-tray on, abortExit is false, so the window hides whether or not
    /// transfers run. With it off and transfers running, the close is cancelled and the prompt is
    /// shown. With the suppress flag set, neither branch runs and the window closes.
    /// </summary>
    private void OnWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Only a user's close (title-bar X, Alt+F4) raises Closing; Window.Close() does not, so the
        // tray's exit action runs the same transfer check in ExitApplication. Exiting here means
        // the close guard is suppressed or close-to-tray is off. In either case, running transfers
        // stop the close and bring up a confirmation instead.
        var abortExit = _suppressExitGuard || _isClosingToTray
                        || ViewModel.Settings?.CloseToTray != true;
        // The !_suppressExitGuard test lets a close that arrives after "Abort & Exit" go through
        // without showing the prompt a second time.
        if (abortExit && ViewModel.HasActiveTransfers && !_suppressExitGuard)
        {
            args.Cancel = true;
            _ = PromptAbortExitAsync();
            return;
        }

        // Close to tray instead of quitting (only when enabled).
        if (ViewModel.Settings?.CloseToTray == true && !_isClosingToTray && !_suppressExitGuard)
        {
            args.Cancel = true;
            HideWindowToTray();
        }
    }

    private async Task PromptAbortExitAsync()
    {
        // A ContentDialog needs the XamlRoot of the tree it appears in. Close is the default
        // button, so pressing Enter cancels.
        var confirmDialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Active Transfers in Progress",
            Content = "Files are currently uploading. Exiting now will abort active transfers.",
            PrimaryButtonText = "Abort & Exit",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        var result = await confirmDialog.ShowAsync();
        // Any result other than the primary button leaves the window open and changes nothing.
        if (result == ContentDialogResult.Primary)
        {
            // The flag is set before the teardown, so a user's close arriving meanwhile does not
            // hit the transfer check once more (Close() itself does not raise Closing).
            _suppressExitGuard = true;
            // Transfers are shut down before Close, so the disposal in OnClosed comes after them.
            await ViewModel.ShutdownForExitAsync();
            Close();
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Runs once the window has really closed. Clearing the tray field afterwards makes
        // UpdateTrayState skip it.
        ViewModel.Dispose();
        NotificationService.Unregister();
        _tray?.Dispose();
        _tray = null!;
    }

    private void HideWindowToTray()
    {
        // The tray icon is shown before the window hides, so the app stays reachable.
        _tray?.Show();
        _appWindow?.Hide();
    }

    private void RestoreWindowFromTray()
    {
        _tray?.RestoreWindow();
    }

    private void ExitApplication()
    {
        // Close() does not raise AppWindow.Closing, so the abort-exit guard runs here, with the
        // window shown so its dialog can be seen.
        if (ViewModel.HasActiveTransfers)
        {
            // The window is restored first so the dialog can be seen.
            RestoreWindowFromTray();
            _ = PromptAbortExitAsync();
            return;
        }

        // Read by OnWindowClosing: a close from here on quits instead of hiding to the tray.
        _isClosingToTray = true;
        Close();
    }

    /// <summary>
    /// Starts true and is updated by the Activated handler set in the constructor. The notification
    /// service reads it through IsWindowInForeground.
    /// </summary>
    private bool _isForeground = true;

    private bool IsWindowInForeground() => _isForeground;

    private void WireViewModel()
    {
        ViewModel.MinimizeRequested += (_, _) => HideWindowToTray();

        ViewModel.PropertyChanged += (_, e) =>
        {
            // Overlays reload only when their flag turns true, so each opening starts from current
            // state and edits made while open are not overwritten.
            if (e.PropertyName == nameof(MainViewModel.IsSetupOverlayOpen) && ViewModel.IsSetupOverlayOpen)
            {
                ResetSetupForm();
            }
            if (e.PropertyName == nameof(MainViewModel.IsSettingsOverlayOpen) && ViewModel.IsSettingsOverlayOpen)
            {
                InitializeSettingsOverlay();
            }
            if (e.PropertyName == nameof(MainViewModel.IsProjectConfigOverlayOpen) && ViewModel.IsProjectConfigOverlayOpen)
            {
                InitializeProjectConfigOverlay();
            }
            // Each change of SyncStateVersion replays the fade on the sync state text.
            if (e.PropertyName == nameof(MainViewModel.SyncStateVersion))
            {
                RunStateCrossfade();
            }
        };

        // Tray tip + icon and the status pill mirror the connection state.
        ViewModel.PropertyChanged += (_, e) =>
        {
            // Any of these changes updates the tray tip and icon.
            if (e.PropertyName is nameof(MainViewModel.ConnectionStatusText)
                or nameof(MainViewModel.SyncStateButtonText)
                or nameof(MainViewModel.ActiveProject)
                or nameof(MainViewModel.IsSyncActive)
                or nameof(MainViewModel.IsSyncPaused))
            {
                UpdateTrayState();
            }

            // These changes recompute the status pill.
            if (e.PropertyName is nameof(MainViewModel.IsSyncActive)
                or nameof(MainViewModel.IsSyncPaused)
                or nameof(MainViewModel.ConnectionStatusText)
                or nameof(MainViewModel.SyncStateVersion))
            {
                RefreshStatusPill();
            }
        };

        ViewModel.LiveStream.CollectionChanged += (_, _) =>
        {
            // The time is recorded on every change, and the refresh is queued on the dispatcher
            // instead of running inside the collection event.
            _hasStreamActivity = true;
            _lastStreamActivityUtc = DateTimeOffset.Now;
            DispatcherQueue.TryEnqueue(RefreshTelemetryLines);
        };

        // An initial refresh shows a pill state and telemetry line before any change arrives.
        RefreshStatusPill();
        RefreshTelemetryLines();
    }

    private SyncState MapToSyncState()
    {
        if (ViewModel.IsSyncActive)
        {
            return SyncState.Connected;
        }

        var status = ViewModel.ConnectionStatusText ?? string.Empty;
        // When sync is not active, any status text containing "connect" in any case, such as
        // "Reconnecting", gives Retrying. A null status becomes empty and gives Offline.
        if (status.Contains("Reconnect", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Connect", StringComparison.OrdinalIgnoreCase))
        {
            return SyncState.Retrying;
        }

        return SyncState.Offline;
    }

    private void RefreshStatusPill()
    {
        var state = MapToSyncState();
        // The state is computed on the calling thread and applied through the dispatcher queue;
        // without a queue the pill updates directly.
        if (DispatcherQueue is not null)
        {
            DispatcherQueue.TryEnqueue(() => UpdateStatusPill(state));
            return;
        }

        UpdateStatusPill(state);
    }

    /// <summary>
    /// Each state sets the pill background, label colour and label text; any other value gets the
    /// Offline look.
    /// </summary>
    public void UpdateStatusPill(SyncState state)
    {
        switch (state)
        {
            case SyncState.Connected:
                StatusPillContainer.Background = BrushFromHex("#064E3B");
                StatusPillLabel.Foreground = BrushFromHex("#34D399");
                StatusPillLabel.Text = "CONNECTED";
                return;
            case SyncState.Retrying:
                StatusPillContainer.Background = BrushFromHex("#78350F");
                StatusPillLabel.Foreground = BrushFromHex("#FBBF24");
                StatusPillLabel.Text = "RETRYING";
                return;
            case SyncState.Offline:
            default:
                StatusPillContainer.Background = BrushFromHex("#451A1A");
                StatusPillLabel.Foreground = BrushFromHex("#F87171");
                StatusPillLabel.Text = "OFFLINE";
                return;
        }
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        // Expects at least six hex digits after an optional leading '#'. Fewer make Substring
        // throw, extra digits are ignored, and alpha is always 255.
        var digits = hex.TrimStart('#');
        var r = Convert.ToByte(digits.Substring(0, 2), 16);
        var g = Convert.ToByte(digits.Substring(2, 2), 16);
        var b = Convert.ToByte(digits.Substring(4, 2), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }

    private void RefreshTelemetryLines()
    {
        // Does nothing while the telemetry text control is null.
        if (TelemetryActivityText is null)
        {
            return;
        }

        var inFlight = 0;
        // For example, two items with visible progress and a last change at 14:05 local time give
        // "Watching • 2 In Flight   Last: 14:05".
        foreach (var item in ViewModel.LiveStream)
        {
            if (item.IsProgressVisible)
            {
                inFlight++;
            }
        }

        var last = _hasStreamActivity ? _lastStreamActivityUtc.ToLocalTime().ToString("HH:mm") : "--:--";
        TelemetryActivityText.Text = $"Watching • {inFlight} In Flight   Last: {last}";
    }

    private void UpdateTrayState()
    {
        // The field is null after OnClosed disposes the tray.
        if (_tray is null)
        {
            return;
        }

        var projectName = ViewModel.ActiveProject?.Name ?? "No Project";
        var connectionText = ViewModel.ConnectionStatusText ?? "OFF";
        var syncActive = ViewModel.IsSyncActive;
        var syncPaused = ViewModel.IsSyncPaused;

        _tray.SetTip(projectName, connectionText);
        _tray.SetIcon(syncActive, syncPaused);
    }

    private void RunStateCrossfade()
    {
        // A new storyboard is built on each call. It sets SyncStateText's opacity to 0.35 and
        // animates it back to 1 over 150 ms.
        var doubleAnimation = new DoubleAnimation
        {
            From = 0.35,
            To = 1.0,
            Duration = new Duration(TimeSpan.FromMilliseconds(150)),
        };
        Storyboard.SetTarget(doubleAnimation, SyncStateText);
        Storyboard.SetTargetProperty(doubleAnimation, "Opacity");

        var storyboard = new Storyboard();
        storyboard.Children.Add(doubleAnimation);
        storyboard.Begin();
    }

    private void OnAddCloakPatternClick(object sender, RoutedEventArgs e)
    {
        var pattern = CloakPatternBox?.Text ?? string.Empty;
        // The pattern is passed as typed, even when empty. The box is cleared and the flyout
        // closed either way.
        ViewModel.AddCloakCommand.Execute(pattern);
        if (CloakPatternBox is not null)
        {
            CloakPatternBox.Text = string.Empty;
        }
        (sender as Button)?.Flyout?.Hide();
    }

    private void OnCloakBucketChecked(object sender, RoutedEventArgs e)
    {
        // True only for LocalBucketRadio; any other radio that raises this event selects the other
        // bucket.
        ViewModel.IsLocalCloakBucket = sender == LocalBucketRadio;
    }

    private void OnAddHotListPathClick(object sender, RoutedEventArgs e)
    {
        var path = HotListPathBox?.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank or whitespace path stops here, with its message sent through
            // ShowSetupStatus.
            ShowSetupStatus("Enter a relative path before adding.", true);
            return;
        }

        var interval = ViewModel.ResolveNewHotListInterval();
        // Not awaited, so the box clears and the flyout closes before the add completes.
        _ = ViewModel.AddHotListFileAsync(path.Trim(), interval, CancellationToken.None);
        if (HotListPathBox is not null)
        {
            HotListPathBox.Text = string.Empty;
        }
        (sender as Button)?.Flyout?.Hide();
    }

    private void OnCancelHotListFlyoutClick(object sender, RoutedEventArgs e)
    {
        (sender as Button)?.Flyout?.Hide();
    }

    private void OnServerSnagPathKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            ViewModel.StageSnagPathCommand.Execute(null);
            // Marking the event handled stops Enter from routing further.
            e.Handled = true;
        }
    }

    private void OnSnagEntryClick(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Grid { DataContext: ServerSnagEntryViewModel entry })
        {
            return;
        }

        // Navigation takes priority; StageCommand runs only for entries without a NavigateCommand.
        if (entry.NavigateCommand is not null)
        {
            entry.NavigateCommand.Execute(null);
            return;
        }

        entry.StageCommand?.Execute(null);
    }

    /// <summary>
    /// On hover the first button goes fully opaque. When the pointer leaves, it returns to 0.55 for
    /// pills or 0.4 for ghost buttons.
    /// </summary>
    private void PillReveal(object sender, PointerRoutedEventArgs e) => SetFirstDescendantButtonOpacity(sender, 1.0);

    private void PillConceal(object sender, PointerRoutedEventArgs e) => SetFirstDescendantButtonOpacity(sender, 0.55);

    private void GhostReveal(object sender, PointerRoutedEventArgs e) => SetFirstDescendantButtonOpacity(sender, 1.0);

    private void GhostConceal(object sender, PointerRoutedEventArgs e) => SetFirstDescendantButtonOpacity(sender, 0.4);

    private static void SetFirstDescendantButtonOpacity(object sender, double opacity)
    {
        if (sender is not DependencyObject root)
        {
            return;
        }

        // Only the first Button met in the walk changes, and the root counts if it is itself a
        // Button.
        foreach (var node in Descendants(root))
        {
            if (node is Button button)
            {
                button.Opacity = opacity;
                return;
            }
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // The walk is depth-first with each parent before its children, and it only follows
        // Border.Child, Panel.Children and ContentControl.Content. Elements reachable only through
        // control templates are never visited.
        yield return root;

        if (root is Border { Child: not null } border)
        {
            foreach (var child in Descendants(border.Child))
            {
                yield return child;
            }
        }
        else if (root is Panel panel)
        {
            foreach (var element in panel.Children)
            {
                foreach (var child in Descendants(element))
                {
                    yield return child;
                }
            }
        }
        else if (root is ContentControl { Content: DependencyObject content })
        {
            foreach (var child in Descendants(content))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Shorthand used by the status brushes and the title bar colours.
    /// </summary>
    private static Windows.UI.Color FromArgb(byte a, byte r, byte g, byte b) =>
        Windows.UI.Color.FromArgb(a, r, g, b);
}
