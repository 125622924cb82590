namespace SyncMirror.UI.ViewModels;

/// <summary>
/// What a Live Stream row reports.
/// </summary>
public enum StreamKind
{
    /// <summary>A file brought from the server to the local folder.</summary>
    Pull,

    /// <summary>A local file sent to the server.</summary>
    Push,

    /// <summary>A remote file or folder removed.</summary>
    Delete,

    /// <summary>A failed transfer.</summary>
    Error,

    /// <summary>A message from the engine.</summary>
    Notice,
}
