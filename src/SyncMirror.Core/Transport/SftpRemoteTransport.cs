using System.Net.Sockets;
using FluentFTP;
using SyncMirror.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace SyncMirror.Core.Transport;

/// <summary>
/// Transport for the SSH File Transfer Protocol (SFTP), built on <c>SSH.NET</c>. Supports both password and
/// private-key (OpenSSH / PuTTY) authentication.
/// </summary>
/// <remarks>
/// <para><b>Concurrency model.</b> A <see cref="SftpClient"/> is not thread-safe, so every public operation
/// routes through one <see cref="System.Threading.SemaphoreSlim"/> — calls are executed one-at-a-time. The
/// engine consequently parallelises transfers across several transports instead.</para>
/// <para><b>Remote path resolution.</b> Paths may be supplied relative or absolute; the transport anchors them
/// under the effective remote root.</para>
/// <para><b>Uploads.</b> A file is first written to a temporary sibling and then renamed into place, so the
/// target is never left half-written; the temporary file is removed when the upload fails.</para>
/// </remarks>
public sealed class SftpRemoteTransport : IRemoteTransport, IAsyncDisposable, IConfigurablePermissions
{
    /// <summary>Connection timeout for TCP + SSH handshake + authentication.</summary>
    private const int ConnectTimeoutMs = 8_000;

    /// <summary>Operation timeout for any single SFTP packet round-trip.</summary>
    private const int OperationTimeoutMs = 10_000;

    /// <summary>Maximum bytes per local-disk I/O chunk used during transfers.</summary>
    private const int LocalBufferSize = 81_920;

    /// <summary>Upper bound for a plausible constant server clock offset.</summary>
    private static readonly TimeSpan MaxPlausibleOffset = TimeSpan.FromHours(24);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _provisionedDirectories = new(StringComparer.OrdinalIgnoreCase);

    private SftpClient? _client;
    private string _remoteRoot = "/";
    private ServerOsType _serverOs = ServerOsType.Unknown;
    private TimeSpan _serverTimeOffset = TimeSpan.Zero;

    /// <summary>Gets or sets the authentication method used by the next <see cref="ConnectAsync"/> call.</summary>
    public AuthType AuthType { get; set; }

    /// <summary>
    /// Gets or sets the path to an OpenSSH / PuTTY private-key file. Used only when <see cref="AuthType"/> is
    /// <see cref="AuthType.PrivateKey"/>; an encrypted key's passphrase is taken from
    /// <see cref="ConnectionProfile.PlaintextSecret"/>.
    /// </summary>
    public string? PrivateKeyPath { get; set; }

    /// <summary>
    /// Gets or sets the octal mode for NEWLY UPLOADED FILES (e.g. <c>"0644"</c>). Default <c>"0644"</c>.
    /// Changes take effect on the next upload.
    /// </summary>
    public string FilePermissions { get; set; } = "0644";

    /// <summary>
    /// Gets or sets the octal mode for NEWLY CREATED DIRECTORIES (e.g. <c>"0755"</c>). Default
    /// <c>"0755"</c>. Changes take effect on the next recursive directory creation.
    /// </summary>
    public string DirectoryPermissions { get; set; } = "0755";

    /// <summary>The effective remote root resolved from the most recent connection.</summary>
    public string EffectiveRemoteRoot => _remoteRoot;

    /// <inheritdoc />
    public async Task<ConnectionResult> ConnectAsync(ConnectionProfile profile, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profile);

