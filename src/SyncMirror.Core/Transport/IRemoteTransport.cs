using SyncMirror.Core.Models;

namespace SyncMirror.Core.Transport;

/// <summary>
/// Abstract interface for remote operations.
/// Follows modern async patterns and supports streaming upload progress and cancellation.
/// </summary>
public interface IRemoteTransport : IAsyncDisposable
{
    /// <summary>
    /// Establishes and authenticates connection to remote host.
    /// </summary>
    /// <param name="profile">Server coordinates and credentials.</param>
    /// <param name="ct">Cancellation signal.</param>
    /// <returns><see cref="ConnectionResult"/> containing success status and error descriptions.</returns>
    Task<ConnectionResult> ConnectAsync(ConnectionProfile profile, CancellationToken ct);

    /// <summary>
    /// Closes active transport session connection.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Returns boolean indicating if active connection is open and responsive.
    /// </summary>
    Task<bool> PingAsync(CancellationToken ct);

    /// <summary>
    /// Scans remote server to identify OS type and enforced root directory.
    /// </summary>
    Task<ServerEnvironment> DetectEnvironmentAsync(CancellationToken ct);

    /// <summary>
    /// Retrieves directory stream list for remote path.
    /// </summary>
    /// <param name="remotePath">Target directory path.</param>
    /// <param name="includeHidden">Whether to include hidden dot files and directories.</param>
    /// <param name="ct">Cancellation signal.</param>
    /// <returns>Read-only list of <see cref="RemoteFileInfo"/>.</returns>
    Task<IReadOnlyList<RemoteFileInfo>> ListDirectoryAsync(string remotePath, bool includeHidden, CancellationToken ct);

    /// <summary>
    /// Retrieves file's server-side UTC last-modified timestamp.
    /// </summary>
    Task<DateTimeOffset?> GetModifiedTimeAsync(string remotePath, CancellationToken ct);

    /// <summary>
    /// Retrieves byte size of file on server.
    /// </summary>
    Task<long?> GetFileSizeAsync(string remotePath, CancellationToken ct);

    /// <summary>
    /// Computes MD5 hash of remote file.
    /// Some FTP servers may not support this command. If unsupported, SIZE and modified time fallbacks should be used.
    /// </summary>
    Task<string> CalculateRemoteMd5Async(string remotePath, CancellationToken ct);

    /// <summary>
    /// Uploads local file to remote path.
    /// Reports transfer progress via <paramref name="progress"/>.
    /// </summary>
    /// <param name="localFilePath">Absolute path of the local source file.</param>
    /// <param name="remoteTargetFilePath">Remote file path to write to.</param>
    /// <param name="progress">Optional progress receiver. May be null.</param>
    /// <param name="ct">Cancellation signal.</param>
    Task UploadFileAsync(string localFilePath, string remoteTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Downloads remote file to local target path.
    /// Reports transfer progress via <paramref name="progress"/>.
    /// </summary>
    /// <param name="remoteFilePath">Remote file path to read from.</param>
    /// <param name="localTargetFilePath">Absolute local path to write the downloaded content to.</param>
    /// <param name="progress">Optional progress receiver. May be null.</param>
    /// <param name="ct">Cancellation signal.</param>
    Task DownloadFileAsync(string remoteFilePath, string localTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Performs safe atomic rename operation.
    /// Renames source to destination.
    /// </summary>
    Task AtomicRenameAsync(string sourceRemotePath, string destinationRemotePath, CancellationToken ct);

    /// <summary>
    /// Deletes specified remote file.
    /// </summary>
    Task DeleteFileAsync(string remoteFilePath, CancellationToken ct);

    /// <summary>
    /// Deletes remote directory.
    /// </summary>
    /// <param name="remotePath">Absolute remote directory path.</param>
    /// <param name="recursive">Whether to recursively delete subdirectories and files.</param>
    /// <param name="ct">Cancellation signal.</param>
    /// <returns><see langword="true"/> if the directory was successfully deleted or did not exist.</returns>
    Task<bool> DeleteDirectoryAsync(string remotePath, bool recursive, CancellationToken ct);

    /// <summary>
    /// Recursively creates remote directories.
    /// </summary>
    Task CreateDirectoryRecursiveAsync(string remoteDirectoryPath, CancellationToken ct);

    /// <summary>
    /// Sets file or directory permissions on remote server. Unix/SFTP only.
    /// </summary>
    /// <param name="remotePath">Target path.</param>
    /// <param name="unixOctalPermissions">Octal mode string (e.g. "644").</param>
    /// <param name="ct">Cancellation signal.</param>
    Task SetPermissionsAsync(string remotePath, string unixOctalPermissions, CancellationToken ct);

    /// <summary>
    /// Normalized absolute remote root directory configured for this transport session.
    /// </summary>
    string EffectiveRemoteRoot { get; }
}

/// <summary>
/// Optional capability marker for transports that consume chmod modes from sync profiles.
/// </summary>
public interface IConfigurablePermissions
{
    /// <summary>
    /// Default permission mode assigned to synchronized files.
    /// </summary>
    string FilePermissions { get; set; }

    /// <summary>
    /// Default permission mode assigned to synchronized directories.
    /// </summary>
    string DirectoryPermissions { get; set; }
}

/// <summary>
/// Remote protocol type.
/// </summary>
public enum ProtocolType
{
    /// <summary>Plain FTP.</summary>
    Ftp,

    /// <summary>FTP with TLS.</summary>
    Ftps,

    /// <summary>Secure Shell File Transfer Protocol.</summary>
    Sftp,

    /// <summary>HTTP-based WebDAV protocol.</summary>
    WebDav,
}

/// <summary>
/// Remote operating system alignment.
/// </summary>
public enum ServerOsType
{
    /// <summary>Unix/Linux/macOS.</summary>
    Unix,

    /// <summary>Microsoft Windows.</summary>
    Windows,

    /// <summary>Unknown host OS.</summary>
    Unknown,
}
