namespace SyncMirror.Core.Engine;

/// <summary>
/// State machine transition enumerator following execution unit status.
/// </summary>
public enum EngineState
{
    /// <summary>No directory assigned or disconnected.</summary>
    Disconnected,

    /// <summary>Active transport setup or authentication in progress.</summary>
    Connecting,

    /// <summary>Awaiting change events in the watched scope.</summary>
    IdleWatching,

    /// <summary>Transferring queued file action(s) to remote root.</summary>
    Transferring,

    /// <summary>Syncing suspended manually by user.</summary>
    PausedUser,

    /// <summary>Destructive threshold crossed, waiting for safety banner confirmation.</summary>
    TripwireTripped,

    /// <summary>Network transmission link failed; awaiting auto-reconnect loop attempt.</summary>
    ReconnectingBackoff,

    /// <summary>Mapped remote path does not exist on this server.</summary>
    DirectoryUnavailable,
}