        return await SerialAsync(ct, async () =>
        {
            // Tear down any previous session before (re)connecting.
            await DisposeCurrentClientAsync().ConfigureAwait(false);

            _remoteRoot = NormalizeRemotePath(profile.RemoteRoot);
            _provisionedDirectories.Clear();

            SftpClient client;
            try
            {
                client = BuildClient(profile);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new ConnectionResult(false, TranslateSetupError(ex, profile), null);
            }

            try
            {
                await client.ConnectAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                client.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                client.Dispose();
                return new ConnectionResult(false, TranslateConnectionError(ex, profile), null);
            }

            _client = client;

            // Anchor the configured root under the server's working (home) directory when it is not already
            // inside it and does not exist as given; an existing root such as "/var/www" is used as it is.
            try
            {
                var workingDir = (_client.WorkingDirectory ?? string.Empty).TrimEnd('/');
                if (!string.IsNullOrEmpty(workingDir)
                    && !_remoteRoot.StartsWith(workingDir + "/", StringComparison.OrdinalIgnoreCase)
                    && !_remoteRoot.Equals(workingDir, StringComparison.OrdinalIgnoreCase)
                    && (_remoteRoot == "/" || !await _client.ExistsAsync(_remoteRoot, ct).ConfigureAwait(false)))
                {
                    _remoteRoot = workingDir + "/" + _remoteRoot.TrimStart('/');
                }
            }
            catch
            {
                // Working-directory reporting is best-effort; the configured root is still honoured.
            }

            _serverOs = ClassifyServerOs();
            _serverTimeOffset = await MeasureServerTimeOffsetAsync(ct).ConfigureAwait(false);

            var environment = new ServerEnvironment(
                _serverOs,
                _serverTimeOffset,
                PathSeparator: '/',
                DefaultFilePermissions: string.IsNullOrWhiteSpace(FilePermissions) ? "0644" : FilePermissions,
                DefaultDirPermissions: string.IsNullOrWhiteSpace(DirectoryPermissions) ? "0755" : DirectoryPermissions);

            return new ConnectionResult(true, null, environment);
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ServerEnvironment> DetectEnvironmentAsync(CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            _serverOs = ClassifyServerOs();
            _serverTimeOffset = await MeasureServerTimeOffsetAsync(ct).ConfigureAwait(false);

            return new ServerEnvironment(
                _serverOs,
                _serverTimeOffset,
                PathSeparator: '/',
                DefaultFilePermissions: string.IsNullOrWhiteSpace(FilePermissions) ? "0644" : FilePermissions,
                DefaultDirPermissions: string.IsNullOrWhiteSpace(DirectoryPermissions) ? "0755" : DirectoryPermissions);
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync()
        => await DisposeCurrentClientAsync().ConfigureAwait(false);

    /// <summary>
    /// Lightweight health probe: a single SFTP <c>GetAttributesAsync</c> against the effective remote root,
    /// kept under <see cref="OperationTimeoutMs"/> via a linked timeout. Returns <c>false</c> when disconnected;
    /// when the probe fails or times out, the client's own connection state is reported instead.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        if (_client is null)
            return false;

        try
        {
            if (!_client.IsConnected)
                return false;

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(OperationTimeoutMs));
            await _client.GetAttributesAsync(_remoteRoot, timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            try { return _client.IsConnected; } catch { return false; }
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RemoteFileInfo>> ListDirectoryAsync(string remotePath, bool includeHidden, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remotePath);
            var results = new List<RemoteFileInfo>();

            try
            {
                await foreach (var entry in _client!.ListDirectoryAsync(resolved, ct).ConfigureAwait(false))
                {
                    if (entry.IsSymbolicLink)
                        continue;
                    if (entry.Name is "." or "..")
                        continue;

                    var isHidden = entry.Name.StartsWith('.');
                    if (!includeHidden && isHidden)
                        continue;

                    results.Add(new RemoteFileInfo(
                        Name: entry.Name,
                        FullPath: entry.FullName.TrimStart('/'),
                        SizeBytes: entry.IsDirectory ? 0L : entry.Length,
                        ModifiedTimeUtc: ToUtcOffset(entry.LastWriteTimeUtc),
                        IsDirectory: entry.IsDirectory,
                        IsHidden: isHidden));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot list the remote directory", resolved);
            }

            return results;
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> GetModifiedTimeAsync(string remotePath, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remotePath);

            try
            {
                var attributes = await _client!.GetAttributesAsync(resolved, ct).ConfigureAwait(false);
                return (DateTimeOffset?)ToUtcOffset(attributes.LastWriteTimeUtc);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot read the modification time", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<long?> GetFileSizeAsync(string remotePath, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remotePath);

            try
            {
                var attributes = await _client!.GetAttributesAsync(resolved, ct).ConfigureAwait(false);
                return (long?)attributes.Size;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot read the file size", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// SFTP has no portable checksum primitive, so the transport reports checksum unavailability and the
    /// engine applies its fallback rules.
    /// </summary>
    public Task<string?> CalculateRemoteMd5Async(string remotePath, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <inheritdoc />
    public async Task UploadFileAsync(string localFilePath, string remoteTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteTargetFilePath);

        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var local = new FileInfo(localFilePath);
            if (!local.Exists)
                throw new FileNotFoundException($"Cannot upload {remoteTargetFilePath} — the local file does not exist.", localFilePath);

            var targetPath = ResolveRemotePath(remoteTargetFilePath);
            var tempTargetPath = targetPath + ".synctmp";
            await EnsureRemoteDirectoryAsync(GetParentPath(targetPath), ct).ConfigureAwait(false);

            try
            {
                var started = DateTime.UtcNow;
                var progressTarget = progress is null
                    ? null
                    : new Progress<UploadFileProgressReport>(
                        report => progress.Report(new TransferProgress(
                            RelativePath: remoteTargetFilePath,
                            BytesTransferred: (long)report.TotalBytesUploaded,
                            TotalBytes: local.Length,
                            TransferRateBytesPerSec: (DateTime.UtcNow - started).TotalSeconds > 0
                                ? report.TotalBytesUploaded / (DateTime.UtcNow - started).TotalSeconds
                                : 0d)));

                await using var localStream = new FileStream(
                    local.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    LocalBufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                await _client!.UploadFileAsync(localStream, tempTargetPath, true, progressTarget, ct).ConfigureAwait(false);
                // A plain SFTP rename refuses an existing target; the posix rename replaces it.
                _client!.RenameFile(tempTargetPath, targetPath, isPosix: true);

                if (_serverOs != ServerOsType.Windows)
                {
                    try
                    {
                        _client!.ChangePermissions(targetPath, ToModeBits(FilePermissions));
                    }
                    catch
                    {
                        // Permission stamping is best-effort; upload success is not downgraded.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                throw TranslateException(ex, "Cannot upload " + remoteTargetFilePath, targetPath);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DownloadFileAsync(string remoteFilePath, string localTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localTargetFilePath);

        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolvedPath = ResolveRemotePath(remoteFilePath);
            var tempLocalPath = localTargetFilePath + ".synctmp";

            long remoteSize;
            try
            {
                var attributes = await _client!.GetAttributesAsync(resolvedPath, ct).ConfigureAwait(false);
                remoteSize = attributes.Size;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                remoteSize = -1;
            }

            if (remoteSize == 0)
            {
                var localPath = Path.GetFullPath(localTargetFilePath);
                var localDir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(localDir))
                    Directory.CreateDirectory(localDir);
                await File.WriteAllBytesAsync(localPath, Array.Empty<byte>(), ct).ConfigureAwait(false);
                return;
            }

            try
            {
                var localPath = Path.GetFullPath(localTargetFilePath);
                var localDir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(localDir))
                    Directory.CreateDirectory(localDir);

                await using (var localStream = new FileStream(tempLocalPath, FileMode.Create, FileAccess.Write, FileShare.None, LocalBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var started = DateTime.UtcNow;
                    var progressTarget = progress is null
                        ? null
                        : new Progress<DownloadFileProgressReport>(
                            report => progress.Report(new TransferProgress(
                                RelativePath: remoteFilePath,
                                BytesTransferred: (long)report.TotalBytesDownloaded,
                                TotalBytes: Math.Max(0, remoteSize),
                                TransferRateBytesPerSec: (DateTime.UtcNow - started).TotalSeconds > 0
                                    ? report.TotalBytesDownloaded / (DateTime.UtcNow - started).TotalSeconds
                                    : 0d)));

                    await _client!.DownloadFileAsync(resolvedPath, localStream, progressTarget, ct).ConfigureAwait(false);
                    await localStream.FlushAsync(ct).ConfigureAwait(false);
                }
                SwapLocalFileAtomically(tempLocalPath, localTargetFilePath);

                try
                {
                    var attributes = await _client!.GetAttributesAsync(resolvedPath, ct).ConfigureAwait(false);
                    File.SetLastWriteTimeUtc(localTargetFilePath, ToUtcOffset(attributes.LastWriteTimeUtc).UtcDateTime);
                }
                catch
                {
                    // Timestamp fix-up is best-effort.
                }
            }
            catch (OperationCanceledException)
            {
                TryDeleteLocalFile(tempLocalPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteLocalFile(tempLocalPath);
                throw TranslateException(ex, "Cannot download " + remoteFilePath, resolvedPath);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AtomicRenameAsync(string sourceRemotePath, string destinationRemotePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var source = ResolveRemotePath(sourceRemotePath);
            var destination = ResolveRemotePath(destinationRemotePath);

            try
            {
                await _client!.RenameFileAsync(source, destination, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot rename " + sourceRemotePath, destination);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteFileAsync(string remoteFilePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remoteFilePath);

            try
            {
                await _client!.DeleteFileAsync(resolved, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SftpPathNotFoundException)
            {
                // Already absent — the deletion goal is satisfied.
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot delete " + remoteFilePath, resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteDirectoryAsync(string remotePath, bool recursive, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remotePath);

            if (resolved.Trim('/').Length == 0 ||
                string.Equals(resolved.TrimEnd('/'), _remoteRoot.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Refusing to delete the remote root directory ({resolved}).");
            }

            bool exists;
            try
            {
                exists = await _client!.ExistsAsync(resolved, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot delete the remote directory " + remotePath, resolved);
            }

            if (!exists)
                return false;

            try
            {
                if (recursive)
                    await DeleteDirectoryContentsAsync(resolved, ct).ConfigureAwait(false);

                await _client!.DeleteDirectoryAsync(resolved, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot delete the remote directory " + remotePath, resolved);
            }

            // Directories cached as created that lay in the deleted one must be created again by a later upload.
            _provisionedDirectories.RemoveWhere(d => d.Equals(resolved, StringComparison.OrdinalIgnoreCase) || d.StartsWith(resolved + "/", StringComparison.OrdinalIgnoreCase));
            return true;
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CreateDirectoryRecursiveAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        await SerialAsync(ct, () => CreateDirectoryRecursiveInternalAsync(remoteDirectoryPath, ct)).ConfigureAwait(false);
    }

    private async Task CreateDirectoryRecursiveInternalAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        EnsureConnected();
        var resolved = ResolveRemotePath(remoteDirectoryPath);
        var segments = resolved.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cursor = string.Empty;

        foreach (var segment in segments)
        {
            cursor = cursor.Length == 0 ? "/" + segment : cursor + "/" + segment;

            bool exists;
            try
            {
                exists = await _client!.ExistsAsync(cursor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                exists = false;
            }

            if (exists)
                continue;

            try
            {
                await _client!.CreateDirectoryAsync(cursor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot create the remote directory " + cursor, cursor);
            }
            if (_serverOs != ServerOsType.Windows)
            {
                try
                {
                    _client!.ChangePermissions(cursor, ToModeBits(DirectoryPermissions));
                }
                catch
                {
                    // A directory can exist and remain usable even if its creation mode could not be stamped.
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task SetPermissionsAsync(string remotePath, string unixOctalPermissions, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            var resolved = ResolveRemotePath(remotePath);

            short mode;
            try
            {
                mode = ToModeBits(unixOctalPermissions);
            }
            catch
            {
                throw new InvalidOperationException($"Cannot apply permissions to {remotePath} — \"{unixOctalPermissions}\" is not a valid 3- or 4-digit octal mode ({resolved}).");
            }

            try
            {
                await Task.Run(() => _client!.ChangePermissions(resolved, mode), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot apply permissions to " + remotePath, resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await DisposeCurrentClientAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    private SftpClient BuildClient(ConnectionProfile profile)
    {
        var port = profile.Port > 0 ? profile.Port : RemoteTransportFactory.DefaultPort(ProtocolType.Sftp);
        ConnectionInfo info;

        if (AuthType == AuthType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(PrivateKeyPath) || !File.Exists(PrivateKeyPath))
                throw new FileNotFoundException($"Cannot connect to {profile.Host} — the SSH private key file was not found: '{PrivateKeyPath}'.");

            PrivateKeyFile? keyFile = null;
            try
            {
                keyFile = string.IsNullOrEmpty(profile.PlaintextSecret)
                    ? new PrivateKeyFile(PrivateKeyPath)
                    : new PrivateKeyFile(PrivateKeyPath, profile.PlaintextSecret);

                info = new PrivateKeyConnectionInfo(profile.Host, port, profile.Username, keyFile);
            }
            catch
            {
                keyFile?.Dispose();
                throw;
            }
        }
        else
        {
            info = new PasswordConnectionInfo(profile.Host, port, profile.Username, profile.PlaintextSecret ?? string.Empty);
        }

        info.Timeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs);

        return new SftpClient(info)
        {
            OperationTimeout = TimeSpan.FromMilliseconds(OperationTimeoutMs)
        };
    }

    private ServerOsType ClassifyServerOs()
    {
        string serverVersion;
        try
        {
            serverVersion = _client?.ConnectionInfo?.ServerVersion ?? string.Empty;
        }
        catch
        {
            return ServerOsType.Unknown;
        }

        if (serverVersion.Contains("windows", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("microsoft", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("win32", StringComparison.OrdinalIgnoreCase))
        {
            return ServerOsType.Windows;
        }

        if (serverVersion.Contains("unix", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("linux", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("openssh", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("sunos", StringComparison.OrdinalIgnoreCase)
            || serverVersion.Contains("bsd", StringComparison.OrdinalIgnoreCase))
        {
            return ServerOsType.Unix;
        }

        return ServerOsType.Unknown;
    }

    /// <summary>
    /// Detects the server's constant clock offset by writing a tiny probe file under the remote root and reading its
    /// modification time back. Returns zero when the probe fails or the offset is implausibly large.
    /// </summary>
    private async Task<TimeSpan> MeasureServerTimeOffsetAsync(CancellationToken ct)
    {
        var probeName = ".syncmirror_probe_" + Guid.NewGuid().ToString("N")[..8];
        var probePath = CombinePath(_remoteRoot, probeName);

        try
        {
            await using var payload = new MemoryStream();
            await _client!.UploadFileAsync(payload, probePath, true, null, ct).ConfigureAwait(false);

            var localWriteTime = DateTime.UtcNow;
            var attributes = await _client.GetAttributesAsync(probePath, ct).ConfigureAwait(false);
            var localReadTime = DateTime.UtcNow;
            var remoteWriteTime = attributes.LastWriteTimeUtc;

            // Best-effort: assumes the midpoint of the local round-trip is when the server stamped the probe file.
            var midpoint = localWriteTime + (localReadTime - localWriteTime) / 2;
            var rawOffset = remoteWriteTime - midpoint;

            // An offset beyond a plausible bound (e.g. an unsynchronised server clock) is treated as no usable skew.
            return rawOffset.Duration() <= MaxPlausibleOffset ? rawOffset : TimeSpan.Zero;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return TimeSpan.Zero;
        }
        finally
        {
            try
            {
                await _client!.DeleteFileAsync(probePath, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Cleanup is best-effort; an orphaned probe under the remote root is harmless.
            }
        }
    }

    private void EnsureConnected()
    {
        if (_client is null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected to the remote host. Reconnect before attempting any transfer.");
    }

    /// <summary>
    /// Resolves a caller-supplied remote path (absolute, or relative to the document root) against the hosting
    /// account's document root, so a relative directory anchors under the real doc root instead of being
    /// misinterpreted as a server-absolute path.
    /// </summary>
    private string ResolveRemotePath(string? remotePath)
    {
        var normalized = (remotePath ?? string.Empty).Replace('\\', '/').Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "/")
            return _remoteRoot;

        var trimmed = normalized.Trim('/');
        var rootTrim = _remoteRoot.Trim('/');

        // De-duplicate when the supplied path is already the full document-root path or lies beneath it.
        if (string.Equals(trimmed, rootTrim, StringComparison.OrdinalIgnoreCase))
            return _remoteRoot;

        if (trimmed.StartsWith(rootTrim + "/", StringComparison.OrdinalIgnoreCase))
            return "/" + trimmed;

        // When the effective remote root contains a "public_html" segment and the supplied path starts with
        // that part of the root, map the remainder onto the root.
        var docRootIdx = rootTrim.IndexOf("public_html", StringComparison.OrdinalIgnoreCase);
        if (docRootIdx >= 0)
        {
            var docRootSegment = rootTrim[docRootIdx..];

            if (trimmed.StartsWith(docRootSegment + "/", StringComparison.OrdinalIgnoreCase))
            {
                var rewritten = trimmed[(docRootSegment.Length + 1)..];
                return CombinePath(_remoteRoot, rewritten);
            }
        }

        // Plain relative path: anchor under the document root.
        return CombinePath(_remoteRoot, trimmed);
    }

    /// <summary>
    /// Normalizes a remote path: converts backslashes, strips a trailing slash, and guarantees a single
    /// leading slash so <see cref="CombinePath"/>/<see cref="SftpClient.ExistsAsync"/> behave deterministically.
    /// </summary>
    private static string NormalizeRemotePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var normalized = path.Replace('\\', '/').TrimEnd('/');
        if (normalized.Length == 0)
            return "/";

        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }

    /// <summary>Joins a remote base path with a child path using forward slashes (never <see cref="Path.Combine"/>).</summary>
    private static string CombinePath(string basePath, string child)
    {
        var trimmedBase = basePath == "/" ? string.Empty : basePath.TrimEnd('/');
        var trimmedChild = (child ?? string.Empty).TrimStart('/');

        if (trimmedChild.Length == 0)
        {
            return basePath == "/" ? "/" : trimmedBase;
        }

        var combined = trimmedBase.Length == 0 ? "/" + trimmedChild : trimmedBase + "/" + trimmedChild;
        return combined.Length == 0 ? "/" : combined;
    }

    /// <summary>Computes the parent directory of a remote file path (used to lazily create its directory).</summary>
    private static string GetParentPath(string remoteFilePath)
    {
        var normalized = (remoteFilePath ?? string.Empty).TrimEnd('/');
        var slash = normalized.LastIndexOf('/');
        return slash > 0 ? normalized[..slash] : "/";
    }

    /// <summary>
    /// Creates a remote directory (and any missing ancestors) once per connection. Avoids redundant
    /// create round-trips when many files land in the same directory.
    /// </summary>
    private async Task EnsureRemoteDirectoryAsync(string directoryPath, CancellationToken ct)
    {
        if (_provisionedDirectories.Contains(directoryPath))
            return;

        await CreateDirectoryRecursiveInternalAsync(directoryPath, ct).ConfigureAwait(false);
        _provisionedDirectories.Add(directoryPath);
    }

    /// <summary>
    /// Recursively removes the entire contents of a remote directory before it is deleted. Symbolic links are
    /// removed without following them.
    /// </summary>
    private async Task DeleteDirectoryContentsAsync(string directoryPath, CancellationToken ct)
    {
        try
        {
            await foreach (var entry in _client!.ListDirectoryAsync(directoryPath, ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();

                if (entry.Name is "." or "..")
                    continue;

                if (entry.IsSymbolicLink)
                {
                    await DeleteSingleEntryAsync(entry.FullName, isDirectory: false, ct).ConfigureAwait(false);
                    continue;
                }

                if (entry.IsDirectory)
                {
                    await DeleteDirectoryContentsAsync(entry.FullName, ct).ConfigureAwait(false);
                    await DeleteSingleEntryAsync(entry.FullName, isDirectory: true, ct).ConfigureAwait(false);
                }
                else
                {
                    await DeleteSingleEntryAsync(entry.FullName, isDirectory: false, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw TranslateException(ex, "Cannot delete the remote directory " + directoryPath, directoryPath);
        }
    }

    private async Task DeleteSingleEntryAsync(string entryPath, bool isDirectory, CancellationToken ct)
    {
        if (isDirectory)
            await _client!.DeleteDirectoryAsync(entryPath, ct).ConfigureAwait(false);
        else
            await _client!.DeleteFileAsync(entryPath, ct).ConfigureAwait(false);
    }

    private async Task TryDeleteRemoteAsync(string remotePath)
    {
        try
        {
            await _client!.DeleteFileAsync(remotePath, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Cleanup is best-effort during transport failure handling.
        }
    }

    private static void TryDeleteLocalFile(string localPath)
    {
        try
        {
            if (File.Exists(localPath))
                File.Delete(localPath);
        }
        catch
        {
            // Temp cleanup is best-effort; a stale sibling is overwritten by the next download.
        }
    }

    /// <summary>
    /// Moves a fully downloaded temp file into place, clearing read-only / hidden attributes on an existing
    /// target first. Falls back to copy-and-delete when the move is refused.
    /// </summary>
    private static void SwapLocalFileAtomically(string temporaryPath, string targetPath)
    {
        var targetDir = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (!string.IsNullOrEmpty(targetDir))
            Directory.CreateDirectory(targetDir);

        if (File.Exists(targetPath))
        {
            var attributes = File.GetAttributes(targetPath);
            if ((attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
            {
                File.SetAttributes(targetPath, attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden);
            }
        }

        try
        {
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            File.Copy(temporaryPath, targetPath, overwrite: true);
            TryDeleteLocalFile(temporaryPath);
        }
    }

    /// <summary>Converts a Unix octal permission string ("0755" / "644") to the mode SSH.NET's
    /// ChangePermissions takes: the octal digits written as a decimal number (755).</summary>
    private static short ToModeBits(string octal)
    {
        var normalized = NormalizeChmodDigits(octal);
        if (normalized is null)
            throw new InvalidOperationException($"\"{octal}\" is not a valid 3- or 4-digit octal mode.");

        return short.Parse(normalized, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string? NormalizeChmodDigits(string octal)
    {
        if (string.IsNullOrWhiteSpace(octal))
            return null;

        var digits = octal.Trim();
        if (digits.Length is < 3 or > 4)
            return null;

        foreach (var c in digits)
        {
            if (c is < '0' or > '7')
                return null;
        }

        var normalized = digits.TrimStart('0');
        if (normalized.Length is < 3 or > 4)
            return null;

        return normalized;
    }

    /// <summary>
    /// Normalizes a timestamp reported by the SFTP server into a UTC instant. The offset measured by
    /// <see cref="MeasureServerTimeOffsetAsync"/> is subtracted directly, so any offset within the plausible day
    /// passes (a DateTimeOffset offset stops at 14 hours) and the canonical instant reflects the real mtime. An
    /// unknown time (the minimum date) stays the minimum.
    /// </summary>
    private DateTimeOffset ToUtcOffset(DateTime value)
    {
        if (value == DateTime.MinValue)
            return DateTimeOffset.MinValue;

        var unspecified = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        var offset = TimeSpan.FromMinutes(System.Math.Round(_serverTimeOffset.TotalMinutes));
        return new DateTimeOffset(unspecified - offset, TimeSpan.Zero);
    }

    /// <summary>Runs a single SFTP operation under the per-transport gate (SftpClient is not thread-safe).</summary>
    private async Task<T> SerialAsync<T>(CancellationToken ct, Func<Task<T>> action)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Runs a void SFTP operation under the per-transport gate (SftpClient is not thread-safe).</summary>
    private async Task SerialAsync(CancellationToken ct, Func<Task> action)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await action().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Disconnects and disposes the underlying <see cref="SftpClient"/>, ignoring teardown errors.</summary>
    private async Task DisposeCurrentClientAsync()
    {
        if (_client is null)
            return;

        var client = _client;
        _client = null;

        try
        {
            if (client.IsConnected)
                client.Disconnect();
        }
        catch
        {
            // Tearing down is best-effort; the client may already be dead.
        }

        try
        {
            client.Dispose();
        }
        catch
        {
            // Dispose is best-effort.
        }
    }

    private static string TranslateSetupError(Exception ex, ConnectionProfile profile)
        => $"Cannot connect to {profile.Host}:{profile.Port} — {ex.Message}";

    private static string TranslateConnectionError(Exception ex, ConnectionProfile profile)
    {
        var endpoint = $"{profile.Host}:{profile.Port}";

        if (ex is SshAuthenticationException)
            return "Login to " + endpoint + " failed — the server rejected the username or password.";

        if (ex is SocketException || ex.InnerException is SocketException)
            return "Cannot reach " + endpoint + " — the host is unreachable or refused the connection.";

        if (ex is SshConnectionException)
            return "Cannot reach " + endpoint + " — the SSH handshake failed or the connection was refused.";

        if (ex is SshOperationTimeoutException or TimeoutException || ex.InnerException is TimeoutException)
            return "Connection to " + endpoint + " timed out — the host did not respond in time.";

        return "Cannot connect to " + endpoint + " — the host does not support the requested protocol or is behaving unexpectedly.";
    }

    /// <summary>
    /// Maps an SFTP failure to a user-facing exception. Network-level failures are passed through unchanged so
    /// the engine can classify them as retryable.
    /// </summary>
    private static Exception TranslateException(Exception ex, string action, string remotePath)
    {
        if (ex is SocketException or SshConnectionException or SshOperationTimeoutException or TimeoutException)
            return ex;

        var suffix = string.IsNullOrWhiteSpace(remotePath) ? string.Empty : " (" + remotePath + ")";

        if (ex is SshAuthenticationException)
            return new InvalidOperationException(action + " — the server rejected the login credentials." + suffix, ex);

        if (ex is SftpPathNotFoundException)
            return new InvalidOperationException(action + " — the file or directory no longer exists on the server." + suffix, ex);

        if (ex is SftpPermissionDeniedException)
            return new InvalidOperationException(action + " — permission denied or the target is locked on the server." + suffix, ex);

        if (ex is IOException)
            return new InvalidOperationException(action + " — the connection was interrupted while transferring." + suffix, ex);

        return new InvalidOperationException(action + " — a network or server error occurred." + suffix, ex);
    }
}
