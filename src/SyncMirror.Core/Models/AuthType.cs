namespace SyncMirror.Core.Models;

/// <summary>
/// Authentication strategy for SFTP profiles.
/// </summary>
public enum AuthType
{
    /// <summary>Password-based authentication. Used for all FTP profiles.</summary>
    Password,

    /// <summary>Key-file authentication with optional passphrase. SFTP only.</summary>
    PrivateKey,
}

/// <summary>
/// Controls how the engine seeds its per-item state on first connect.
/// </summary>
public enum BaselineMode
{
    /// <summary>
    /// Adopt whatever's already on the remote: missing remote files are
    /// pulled without pushing local content.
    /// </summary>
    PullMissing,

    /// <summary>
    /// Upload everything local that's missing or different on the remote.
    /// </summary>
    PushMissing,

    /// <summary>
    /// Sync in both directions at first connect: pull missing remote
    /// files and push missing local files.
    /// </summary>
    BiDirectional,
}

/// <summary>
/// Controls whether deleted local/remote files are actively purged from the watcher logs.
/// </summary>
public enum EventRetentionMode
{
    /// <summary>Retain deleted event flags permanently to preserve file append ordering.</summary>
    AsymmetricFifo,

    /// <summary>Actively purge downloaded and deleted events from history log every 10 minutes.</summary>
    TenMinuteAutoTrim,
}

/// <summary>
/// Determines tray icon indicator behavior when file changes occur.
/// </summary>
public enum HotListIndicatorMode
{
    /// <summary>Subtle static pip overlay on tray icon until opened or cleared.</summary>
    SubtleTrayPip,

    /// <summary>Silent background sync with no visual indicators outside popup window.</summary>
    SilentOnly,
}
