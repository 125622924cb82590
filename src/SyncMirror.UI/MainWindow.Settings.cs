/*
 * Copies the global settings from the view model into the settings overlay's toggles and combo
 * boxes when it opens, and copies them back and saves them when Done is pressed. Combo boxes hold
 * positions, not values, so each lookup array below turns a position into a stored number and must
 * list its values in the same order as the items of its box. Closing without Done leaves the
 * settings as they were, and the next opening reloads the controls from them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyncMirror.Core.Models;
using SyncMirror.Core.Services;
using SyncMirror.Core.Transport;
using SyncMirror.UI.Services;
using SyncMirror.UI.ViewModels;

namespace SyncMirror.UI;

public sealed partial class MainWindow
{
    /// <summary>
    /// IndexOfOrDefault reads these arrays when the overlay loads and PickOption reads them on
    /// save.
    /// </summary>
    private static readonly int[] SaveDebounceOptions = { 250, 500, 1000 };
    private static readonly int[] HotListIntervalOptions = { 15, 30, 60, 300, 0 };
    private static readonly int[] TripwireOptions = { 1, 3, 5, 10 };

    private void InitializeSettingsOverlay()
    {
        var settings = ViewModel.Settings;
        // Reads the actual startup registration first, so the toggle shows what StartupService
        // reports rather than the last saved flag.
        settings.LaunchOnStartup = StartupService.IsEnabled();

        SettingsLaunchOnStartup.IsOn = settings.LaunchOnStartup;
        SettingsContextMenu.IsOn = settings.ExplorerContextMenuEnabled;
        SettingsErrorNotifications.IsOn = settings.ShowWindowsErrorNotifications;
        SettingsCloseBehaviorBox.SelectedIndex = settings.CloseToTray ? 0 : 1;
        // A stored value that is not in the array selects the fallback position. For example, a
        // stored debounce of 750 selects index 1, so pressing Done saves 500.
        SettingsDebounceBox.SelectedIndex = IndexOfOrDefault(SaveDebounceOptions, settings.SaveDebounceMs, 1);
        SettingsIntervalBox.SelectedIndex = IndexOfOrDefault(HotListIntervalOptions, settings.HotListDefaultIntervalSeconds, 2);
        SettingsTripwireBox.SelectedIndex = IndexOfOrDefault(TripwireOptions, settings.MassDeletionThreshold, 1);
        SettingsTripwireSound.IsOn = settings.PlayTripwireSound;
        SettingsRetentionBox.SelectedIndex = settings.EventRetentionMode == EventRetentionMode.TenMinuteAutoTrim ? 1 : 0;
        SettingsIndicatorBox.SelectedIndex = settings.HotListPipEnabled ? 0 : 1;
    }

    /// <summary>Position of a value in a lookup array, or the fallback when it isn't listed.</summary>
    private static int IndexOfOrDefault(int[] options, int value, int fallback)
    {
        var index = Array.IndexOf(options, value);
        return index < 0 ? fallback : index;
    }

    private async void OnSettingsDoneClick(object sender, RoutedEventArgs e)
    {
        var settings = ViewModel.Settings;
        settings.LaunchOnStartup = SettingsLaunchOnStartup.IsOn;
        settings.ExplorerContextMenuEnabled = SettingsContextMenu.IsOn;
        settings.ShowWindowsErrorNotifications = SettingsErrorNotifications.IsOn;
        // Applies the startup registration at once, before the settings save below is awaited.
        StartupService.SetEnabled(settings.LaunchOnStartup);
        settings.CloseToTray = SettingsCloseBehaviorBox.SelectedIndex == 0;
        // The fallbacks 500, 60 and 3 are the values at load-time fallback positions 1, 2 and 1,
        // so a box with nothing selected saves what it would have shown.
        settings.SaveDebounceMs = PickOption(SaveDebounceOptions, SettingsDebounceBox.SelectedIndex, 500);
        settings.HotListDefaultIntervalSeconds = PickOption(HotListIntervalOptions, SettingsIntervalBox.SelectedIndex, 60);
        settings.MassDeletionThreshold = PickOption(TripwireOptions, SettingsTripwireBox.SelectedIndex, 3);
        settings.PlayTripwireSound = SettingsTripwireSound.IsOn;
        settings.EventRetentionMode = SettingsRetentionBox.SelectedIndex == 1
            ? EventRetentionMode.TenMinuteAutoTrim
            : EventRetentionMode.AsymmetricFifo;
        settings.HotListPipEnabled = SettingsIndicatorBox.SelectedIndex == 0;

        // The overlay closes only after the save has completed.
        await ViewModel.SaveGlobalSettingsAsync();
        ViewModel.IsSettingsOverlayOpen = false;
    }

    private void OnCloseSettingsClick(object sender, RoutedEventArgs e)
    {
        ViewModel.IsSettingsOverlayOpen = false;
    }
}
