/*
 * Provides a remote file transport over plain FTP and explicit-TLS FTPS on top of an
 * AsyncFtpClient, covering connecting, listing, size, time and MD5 queries, uploads, downloads,
 * renames, deletes, directory creation and SITE CHMOD. Every public operation except
 * DisconnectAsync and PingAsync runs through SerialAsync, so one semaphore lets only one command
 * sequence use the shared client at a time. ConnectAsync must succeed first. It sets the remote
 * root, the server OS class and the measured clock offset, which later path resolution, permission
 * mirroring and timestamp conversion all read. Incoming paths are resolved against the root by
 * ResolveRemotePath, and raw library exceptions become short messages through TranslateException
 * or TranslateConnectionError.
 */
using System.Globalization;
using System.Net.Sockets;
using FluentFTP;
using FluentFTP.Exceptions;

namespace SyncMirror.Core.Transport;

/// <summary>
/// Holds one AsyncFtpClient at a time. _client is null before ConnectAsync, after DisconnectAsync
/// and after DisposeAsync, and EnsureConnected makes each gated operation fail fast in that state.
/// </summary>
public sealed class FtpRemoteTransport : IRemoteTransport, IAsyncDisposable, IConfigurablePermissions
{
    /// <summary>
    /// Serves as the FTP read and write timeout and as the upper bound on a single PingAsync: 10
    /// seconds.
    /// </summary>
    private const int NetworkTimeoutMs = 10_000;
    /// <summary>
    /// Time allowed to open the control connection: 8 seconds.
    /// </summary>
    private const int ConnectTimeoutMs = 8_000;
    /// <summary>
    /// Time allowed to open each passive data connection, also 8 seconds.
    /// </summary>
    private const int DataConnectionConnectTimeoutMs = 8_000;
    /// <summary>
    /// Buffer size for the local FileStream on both upload and download: 80 KiB, or 81,920 bytes.
    /// </summary>
    private const int LocalBufferSize = 80 * 1024;

    /// <summary>
    /// Largest clock offset MeasureServerTimeOffsetAsync accepts in either direction; a larger
    /// measured difference is replaced by zero.
    /// </summary>
    private static readonly TimeSpan MaxPlausibleOffset = TimeSpan.FromHours(24);

    /// <summary>
    /// Has a single slot, so SerialAsync lets only one operation use the client at a time. It is
    /// not reentrant: code already inside the gate must call the internal helpers and never another
    /// public gated method, which would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds resolved parent directories that EnsureRemoteDirectoryAsync has already walked in this
    /// connection, compared case-insensitively. ConnectAsync clears it and DeleteDirectoryAsync
    /// prunes deleted subtrees from it.
    /// </summary>
    private readonly HashSet<string> _provisionedDirectories = new(StringComparer.OrdinalIgnoreCase);
    private AsyncFtpClient? _client;
    /// <summary>
    /// Absolute server path that relative paths are resolved against. NormalizeRemotePath gives it
    /// a leading slash and no trailing one, except for the root "/" itself.
    /// </summary>
    private string _remoteRoot = "/";
    /// <summary>
    /// Set by ClassifyServerOs; the Windows value turns off the best-effort SITE CHMOD after
    /// uploads and directory creation.
    /// </summary>
    private ServerOsType _serverOs = ServerOsType.Unknown;
    /// <summary>
    /// Server clock minus local UTC, measured at connect; ToUtcOffset subtracts it from server
    /// timestamps. It is zero when the measurement failed or looked implausible.
    /// </summary>
    private TimeSpan _serverTimeOffset = TimeSpan.Zero;

    /// <summary>
    /// Normalized form of the profile's RemoteRoot; for example "site/" becomes "/site".
    /// </summary>
    public string EffectiveRemoteRoot => _remoteRoot;

    /// <summary>
    /// Octal mode sent with SITE CHMOD after each upload. NormalizeChmodDigits turns "0644" into
    /// "644", and a value it rejects means no chmod is sent.
    /// </summary>
    public string FilePermissions { get; set; } = "0644";

    /// <summary>
    /// Octal mode applied to each directory segment that CreateDirectoryRecursiveInternalAsync
    /// creates, normalized the same way.
    /// </summary>
    public string DirectoryPermissions { get; set; } = "0755";

