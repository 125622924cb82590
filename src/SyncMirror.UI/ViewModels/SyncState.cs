namespace SyncMirror.UI.ViewModels;

/// <summary>
/// The status pill's three states.
/// </summary>
public enum SyncState
{
    Connected,
    Retrying,
    Offline,
}
