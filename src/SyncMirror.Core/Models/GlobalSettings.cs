using System.Text.Json.Serialization;

namespace SyncMirror.Core.Models;

/// <summary>
/// Global application settings that apply across all projects.
/// </summary>
public sealed class GlobalSettings
{
    /// <summary>
    /// Whether the app should launch on system startup.
    /// </summary>
    [JsonPropertyName("launchOnStartup")]
    public bool LaunchOnStartup { get; set; } = true;

    /// <summary>
    /// Whether closing the window minimizes to tray instead of exit.
    /// </summary>
    [JsonPropertyName("closeToTray")]
    public bool CloseToTray { get; set; } = true;

    /// <summary>
    /// Whether the Explorer right-click context menu is registered.
    /// </summary>
    [JsonPropertyName("explorerContextMenuEnabled")]
    public bool ExplorerContextMenuEnabled { get; set; } = true;

    /// <summary>
    /// Debounce window in milliseconds for file save events.
    /// </summary>
    [JsonPropertyName("saveDebounceMs")]
    public int SaveDebounceMs { get; set; } = 500;

    /// <summary>
    /// Default polling interval in seconds for Hot List items.
    /// </summary>
    [JsonPropertyName("hotListDefaultIntervalSeconds")]
    public int HotListDefaultIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Local deletion count threshold that triggers a mass-deletion confirmation dialog.
    /// </summary>
    [JsonPropertyName("massDeletionThreshold")]
    public int MassDeletionThreshold { get; set; } = 3;

    /// <summary>
    /// Determines how event logging is handled.
    /// </summary>
    [JsonPropertyName("eventRetentionMode")]
    public EventRetentionMode EventRetentionMode { get; set; }

    /// <summary>
    /// Whether Hot List Picture-in-Picture preview is enabled.
    /// </summary>
    [JsonPropertyName("hotListPipEnabled")]
    public bool HotListPipEnabled { get; set; } = true;

    /// <summary>
    /// Whether to play the built-in alert sound on Tripwire CriticalError.
    /// </summary>
    [JsonPropertyName("playTripwireSound")]
    public bool PlayTripwireSound { get; set; }

    /// <summary>
    /// Whether to show native Windows error notifications (balloon/toast) for
    /// Tripwire CriticalError events.
    /// </summary>
    [JsonPropertyName("showWindowsErrorNotifications")]
    public bool ShowWindowsErrorNotifications { get; set; } = true;
}