    /// <summary>
    /// Returns a failed ConnectionResult with a readable reason for connect or login errors rather
    /// than throwing; only cancellation escapes as an exception.
    /// </summary>
    public async Task<ConnectionResult> ConnectAsync(ConnectionProfile profile, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The whole connect runs inside the gate, so no other operation can use a client while it
        // is being replaced.
        return await SerialAsync(ct, async () =>
        {
            // Every connect attempt starts from a fresh socket — never reuse a dirty client that
            // failed at TLS or login time.
            await DisposeCurrentClientAsync().ConfigureAwait(false);

            // The root and the directory cache are reset before the new client exists, so
            // directories cached for an earlier server or root are never reused.
            _remoteRoot = NormalizeRemotePath(profile.RemoteRoot);
            _provisionedDirectories.Clear();

            var ftpConfig = BuildConfig(profile.Protocol);
            // A port of zero or below means the protocol default, which DefaultPort gives as 21 in
            // every case.
            var port = profile.Port > 0 ? profile.Port : DefaultPort(profile.Protocol);

            var client = new AsyncFtpClient(
                profile.Host,
                profile.Username ?? string.Empty,
                profile.PlaintextSecret ?? string.Empty,
                port,
                ftpConfig);

            // UTF-8 both ways for every path and filename.
            client.Encoding = System.Text.Encoding.UTF8;

            try
            {
                // Connect opens the socket, negotiates TLS for FTPS and logs in. It makes no
                // retries, because RetryAttempts is 0.
                await client.Connect(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The half-built client is disposed on both failure paths so no socket stays open;
                // _client is still null at this point.
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                // Any failure other than cancellation becomes an unsuccessful ConnectionResult
                // whose message comes from TranslateConnectionError.
                return new ConnectionResult(false, TranslateConnectionError(ex, profile), null);
            }

            // The client must be stored before the next two calls, because ClassifyServerOs and
            // MeasureServerTimeOffsetAsync both read _client.
            _client = client;
            _serverOs = ClassifyServerOs();
            // The probe is written into _remoteRoot, which was set above. A failed measurement
            // yields zero rather than a failed connection, while cancellation here propagates with
            // _client already set.
            _serverTimeOffset = await MeasureServerTimeOffsetAsync(ct).ConfigureAwait(false);

            return new ConnectionResult(true, null, BuildEnvironment());
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-reads the server OS class and re-measures the clock offset on the existing connection,
    /// without reconnecting.
    /// </summary>
    public async Task<ServerEnvironment> DetectEnvironmentAsync(CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            _serverOs = ClassifyServerOs();
            _serverTimeOffset = await MeasureServerTimeOffsetAsync(ct).ConfigureAwait(false);

            return BuildEnvironment();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears _client before sending QUIT, so the transport reads as disconnected even when QUIT
    /// fails. Errors are ignored, and this runs without taking the gate.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_client is null)
        {
            return;
        }

        var current = _client;
        _client = null;

        try
        {
            await current.Disconnect(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reports whether the connection still answers, without going through SerialAsync. Returns
    /// false when there is no client or when the client already reports itself disconnected.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        if (_client is null)
        {
            return false;
        }

        try
        {
            if (!_client.IsConnected)
            {
                return false;
            }

            // The linked source cancels on the caller's token or after NetworkTimeoutMs. A hung
            // server therefore makes the NOOP throw OperationCanceledException while ct is still
            // uncancelled, and the last catch turns that into false.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(NetworkTimeoutMs));

            // NOOP checks the control channel; a failed reply falls back to the client's own
            // connection probe.
            var reply = await _client.Execute("NOOP", timeoutCts.Token).ConfigureAwait(false);

            if (reply.Success)
            {
                return true;
            }

            // IsStillConnected gets 5,000 ms of its own, still bounded by the 10-second linked
            // token.
            return await _client.IsStillConnected(timeout: 5_000, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is passed on, and every other failure, the ping's own
            // timeout included, means "not alive".
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists one remote directory and maps its entries to RemoteFileInfo. It skips links, the "."
    /// and ".." entries and, unless includeHidden is set, dot-prefixed names.
    /// </summary>
    public async Task<IReadOnlyList<RemoteFileInfo>> ListDirectoryAsync(string remotePath, bool includeHidden, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remotePath);
            var initialWorkingDirectory = string.Empty;

            // Capture the server's initial working directory for failure reporting.
            // Failures are non-fatal: the value is only used in the error message below.
            try
            {
                // A null reply is stored as empty, which DescribeListingFailureAsync treats as
                // unknown and leaves out of its message.
                initialWorkingDirectory = await _client!.GetWorkingDirectory(ct).ConfigureAwait(false) ?? string.Empty;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                initialWorkingDirectory = string.Empty;
            }

            // Try both the absolute and the relative spelling of the path before giving up, because
            // what a path means depends on where the FTP account lands on the server.
            FtpListItem[] items;

            try
            {
                // The relative variant comes from the caller's raw path, with backslashes turned
                // into slashes and leading slashes removed. For a root of /home/u/public_html and
                // a path of css, the absolute listing is /home/u/public_html/css; on a command
                // error, css is listed from the login directory instead.
                items = await ListEntriesAsync(resolved, (remotePath ?? string.Empty).Replace('\\', '/').TrimStart('/'), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpCommandException cex)
            {
                // Only command-level refusals get the richer message; DescribeListingFailureAsync
                // sends one more command to tell a missing directory apart from other errors.
                var detail = await DescribeListingFailureAsync(cex, remotePath, resolved, initialWorkingDirectory, ct).ConfigureAwait(false);
                throw new InvalidOperationException(detail, cex);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a dropped socket, goes through the general transfer
                // mapping.
                throw TranslateException(ex, "Cannot list the remote directory", resolved);
            }

            var results = new List<RemoteFileInfo>(items.Length);

            foreach (var item in items)
            {
                // Links are left out entirely, whether they point at files or at directories.
                if (item.Type == FtpObjectType.Link)
                {
                    continue;
                }

                if (item.Name is "." or "..")
                {
                    continue;
                }

                var hidden = item.Name.StartsWith('.');
                if (!includeHidden && hidden)
                {
                    continue;
                }

                // Directories are reported with size 0, and FullName loses its leading slash.
                // Timestamps are converted with the measured offset, and an unknown time stays
                // DateTimeOffset.MinValue.
                results.Add(new RemoteFileInfo(
                    item.Name,
                    item.FullName.TrimStart('/'),
                    item.Type == FtpObjectType.Directory ? 0 : item.Size,
                    ToUtcOffset(item.Modified),
                    item.Type == FtpObjectType.Directory,
                    hidden));
            }

            return results;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the MDTM time converted to UTC, or null when the object is missing or the server
    /// answers 550 or 450.
    /// </summary>
    public async Task<DateTimeOffset?> GetModifiedTimeAsync(string remotePath, CancellationToken ct)
    {
        return await SerialAsync<DateTimeOffset?>(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remotePath);

            try
            {
                // The client returns the server's clock value as-is because of FtpDate.ServerTime,
                // and ToUtcOffset then removes the measured offset.
                var localZoned = await _client!.GetModifiedTime(resolved, ct).ConfigureAwait(false);
                return ToUtcOffset(localZoned);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpMissingObjectException)
            {
                return null;
            }
            catch (FtpCommandException cex) when (cex.CompletionCode is "550" or "450")
            {
                return null;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot read the modification time", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for an unknown or missing file and for 550 or 450 replies; other failures are
    /// translated and thrown.
    /// </summary>
    public async Task<long?> GetFileSizeAsync(string remotePath, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remotePath);

            try
            {
                // -1 is the value returned when the size cannot be determined, and it is mapped to
                // null below.
                var size = await _client!.GetFileSize(resolved, -1L, ct).ConfigureAwait(false);
                return size < 0 ? (long?)null : size;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpMissingObjectException)
            {
                return null;
            }
            catch (FtpCommandException cex) when (cex.CompletionCode is "550" or "450")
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
    /// Returns the server's MD5 as lowercase hex, or null in several cases: the server offers none
    /// of HASH, MD5 or XMD5, rejects the algorithm, answers with a command error, or returns an
    /// invalid or blank hash.
    /// </summary>
    public async Task<string?> CalculateRemoteMd5Async(string remotePath, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            // Checked before the path is resolved, so a server without any checksum command costs
            // no round trip.
            if (!_client!.HasFeature(FtpCapability.HASH)
                && !_client.HasFeature(FtpCapability.MD5)
                && !_client.HasFeature(FtpCapability.XMD5))
            {
                return null;
            }

            var resolved = ResolveRemotePath(remotePath);

            try
            {
                var hash = await _client.GetChecksum(resolved, FtpHashAlgorithm.MD5, ct).ConfigureAwait(false);

                if (hash is not null && hash.IsValid && !string.IsNullOrWhiteSpace(hash.Value))
                {
                    // Lowercased so the result has one fixed case regardless of how the server
                    // prints hex digits.
                    return hash.Value.ToLowerInvariant();
                }

                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpHashUnsupportedException)
            {
                // The server advertised a checksum command but rejects MD5 — no checksum available.
                return null;
            }
            catch (FtpCommandException)
            {
                // A command-level failure here is an inconclusive verification signal, not a transfer
                // failure; the caller treats null exactly like no checksum command being available.
                return null;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot calculate the remote checksum", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads a local file to a temporary remote name beside the target, renames it into place,
    /// then applies FilePermissions on a best-effort basis. On failure the temporary file is
    /// deleted and the exception translated.
    /// </summary>
    public async Task UploadFileAsync(string localFilePath, string remoteTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteTargetFilePath);

        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var local = new FileInfo(localFilePath);

            // This check sits outside the try, so a missing local file surfaces as a plain
            // FileNotFoundException and no remote cleanup runs.
            if (!local.Exists)
            {
                throw new FileNotFoundException(
                    "Cannot upload " + remoteTargetFilePath + " — the local file does not exist.",
                    localFilePath);
            }

            var targetPath = ResolveRemotePath(remoteTargetFilePath);
            // For a target of /site/a.txt the data goes to /site/a.txt.synctmp, so the real name
            // changes only when the rename succeeds.
            var tempTargetPath = targetPath + ".synctmp";

            // Missing parents are created through the internal helper, which does not take the
            // gate this operation already holds. A failure here propagates without the upload's
            // cleanup, because no temporary file exists yet.
            await EnsureRemoteDirectoryAsync(GetParentPath(targetPath), ct).ConfigureAwait(false);

            try
            {
                // The progress total is the local file length read when the FileInfo was created.
                var progressSink = BuildProgress(progress, remoteTargetFilePath, local.Length);

                // FileShare.Read lets other readers open the file during the upload but refuses
                // writers.
                await using var localStream = new FileStream(
                    local.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: LocalBufferSize,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);

                // The file goes to a temporary name first and is renamed into place afterwards.
                var status = await _client!.UploadStream(
                    localStream,
                    tempTargetPath,
                    FtpRemoteExists.NoCheck,
                    createRemoteDir: false,
                    progress: progressSink,
                    token: ct).ConfigureAwait(false);

                // A non-success status raises an IOException. The outer catch removes the
                // temporary file, and TranslateException passes that IOException through
                // unchanged.
                if (status != FtpStatus.Success)
                {
                    throw new IOException("Cannot upload " + remoteTargetFilePath + " — the transfer was not completed by the server.");
                }

                // NoCheck means the existing target is not probed first, so what happens to it is
                // up to the server's rename handling.
                var moved = await _client.MoveFile(tempTargetPath, targetPath, FtpRemoteExists.NoCheck, ct).ConfigureAwait(false);

                if (!moved)
                {
                    throw new IOException("Cannot upload " + remoteTargetFilePath + " — the temporary file could not be renamed into place.");
                }

                // Permission mirroring is skipped on Windows servers.
                if (_serverOs != ServerOsType.Windows)
                {
                    try
                    {
                        // SendSiteChmodAsync returns null without sending anything when
                        // FilePermissions is not a valid mode, and a refusal reply is not
                        // inspected here.
                        await SendSiteChmodAsync(targetPath, FilePermissions, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Permission mirroring is strictly best-effort — a refused chmod is never
                        // allowed to fail a transfer that already completed.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cleanup uses CancellationToken.None inside TryDeleteRemoteAsync, so the
                // temporary file is still removed after the caller has cancelled.
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                // Also reached when the rename fails after a successful upload; the temporary file
                // is removed in that case too.
                throw TranslateException(ex, "Cannot upload " + remoteTargetFilePath, targetPath);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads into a local temporary file beside the target, swaps it into place, then sets the
    /// local modification time from the server. A remote file explicitly reported as zero bytes is
    /// written directly instead.
    /// </summary>
    public async Task DownloadFileAsync(string remoteFilePath, string localTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localTargetFilePath);

        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolvedPath = ResolveRemotePath(remoteFilePath);
            // For a target of data/a.txt the bytes go to data/a.txt.synctmp until the swap.
            var tempLocalPath = localTargetFilePath + ".synctmp";

            // The size is only used for progress reporting and the empty-file shortcut; a failed
            // query is treated as unknown.
            long resolvedSize;

            try
            {
                // Passing -1 as the fallback makes an undeterminable size read as -1, the same
                // value a thrown failure produces below.
                resolvedSize = await _client!.GetFileSize(resolvedPath, -1L, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                resolvedSize = -1;
            }

            // An explicitly known empty file needs nothing but a local zero-byte target.
            if (resolvedSize == 0)
            {
                // This shortcut sits outside the try below, so its errors are not translated, no
                // temporary file is used and the server's modification time is not copied.
                var finalPath = Path.GetFullPath(localTargetFilePath);
                var parent = Path.GetDirectoryName(finalPath);

                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Writing an empty array creates the target, or truncates an existing one, to zero
                // bytes.
                await File.WriteAllBytesAsync(finalPath, [], ct).ConfigureAwait(false);

                return;
            }

            try
            {
                // Creates the local parent before the temporary file, which lives in the same
                // directory.
                var parent = Path.GetDirectoryName(Path.GetFullPath(localTargetFilePath));

                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // FileMode.Create truncates a temporary file left over from an earlier attempt,
                // and FileShare.None keeps others from opening it while it is written.
                await using (var localStream = new FileStream(
                    tempLocalPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: LocalBufferSize,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    // Everything downloads into the temporary path so a failure never truncates or
                    // replaces an already-current local file.
                    var progressSink = BuildProgress(progress, remoteFilePath, Math.Max(0, resolvedSize));
                    // An unknown size of -1 is reported to progress as a total of 0.
                    // restartPosition 0 always downloads from the first byte.
                    var success = await _client!.DownloadStream(localStream, resolvedPath, restartPosition: 0, progress: progressSink, token: ct).ConfigureAwait(false);

                    if (!success)
                    {
                        throw new IOException("Cannot download " + remoteFilePath + " — the transfer was not completed by the server.");
                    }

                    // Flushed inside the using block so every byte is written before the stream
                    // closes and the file is moved.
                    await localStream.FlushAsync(ct).ConfigureAwait(false);
                }

                // The target file's LastWriteTimeUtc is set to the server's modification time so an
                // unchanged downloaded file does not look modified on the next cycle.
                SwapLocalFileAtomically(tempLocalPath, localTargetFilePath);

                // The swap has already happened, so a failed time lookup below cannot undo a
                // completed download.
                try
                {
                    // This goes through the same ToUtcOffset conversion as listings, so listed
                    // server times and local file times are on one scale.
                    var serverModified = await _client.GetModifiedTime(resolvedPath, ct).ConfigureAwait(false);
                    File.SetLastWriteTimeUtc(localTargetFilePath, ToUtcOffset(serverModified).UtcDateTime);
                }
                catch
                {
                    // A failed MDTM query leaves the download succeeded, with LastWriteTime
                    // defaulting to "now".
                }
            }
            catch (OperationCanceledException)
            {
                // Only the temporary path is deleted; the target keeps its previous contents
                // unless the swap already replaced it.
                TryDeleteLocalFile(tempLocalPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteLocalFile(tempLocalPath);
                // The message names the caller's path, while the resolved server path goes into
                // the suffix.
                throw TranslateException(ex, "Cannot download " + remoteFilePath, resolvedPath);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames one remote path to another with a single server move; both paths are resolved
    /// against the root first.
    /// </summary>
    public async Task AtomicRenameAsync(string sourceRemotePath, string destinationRemotePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolvedSource = ResolveRemotePath(sourceRemotePath);
            var resolvedDestination = ResolveRemotePath(destinationRemotePath);

            try
            {
                // NoCheck skips probing the destination, leaving overwrite behavior to the server.
                var moved = await _client!.MoveFile(resolvedSource, resolvedDestination, FtpRemoteExists.NoCheck, ct).ConfigureAwait(false);

                if (!moved)
                {
                    // This IOException is caught just below and returned unchanged by
                    // TranslateException, so the caller sees exactly this message.
                    throw new IOException("Cannot rename " + sourceRemotePath + " — the server refused the rename command.");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot rename " + sourceRemotePath, resolvedDestination);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes one remote file. A missing object or a 550 reply counts as success, so repeated
    /// calls have the same effect.
    /// </summary>
    public async Task DeleteFileAsync(string remoteFilePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remoteFilePath);

            try
            {
                await _client!.DeleteFile(resolved, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpMissingObjectException)
            {
                // Already gone — deletion is idempotent and not an error condition.
            }
            catch (FtpCommandException cex) when (cex.CompletionCode == "550")
            {
                // Already absent on the target.
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot delete " + remoteFilePath, resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a remote directory and returns true, or returns false when it does not exist. The
    /// root guard, the existence check and the deletion run in that order.
    /// </summary>
    public async Task<bool> DeleteDirectoryAsync(string remotePath, bool recursive, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remotePath);

            // Guard against wiping the whole mirror root by accident — a malformed remote path that
            // resolves to the root must fail closed rather than delete the configured sync root.
            if (resolved.Trim('/').Length == 0
                || string.Equals(resolved.TrimEnd('/'), _remoteRoot.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                // Both the bare server root and the configured mirror root are refused; with a
                // root of /site, the paths "", "/", "site" and "/site/" all resolve to /site and
                // end here.
                throw new InvalidOperationException("Refusing to delete the remote root directory (" + resolved + ").");
            }

            bool exists;

            try
            {
                // A failed existence check is translated and thrown rather than treated as
                // missing, unlike in CreateDirectoryRecursiveInternalAsync.
                exists = await _client!.DirectoryExists(resolved, ct).ConfigureAwait(false);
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
            {
                return false;
            }

            FtpReply? rmdReply = null;

            try
            {
                if (recursive)
                {
                    // The recursive form lets the library remove the contents before the directory
                    // itself.
                    await _client!.DeleteDirectory(resolved, FtpListOption.AllFiles, ct).ConfigureAwait(false);
                }
                else
                {
                    // RMD is sent raw, so a refusal comes back as a reply rather than an exception
                    // and is checked below. The recursive branch leaves rmdReply null, which skips
                    // that check.
                    rmdReply = await _client!.Execute("RMD " + resolved, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot delete the remote directory " + remotePath, resolved);
            }

            if (rmdReply.HasValue && !rmdReply.Value.Success)
            {
                var reply = rmdReply.Value;
                // The reply message is preferred, with the library's error text as the fallback
                // when the message is blank.
                var reason = string.IsNullOrWhiteSpace(reply.Message) ? reply.ErrorMessage : reply.Message;
                var codeSuffix = string.IsNullOrWhiteSpace(reply.Code) ? string.Empty : " (" + reply.Code + ")";

                throw new InvalidOperationException(
                    $"Cannot delete the remote directory {remotePath} — the server refused RMD{codeSuffix}: {reason} ({resolved}).");
            }

            // Directories cached as created that lay in the deleted one must be created again by a later upload.
            _provisionedDirectories.RemoveWhere(d => d.Equals(resolved, StringComparison.OrdinalIgnoreCase) || d.StartsWith(resolved + "/", StringComparison.OrdinalIgnoreCase));
            // Reached after the cache pruning above. A deleted /site/a drops /site/a and /site/a/b
            // but keeps /site/ab, because the prefix test includes the slash.
            return true;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Public entry point that takes the gate; code already holding the gate calls
    /// CreateDirectoryRecursiveInternalAsync directly.
    /// </summary>
    public async Task CreateDirectoryRecursiveAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        await SerialAsync(ct, () => CreateDirectoryRecursiveInternalAsync(remoteDirectoryPath, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the resolved path down from the server root, probing each prefix and creating the
    /// missing ones; for example, /site/a/b is probed as /site, then /site/a, then /site/a/b.
    /// </summary>
    private async Task CreateDirectoryRecursiveInternalAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        EnsureConnected();

        var resolved = ResolveRemotePath(remoteDirectoryPath);
        var segments = resolved.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cursor = string.Empty;

        foreach (var segment in segments)
        {
            // cursor grows by one segment each pass and always starts with a slash, so every probe
            // and create uses an absolute path.
            cursor = cursor.Length == 0 ? "/" + segment : cursor + "/" + segment;

            bool exists;

            try
            {
                exists = await _client!.DirectoryExists(cursor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failed probe is treated as a missing directory, and creation is attempted so
                // the create call decides.
                exists = false;
            }

            if (exists)
            {
                // Existing segments are skipped without a chmod, so only directories reached by
                // the create path get DirectoryPermissions.
                continue;
            }

            try
            {
                await _client!.CreateDirectory(cursor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (FtpCommandException)
            {
                // Covers the concurrent-creation race where another actor already made this segment
                // between the existence probe and this call.
            }
            catch (Exception ex)
            {
                // Errors other than command refusals, such as a lost connection, stop the walk and
                // name the failing prefix.
                throw TranslateException(ex, "Cannot create the remote directory " + cursor, cursor);
            }

            // Also runs after a swallowed create error, when the segment may have been made by
            // another actor.
            if (_serverOs != ServerOsType.Windows)
            {
                try
                {
                    await SendSiteChmodAsync(cursor, DirectoryPermissions, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort, exactly as for files.
                }
            }
        }
    }

    /// <summary>
    /// Applies an explicit octal mode with SITE CHMOD regardless of the server OS class. Unlike the
    /// best-effort calls after uploads, it throws when the mode is invalid or the server refuses.
    /// </summary>
    public async Task SetPermissionsAsync(string remotePath, string unixOctalPermissions, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();

            var resolved = ResolveRemotePath(remotePath);
            FtpReply? reply;

            try
            {
                reply = await SendSiteChmodAsync(resolved, unixOctalPermissions, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot apply permissions to " + remotePath, resolved);
            }

            // A null reply means NormalizeChmodDigits rejected the mode and no command was sent.
            if (reply is null)
            {
                throw new InvalidOperationException(
                    $"Cannot apply permissions to {remotePath} — \"{unixOctalPermissions}\" is not a valid 3- or 4-digit octal mode ({resolved}).");
            }

            if (!reply.Value.Success)
            {
                var reason = string.IsNullOrWhiteSpace(reply.Value.Message) ? reply.Value.ErrorMessage : reply.Value.Message;
                var codeSuffix = string.IsNullOrWhiteSpace(reply.Value.Code) ? string.Empty : " (" + reply.Value.Code + ")";

                throw new InvalidOperationException(
                    $"Cannot apply permissions to {remotePath} — the server refused SITE CHMOD{codeSuffix}: {reason} ({resolved}).");
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the client first and then the gate; after that, gated methods fail with
    /// ObjectDisposedException from the semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeCurrentClientAsync().ConfigureAwait(false);

        _gate.Dispose();
    }

    /// <summary>
    /// Builds the library configuration for both protocols; only the two encryption settings differ
    /// between plain FTP and FTPS.
    /// </summary>
    private static FtpConfig BuildConfig(ProtocolType protocol)
    {
        // Timeouts come from the class constants, and TCP keep-alive probes are enabled on the
        // sockets.
        return new FtpConfig
        {
            // FTPS negotiates TLS explicitly over the control connection.
            EncryptionMode = protocol == ProtocolType.Ftps
                ? FtpEncryptionMode.Explicit
                : FtpEncryptionMode.None,

            // Passive mode — active mode assumes inbound connectivity to this process.
            DataConnectionType = FtpDataConnectionType.PASV,

            // The listing format is detected automatically.
            ListingParser = FtpParser.Auto,
            ListingDataType = FtpDataType.Binary,
            UploadDataType = FtpDataType.Binary,
            DownloadDataType = FtpDataType.Binary,

            // Encrypt the data channel too when FTPS is negotiated — without this only the control
            // channel is secured.
            DataConnectionEncryption = protocol == ProtocolType.Ftps,

            ConnectTimeout = ConnectTimeoutMs,
            ReadTimeout = NetworkTimeoutMs,
            WriteTimeout = NetworkTimeoutMs,
            DataConnectionConnectTimeout = DataConnectionConnectTimeoutMs,
            SocketKeepAlive = true,

            // The FTP layer does not own the retry policy, so FluentFTP's own retry loop stays off.
            RetryAttempts = 0,

            // Server timestamps are taken as the server reports them; the offset arithmetic in
            // ToUtcOffset converts them.
            TimeConversion = FtpDate.ServerTime
        };
    }

    /// <summary>
    /// Every protocol value, including any unlisted one, maps to 21.
    /// </summary>
    private static int DefaultPort(ProtocolType protocol)
    {
        return protocol switch
        {
            ProtocolType.Ftp => 21,
            // Explicit TLS (AUTH TLS) is negotiated on the plain FTP port.
            ProtocolType.Ftps => 21,
            _ => 21
        };
    }

    /// <summary>
    /// Measures the server's clock offset by uploading a zero-byte probe and immediately asking
    /// its modification time. The probe is dot-prefixed and deleted again before returning
    /// regardless of outcome.
    /// </summary>
    private async Task<TimeSpan> MeasureServerTimeOffsetAsync(CancellationToken ct)
    {
        // The name is a dot, a fixed prefix and eight hex characters from a new GUID, so each
        // connection probes under a different name.
        var probeName = ".syncmirror_probe_" + Guid.NewGuid().ToString("N")[..8];
        var probePath = CombinePath(_remoteRoot, probeName);

        try
        {
            await using var empty = new MemoryStream();

            // A zero-byte upload gives the probe a modification time stamped by the server's own
            // clock.
            var status = await _client!.UploadStream(
                empty,
                probePath,
                FtpRemoteExists.NoCheck,
                createRemoteDir: false,
                progress: null,
                token: ct).ConfigureAwait(false);

            if (status != FtpStatus.Success)
            {
                return TimeSpan.Zero;
            }

            // Only the MDTM round trip is bracketed. With a before time of 12:00:00.000 and an
            // after time of 12:00:00.400 the midpoint is 12:00:00.200, and a server reply of
            // 14:00:00 then gives an offset of 1:59:59.8.
            var localBefore = DateTime.UtcNow;
            // MDTM is sent raw rather than through GetModifiedTime, so the reply text is read
            // without any conversion by the library.
            var reply = await _client.Execute("MDTM " + probePath, ct).ConfigureAwait(false);
            var localAfter = DateTime.UtcNow;

            if (!reply.Success)
            {
                return TimeSpan.Zero;
            }

            var serverTime = ParseMdtmTime(reply.Message);

            if (serverTime is null)
            {
                return TimeSpan.Zero;
            }

            var localMidpoint = localBefore + ((localAfter - localBefore) / 2);
            // Subtracting DateTime values ignores their Kind, so the Local-kind server value and
            // the UTC midpoint compare as plain wall-clock values. The server value is the probe's
            // recorded upload time, so any delay before this query is part of the offset.
            // Duration() makes the limit apply in both directions.
            var offset = serverTime.Value - localMidpoint;

            // Anything past a day is almost certainly a misparse — treating it as zero is safer
            // than feeding an absurd offset into every subsequent timestamp conversion.
            return offset.Duration() <= MaxPlausibleOffset ? offset : TimeSpan.Zero;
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
                // Runs in finally with CancellationToken.None, so the probe is removed on success,
                // on every early return and after cancellation. If the upload never created it,
                // the resulting error is ignored.
                await _client!.DeleteFile(probePath, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // A leftover probe is harmless.
            }
        }
    }

    /// <summary>
    /// Parses the payload of an MDTM reply (<c>"213 YYYYMMDDHHMMSS"</c>, optionally with a
    /// fractional-seconds suffix) into a DateTime in the server's own clock.
    /// </summary>
    private static DateTime? ParseMdtmTime(string raw)
    {
        // Keeps the text after the first space, which drops the 213 reply code when present;
        // without a space the whole string is used.
        var value = raw.Trim();
        var spaceIndex = value.IndexOf(' ');

        if (spaceIndex >= 0)
        {
            value = value[(spaceIndex + 1)..].Trim();
        }

        // A fractional-seconds suffix is cut off, so the result has whole-second precision.
        var dotIndex = value.IndexOf('.');

        if (dotIndex >= 0)
        {
            value = value[..dotIndex];
        }

        // Fewer than the 14 characters of yyyyMMddHHmmss means unparseable; longer input is cut to
        // its first 14 characters.
        if (value.Length < 14)
        {
            return null;
        }

        value = value[..14];

        // AssumeLocal gives the result DateTimeKind.Local, but the caller uses only its wall-clock
        // digits.
        return DateTime.TryParseExact(
            value,
            "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Classifies the server from its SYST text first and from the library's own guess second. Unix
    /// markers are tested before Windows ones, so a text containing both counts as Unix.
    /// </summary>
    private ServerOsType ClassifyServerOs()
    {
        // A null SystemType is treated as empty, which matches no marker and leads to the ServerOS
        // fallback.
        var systemType = (_client!.SystemType ?? string.Empty).ToUpperInvariant();

        if (systemType.Contains("UNIX", StringComparison.Ordinal)
            || systemType.Contains("LINUX", StringComparison.Ordinal)
            || systemType.Contains("SUNOS", StringComparison.Ordinal))
        {
            return ServerOsType.Unix;
        }

        if (systemType.Contains("WINDOWS", StringComparison.Ordinal)
            || systemType.Contains("WIN32", StringComparison.Ordinal)
            || systemType.Contains("WINNT", StringComparison.Ordinal)
            || systemType.Contains("DOS", StringComparison.Ordinal))
        {
            return ServerOsType.Windows;
        }

        // Reached only when the SYST text matched no marker; any other library value leaves the OS
        // Unknown.
        return _client.ServerOS switch
        {
            FtpOperatingSystem.Unix or FtpOperatingSystem.SunOS => ServerOsType.Unix,
            FtpOperatingSystem.Windows => ServerOsType.Windows,
            _ => ServerOsType.Unknown
        };
    }

    /// <summary>
    /// Unknown servers are given forward slashes like Unix. Blank permission properties are
    /// reported as the 0644 and 0755 defaults, while the properties themselves stay as set.
    /// </summary>
    private ServerEnvironment BuildEnvironment()
    {
        var recommendsForwardSlash = _serverOs is ServerOsType.Unix or ServerOsType.Unknown;

        return new ServerEnvironment(
            _serverOs,
            _serverTimeOffset,
            recommendsForwardSlash ? '/' : '\\',
            string.IsNullOrWhiteSpace(FilePermissions) ? "0644" : FilePermissions,
            string.IsNullOrWhiteSpace(DirectoryPermissions) ? "0755" : DirectoryPermissions);
    }

    /// <summary>
    /// Throws in three cases: ConnectAsync has not succeeded, the client was disconnected or
    /// disposed, or the client reports it is no longer connected.
    /// </summary>
    private void EnsureConnected()
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("Not connected to the remote host. Reconnect before attempting any transfer.");
        }
    }

    /// <summary>
    /// Resolves a sync-engine-relative path into a concrete absolute server path. Handles a path
    /// already rooted at <see cref="_remoteRoot"/>, a root-relative path, and a path that starts
    /// with the root's trailing <c>public_html</c> part: instead of appending that as another
    /// child of the root (producing <c>.../public_html/public_html</c>), the matching part is
    /// dropped before combining.
    /// </summary>
    private string ResolveRemotePath(string remotePath)
    {
        // Backslashes become slashes first, so Windows-style relative paths resolve the same way;
        // empty input or a lone slash means the root.
        var normalized = (remotePath ?? string.Empty).Replace('\\', '/').Trim();

        if (string.IsNullOrWhiteSpace(normalized) || normalized == "/")
        {
            return _remoteRoot;
        }

        var trimmedPath = normalized.Trim('/');
        var trimmedRoot = _remoteRoot.Trim('/');

        // A path naming the root itself, with or without slashes and in any letter case, returns
        // the root in its normalized spelling.
        if (string.Equals(trimmedPath, trimmedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return _remoteRoot;
        }

        // A path already under the root, such as home/u/public_html/x for root
        // /home/u/public_html, becomes absolute without the root being added again.
        if (trimmedPath.StartsWith(trimmedRoot + "/", StringComparison.OrdinalIgnoreCase))
        {
            return "/" + trimmedPath;
        }

        // A caller who passed only the trailing segment(s) of the root in place of a full path
        // would otherwise produce a doubled root — honor it instead of silently nesting.
        var rootIndex = trimmedRoot.IndexOf("public_html", StringComparison.OrdinalIgnoreCase);

        if (rootIndex >= 0)
        {
            // For root /home/u/public_html, rootRemainder is public_html, and a path of
            // public_html/css/a.css yields /home/u/public_html/css/a.css. With a root of /,
            // trimmedRoot is empty, IndexOf finds nothing and this branch is skipped.
            var rootRemainder = trimmedRoot[rootIndex..];

            if (trimmedPath.StartsWith(rootRemainder + "/", StringComparison.OrdinalIgnoreCase))
            {
                var trailing = trimmedPath[(rootRemainder.Length + 1)..];
                return CombinePath(_remoteRoot, trailing);
            }
        }

        // Everything else is taken as relative to the root: css/a.css under /site becomes
        // /site/css/a.css.
        return CombinePath(_remoteRoot, trimmedPath);
    }

    /// <summary>
    /// Turns a configured root into an absolute slash path without a trailing slash. Null, blank
    /// and "///" all give "/", and site\sub\ gives "/site/sub".
    /// </summary>
    private static string NormalizeRemotePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        var normalized = path.Replace('\\', '/').TrimEnd('/');

        if (normalized.Length == 0)
        {
            return "/";
        }

        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }

    /// <summary>
    /// Joins a base and a child with exactly one slash: ("/", "a") gives "/a" and ("/site/", "/a")
    /// gives "/site/a". An empty child returns the base without its trailing slash, or "/" for the
    /// root.
    /// </summary>
    private static string CombinePath(string basePath, string child)
    {
        var prefix = basePath == "/" ? string.Empty : basePath.TrimEnd('/');
        var suffix = (child ?? string.Empty).TrimStart('/');

        if (suffix.Length == 0)
        {
            return basePath == "/" ? "/" : prefix;
        }

        var combined = prefix.Length == 0 ? "/" + suffix : prefix + "/" + suffix;

        return combined.Length == 0 ? "/" : combined;
    }

    /// <summary>
    /// Returns the directory part of a slash path: /site/a.txt gives /site, while /a.txt, a.txt and
    /// an empty string all give /.
    /// </summary>
    private static string GetParentPath(string remoteFilePath)
    {
        var normalized = (remoteFilePath ?? string.Empty).TrimEnd('/');
        var lastSlash = normalized.LastIndexOf('/');

        if (lastSlash > 0)
        {
            return normalized[..lastSlash];
        }

        return "/";
    }

    /// <summary>
    /// Skips the walk when this exact resolved path was provisioned earlier in the session. The
    /// path is recorded only after the walk completes, so a failed walk is tried again on the next
    /// upload.
    /// </summary>
    private async Task EnsureRemoteDirectoryAsync(string directoryPath, CancellationToken ct)
    {
        // Every directory is provisioned at most once per session.
        if (_provisionedDirectories.Contains(directoryPath))
        {
            return;
        }

        await CreateDirectoryRecursiveInternalAsync(directoryPath, ct).ConfigureAwait(false);

        _provisionedDirectories.Add(directoryPath);
    }

    /// <summary>
    /// Adapts library progress to TransferProgress with a fixed display path and total, and returns
    /// null when no callback is given. Progress&lt;T&gt; posts each report to the synchronization
    /// context captured here, or to the thread pool when there is none.
    /// </summary>
    private static IProgress<FtpProgress>? BuildProgress(IProgress<TransferProgress>? callback, string displayPath, long totalBytes)
    {
        if (callback is null)
        {
            return null;
        }

        return new Progress<FtpProgress>(p => callback.Report(new TransferProgress(displayPath, p.TransferredBytes, totalBytes, p.TransferSpeed)));
    }

    /// <summary>
    /// Deletes a remote file and ignores every error. It uses CancellationToken.None so it still
    /// runs after the caller's token was cancelled.
    /// </summary>
    private async Task TryDeleteRemoteAsync(string remotePath)
    {
        try
        {
            await _client!.DeleteFile(remotePath, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static void TryDeleteLocalFile(string localPath)
    {
        try
        {
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
        }
        catch
        {
            // Best-effort cleanup of a temporary file.
        }
    }

    /// <summary>
    /// Replaces <paramref name="targetPath"/> with the fully written <paramref name="temporaryPath"/>
    /// by an overwriting move, falling back to an overwriting copy when the move is refused, and
    /// never deleting the target first.
    /// </summary>
    private static void SwapLocalFileAtomically(string temporaryPath, string targetPath)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(targetPath));

        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        if (File.Exists(targetPath))
        {
            var attributes = File.GetAttributes(targetPath);

            // Read-only and hidden flags on an existing target are cleared before the overwrite so
            // they do not cause it to be refused; other attributes are left as they are.
            if ((attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
            {
                File.SetAttributes(targetPath, attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden));
            }
        }

        try
        {
            // The temporary file sits beside the target, so both are on the same volume and the
            // overwriting move acts as a rename.
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Some filesystem/platform combinations refuse to overwrite via Move — fall back to a
            // copy, then remove the already-written temporary file.
            File.Copy(temporaryPath, targetPath, overwrite: true);
            // If the copy itself throws, the exception reaches DownloadFileAsync, which deletes
            // the temporary file and translates the error.
            TryDeleteLocalFile(temporaryPath);
        }
    }

    /// <summary>
    /// Sends <c>SITE CHMOD</c> for <paramref name="resolvedRemotePath"/>, returning <c>null</c>
    /// when the supplied octal string cannot be made into a valid chmod argument.
    /// </summary>
    private async Task<FtpReply?> SendSiteChmodAsync(string resolvedRemotePath, string unixOctalPermissions, CancellationToken ct)
    {
        // A mode that NormalizeChmodDigits rejects yields null, and no command is sent.
        var digits = NormalizeChmodDigits(unixOctalPermissions);

        if (digits is null)
        {
            return null;
        }

        // The path follows the digits unquoted, as in SITE CHMOD 644 /site/a.txt, and the reply is
        // returned to the caller unchecked.
        return await _client!.Execute("SITE CHMOD " + digits + " " + resolvedRemotePath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates a 3- or 4-digit octal mode and strips its leading zeros. Returns <c>null</c> for
    /// null/empty/blank input, an unrecognized width, any character outside <c>0-7</c>, or a
    /// result that is no longer 3 or 4 digits long.
    /// </summary>
    private static string? NormalizeChmodDigits(string? octal)
    {
        if (string.IsNullOrWhiteSpace(octal))
        {
            return null;
        }

        var trimmed = octal.Trim();

        // Width is checked before zeros are trimmed: 0644 gives 644 and 1777 stays 1777, while
        // 0044 becomes 44 and 000 becomes empty, and both of those are rejected below.
        if (trimmed.Length is < 3 or > 4)
        {
            return null;
        }

        foreach (var c in trimmed)
        {
            if (c is < '0' or > '7')
            {
                return null;
            }
        }

        var normalized = trimmed.TrimStart('0');

        if (normalized.Length is < 3 or > 4)
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Treats a server-clock timestamp as lying at the measured offset from UTC and converts it to
    /// UTC. The offset is rounded to whole minutes and subtracted directly, so offsets of up to the
    /// plausible day pass, not only the 14 hours a DateTimeOffset offset allows. Example: a measured
    /// offset of +1:59:40 rounds to +120 minutes, so a server time of 14:00 becomes 12:00 UTC. An
    /// unknown time (the minimum date) stays the minimum.
    /// </summary>
    private DateTimeOffset ToUtcOffset(DateTime value)
    {
        // The minimum date is treated as unknown and maps straight to DateTimeOffset.MinValue,
        // which also keeps the subtraction below from running on it.
        if (value == DateTime.MinValue)
        {
            return DateTimeOffset.MinValue;
        }

        // Kind is forced to Unspecified because the DateTimeOffset constructor rejects a
        // Local-kind value whose offset differs from the machine's own zone, and the zero offset
        // used below would differ on most machines.
        var unspecified = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        // Rounding to whole minutes removes the sub-minute noise of the measurement; for example,
        // 1:59:59.8 becomes 120 minutes.
        var serverOffset = TimeSpan.FromMinutes(Math.Round(_serverTimeOffset.TotalMinutes));

        return new DateTimeOffset(unspecified - serverOffset, TimeSpan.Zero);
    }

    /// <summary>
    /// Waits for the single gate slot, honoring ct only while waiting. A cancelled wait never took
    /// the slot, so nothing is released; once entered, the slot is released in finally even when
    /// the action throws.
    /// </summary>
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

    /// <summary>
    /// Same as the generic overload, for actions with no result.
    /// </summary>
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

    /// <summary>
    /// Detaches _client before any network call, so the field is null even if disconnecting or
    /// disposing throws; both steps swallow their errors.
    /// </summary>
    private async Task DisposeCurrentClientAsync()
    {
        if (_client is null)
        {
            return;
        }

        var current = _client;
        _client = null;

        try
        {
            // QUIT is attempted only on a client that still reports a connection; disposal runs
            // either way.
            if (current.IsConnected)
            {
                await current.Disconnect(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch
        {
            // Ignore disconnect errors during teardown.
        }

        try
        {
            await current.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps raw connection/login exceptions to a short, user-safe reason.
    /// </summary>
    private static string TranslateConnectionError(Exception ex, ConnectionProfile profile)
    {
        var target = $"{profile.Host}:{profile.Port}";

        // Typed library exceptions are tested first, then completion codes, then socket errors and
        // timeouts; the first match decides the message.
        if (ex is FtpAuthenticationException)
        {
            return "Login to " + target + " failed — the server rejected the username or password.";
        }

        if (ex is FtpMissingSocketException)
        {
            return "Cannot reach " + target + " — the host is unreachable or refused the connection.";
        }

        if (ex is FtpInvalidCertificateException)
        {
            return "The secure connection to " + target + " could not be verified — the server certificate is untrusted or invalid.";
        }

        if (ex is FtpCommandException cex)
        {
            // Backs up the typed-exception mapping above with the raw completion code when FluentFTP
            // surfaced the failure as a command exception instead.
            var code = cex.CompletionCode ?? string.Empty;

            // These three codes are reported the same way as a rejected login.
            if (code is "530" or "332" or "534")
            {
                return "Login to " + target + " failed — the server rejected the username or password.";
            }

            if (code is "425" or "421" or "426")
            {
                return "Cannot keep a connection open to " + target + " — the host is rejecting the data or control connection.";
            }

            if (code == "535")
            {
                return $"The secure connection to {target} was refused — the host does not negotiate {profile.Protocol}.";
            }
        }

        // Socket and timeout errors are recognized directly and also one level down, as the inner
        // exception.
        if (ex is System.Net.Sockets.SocketException || ex.InnerException is System.Net.Sockets.SocketException)
        {
            return "Cannot reach " + target + " — the host is unreachable or refused the connection.";
        }

        if (ex is TimeoutException || ex.InnerException is TimeoutException)
        {
            return "Connection to " + target + " timed out — the host did not respond in time.";
        }

        // Any other exception gets a generic message about the protocol or unexpected behavior.
        return "Cannot connect to " + target + " — the host does not support the requested protocol or is behaving unexpectedly.";
    }

    /// <summary>
    /// Lists <paramref name="absolutePath"/> first, falling back to the relative spelling only
    /// when that listing fails with a command error and the relative spelling differs.
    /// </summary>
    private async Task<FtpListItem[]> ListEntriesAsync(string absolutePath, string relativeVariant, CancellationToken ct)
    {
        // UseStat has the library list through the STAT command, and AllFiles includes
        // dot-prefixed entries, which ListDirectoryAsync may filter out afterwards.
        const FtpListOption options = FtpListOption.AllFiles | FtpListOption.UseStat;

        try
        {
            return await _client!.GetListing(absolutePath, options, ct).ConfigureAwait(false);
        }
        catch (FtpCommandException)
        {
            // Retried only when a relative spelling exists and differs from the absolute path
            // minus its leading slash. For root / and path css, both spellings are css, so the
            // original error is rethrown.
            if (string.IsNullOrWhiteSpace(relativeVariant) || relativeVariant == absolutePath.TrimStart('/'))
            {
                throw;
            }

            // A failure of this second listing propagates as-is, so the caller reports the
            // relative attempt's error.
            return await _client!.GetListing(relativeVariant, options, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a user-facing explanation for a listing failure, including the server's initial
    /// working directory when it is known.
    /// </summary>
    private async Task<string> DescribeListingFailureAsync(FtpCommandException cex, string remotePath, string resolvedPath, string initialWorkingDirectory, CancellationToken ct)
    {
        // A blank caller path is shown as /.
        var label = string.IsNullOrWhiteSpace(remotePath) ? "/" : remotePath;
        var pwdNote = string.IsNullOrWhiteSpace(initialWorkingDirectory)
            ? string.Empty
            : " (initial working directory was '" + initialWorkingDirectory + "')";

        var targetExists = false;

        try
        {
            // One extra round trip decides the message: a directory the account cannot see is
            // described as missing or hidden, while one that exists gets the server's code and
            // text.
            targetExists = await _client!.DirectoryExists(resolvedPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            targetExists = false;
        }

        if (!targetExists)
        {
            return "Cannot access '" + label + "' — the remote directory does not exist, or the account cannot see it." + pwdNote;
        }

        var completionCode = cex.CompletionCode ?? "unknown";
        var detail = string.IsNullOrWhiteSpace(cex.Message) ? "(no response text)" : cex.Message;

        return $"Cannot list '{label}' — FTP error {completionCode}: {detail}.{pwdNote}";
    }

    /// <summary>
    /// Converts a raw exception from an active transfer/listing into an actionable message.
    /// </summary>
    private static Exception TranslateException(Exception ex, string action, string remotePath)
    {
        // Returns rather than throws, so callers write throw TranslateException(...). The checks
        // run in order and the first match wins.
        if (ex is OperationCanceledException)
        {
            return ex;
        }

        // Transient connection failures pass through untouched.
        if (ex is SocketException or FtpMissingSocketException or TimeoutException)
        {
            // Socket, missing-socket and timeout failures come back as the original exception,
            // keeping their type and message.
            return ex;
        }

        // Most IOExceptions pass through unchanged, including the ones this class throws for
        // unfinished transfers and refused renames; file-not-found and directory-not-found go on
        // to the mappings below.
        if (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException)
        {
            return ex;
        }

        // These four command codes become an IOException here, before the general command mapping
        // further down is reached.
        if (ex is FtpCommandException ftpEx && ftpEx.CompletionCode is "421" or "425" or "426" or "451")
        {
            return new IOException(action + " — the server closed the connection during the transfer.", ex);
        }

        // Any exception whose inner exception is a socket or timeout error also becomes an
        // IOException.
        if (ex.InnerException is SocketException or TimeoutException)
        {
            return new IOException(action + " — the connection was interrupted while transferring.", ex);
        }

        // The resolved path is appended in parentheses to every InvalidOperationException message
        // below, or nothing is appended when it is blank.
        var suffix = string.IsNullOrWhiteSpace(remotePath) ? string.Empty : " (" + remotePath + ")";

        if (ex is FtpAuthenticationException)
        {
            return new InvalidOperationException(action + " — the server rejected the login credentials." + suffix, ex);
        }

        if (ex is FtpMissingObjectException)
        {
            return new InvalidOperationException(action + " — the file or directory no longer exists on the server." + suffix, ex);
        }

        if (ex is FtpCommandException cex)
        {
            var code = cex.CompletionCode ?? string.Empty;

            // For example, a 553 reply becomes a permission message and 502 an unsupported-command
            // message, while an unlisted code such as 504 appears in the generic message.
            return code switch
            {
                "550" or "450" or "553" or "452" =>
                    new InvalidOperationException(action + " — permission denied or the target is locked on the server." + suffix, ex),
                "421" or "451" or "425" or "426" =>
                    new InvalidOperationException(action + " — the server closed the connection during the transfer." + suffix, ex),
                "500" or "502" or "501" =>
                    new InvalidOperationException(action + " — the server does not support one of the commands required." + suffix, ex),
                "530" =>
                    new InvalidOperationException(action + " — the server rejected the login credentials." + suffix, ex),
                _ => new InvalidOperationException(
                    $"{action} — the server responded with an error{(code.Length > 0 ? " (" + code + ")" : string.Empty)}.{suffix}", ex)
            };
        }

        if (ex is SocketException or IOException)
        {
            return new InvalidOperationException(action + " — the connection was interrupted while transferring." + suffix, ex);
        }

        if (ex is TimeoutException)
        {
            return new InvalidOperationException(action + " — the server timed out while responding." + suffix, ex);
        }

        // Any exception type not matched above gets the generic network-or-server message with the
        // path suffix.
        return new InvalidOperationException(action + " — a network or server error occurred." + suffix, ex);
    }
}
