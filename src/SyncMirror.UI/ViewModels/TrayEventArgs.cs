/*
 * Immutable records that carry event data for the tray icon, the error tripwire and
 * connection-loss notifications; being records, they compare by value.
 */
namespace SyncMirror.UI.ViewModels;

// ---------------------------------------------------------------------------
// Tray icon
// ---------------------------------------------------------------------------

public sealed record TrayTipEventArgs(string ProjectName, string SyncState);

/// <summary>
/// Connected and Paused are separate flags, so both states can be reported together.
/// </summary>
public sealed record TrayIconEventArgs(bool Connected, bool Paused);

public sealed record TrayContextMenuEventArgs(
    string ProjectName, bool SyncActive, bool SyncPaused);

// ---------------------------------------------------------------------------
// Error tripwire
// ---------------------------------------------------------------------------

public sealed record ErrorTripwireEventArgs(int ErrorCount);

/// <summary>
/// Carries the threshold next to the detected count, so a handler can show both from one value.
/// </summary>
public sealed record TripwireAlertEventArgs(int Threshold, int DetectedCount);

// ---------------------------------------------------------------------------
// Connection loss
// ---------------------------------------------------------------------------

public sealed record ConnectionLostEventArgs(string ProjectName);
