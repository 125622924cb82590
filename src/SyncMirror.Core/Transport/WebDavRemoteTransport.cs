/*
 * Implements remote listing, stat, upload, download, rename and delete over WebDAV by turning each
 * call into HTTP requests against paths mapped onto a configured remote root. ConnectAsync must
 * run first: it builds the HttpClient, probes the root, and records the server type and clock
 * offset. Before that, and after a failed connect or DisconnectAsync, the operations throw from
 * EnsureConnected. Each file operation resolves its path with ResolveRemotePath, sends through
 * SendRequestAsync with a per-request timeout, checks the status with an Ensure…SuccessAsync
 * helper, and maps failures to readable exceptions through BuildResponseExceptionAsync and
 * TranslateException. Apart from DisconnectAsync and DisposeAsync, the client, the remote root,
 * the detected environment and the created-directory cache change only while SerialAsync holds the
 * gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SyncMirror.Core.Transport;

/// <summary>
/// <see cref="IRemoteTransport"/> implementation for servers that expose WebDAV over HTTP or HTTPS.
/// </summary>
/// <remarks>
/// <para>
/// PROPFIND answers the listing, stat and existence probes. An upload is PUT to a <c>.synctmp</c>
/// sibling that MOVE then renames over the target. MKCOL creates missing directories one segment at
/// a time. The set of directories already created since the last connect avoids repeating that walk
/// for every file.
/// </para>
/// <para>
/// WebDAV has no POSIX permissions and no standard checksum, so <see cref="SetPermissionsAsync"/> and
/// <see cref="CalculateRemoteMd5Async"/> do nothing. The connect probe classifies the server from its
/// <c>Server</c> header and estimates the clock offset from its <c>Date</c> header. Neither is ever a
/// hard failure.
/// </para>
/// <para>
/// All operations are serialized through a single gate.
/// </para>
/// </remarks>
public sealed class WebDavRemoteTransport : IRemoteTransport
{
    /// <summary>
    /// Per-request limit in milliseconds that SendRequestAsync applies to each SendAsync call,
    /// which returns once the response headers arrive; PingAsync waits only a third of it.
    /// </summary>
    private const int RequestTimeoutMs = 30000;
    /// <summary>
    /// 81920 bytes (80 KiB), used both as the FileStream buffer size and as the copy buffer in the
    /// upload and download loops.
    /// </summary>
    private const int LocalBufferSize = 81920;
    /// <summary>
    /// Upper bound for ReadServerOffset: a Date header more than 24 hours away from the local clock
    /// is discarded and yields a zero offset.
    /// </summary>
    private static readonly TimeSpan MaxPlausibleOffset = TimeSpan.FromHours(24);
    /// <summary>
    /// WebDAV's XML namespace; ParseMultiStatus looks up every element name under it, so a
    /// multistatus body that uses another namespace yields no entries.
    /// </summary>
    private static readonly XNamespace DavNs = "DAV:";

    /// <summary>
    /// Single-slot semaphore taken by SerialAsync around each gated public operation. It is not
    /// reentrant, so code already inside a gated action must call ungated helpers such as
    /// CreateDirectoryRecursiveInternalAsync, not a public gated method, or it would wait on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Resolved parent directories that EnsureRemoteDirectoryAsync has already created or
    /// confirmed, compared case-insensitively. Cleared on each connect and pruned by
    /// DeleteDirectoryAsync.
    /// </summary>
    private readonly HashSet<string> _provisionedDirectories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means disconnected; EnsureConnected, PingAsync and SendRequestAsync all test it.
    /// </summary>
    private HttpClient? _client;
    /// <summary>
    /// Placeholder until ConnectAsync replaces it through BuildBaseUri; RequestUri keeps its
    /// scheme, host and port for every request.
    /// </summary>
    private Uri _baseUri = new("https://localhost/");
    /// <summary>
    /// Always starts with '/' and has no trailing slash unless it is exactly '/', because it is
    /// only ever set to this initial value or by NormalizeRemotePath.
    /// </summary>
    private string _remoteRoot = "/";
    /// <summary>
    /// Updated only after a successful connect probe or by DetectEnvironmentAsync.
    /// </summary>
    private ServerOsType _serverOs = ServerOsType.Unknown;
    /// <summary>
    /// Server clock minus local clock as estimated by ReadServerOffset; zero when unknown.
    /// </summary>
    private TimeSpan _serverTimeOffset = TimeSpan.Zero;

    /// <inheritdoc />
    public string EffectiveRemoteRoot => _remoteRoot;

    /// <inheritdoc />
    public async Task<ConnectionResult> ConnectAsync(ConnectionProfile profile, CancellationToken ct)
    {
        // The null check runs before the gate, so a null profile throws without waiting behind
        // other operations.
        ArgumentNullException.ThrowIfNull(profile);
        return await SerialAsync(ct, async () =>
        {
            // Any previous client is dropped first, so a reconnect never keeps the old connection
            // or credentials alive.
            await DisposeCurrentClientAsync().ConfigureAwait(false);

            // Base URI and root are replaced before the probe and stay replaced even if the probe
            // fails. The directory cache is cleared because directories confirmed on the previous
            // server or root say nothing about this one.
            _baseUri = BuildBaseUri(profile.Host, profile.Port);
            _remoteRoot = NormalizeRemotePath(profile.RemoteRoot);
            _provisionedDirectories.Clear();

            // A null username or secret becomes an empty string. PreAuthenticate lets the handler
            // send credentials with later requests once the first authentication challenge has
            // been answered, instead of waiting for a 401 each time.
            HttpClientHandler handler = new()
            {
                Credentials = new NetworkCredential(profile.Username ?? string.Empty, profile.PlaintextSecret ?? string.Empty),
                PreAuthenticate = true,
            };
            HttpClient client = new(handler, disposeHandler: true)
            {
                // No client-wide timeout; SendRequestAsync applies its own timeout to every request.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SyncMirror/1.0");
            // The client must be stored before the probe, because PropFindAsync sends through
            // _client via SendRequestAsync.
            _client = client;

            // Probe results go into locals and reach the fields only after the connection is
            // accepted, so a failed connect leaves _serverOs and _serverTimeOffset unchanged.
            ServerOsType serverOs = ServerOsType.Unknown;
            TimeSpan serverTimeOffset = TimeSpan.Zero;

            try
            {
                // A depth-0 PROPFIND against the remote root checks reachability and credentials;
                // a 404 still counts as a successful connection.
                using HttpResponseMessage probe = await PropFindAsync(_remoteRoot, 0, ct).ConfigureAwait(false);

                // The Server and Date headers are read even from an error response, but they are
                // kept only if the status check below passes.
                serverOs = ClassifyServerOs(probe);
                serverTimeOffset = ReadServerOffset(probe);
                // Any status other than 404 or 2xx, for example 401, is a failed connection:
                // BuildResponseExceptionAsync turns it into the message, and the client is
                // disposed so later calls fail EnsureConnected.
                if (probe.StatusCode != HttpStatusCode.NotFound && !probe.IsSuccessStatusCode)
                {
                    string message = await TranslateConnectFailureAsync(probe, profile).ConfigureAwait(false);
                    await DisposeCurrentClientAsync().ConfigureAwait(false);
                    return new ConnectionResult(false, message, null);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not turned into a ConnectionResult; it propagates after the
                // half-built client is released.
                await DisposeCurrentClientAsync().ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await DisposeCurrentClientAsync().ConfigureAwait(false);
                // Transport errors such as TimeoutException from SendRequestAsync or
                // HttpRequestException become a ConnectionResult with a readable message instead
                // of an exception.
                return new ConnectionResult(false, TranslateConnectionError(ex, profile), null);
            }

            _serverOs = serverOs;
            _serverTimeOffset = serverTimeOffset;

            // The separator and the two permission strings are fixed values, the same ones
            // DetectEnvironmentAsync returns.
            return new ConnectionResult(
                IsSuccess: true,
                ErrorMessage: null,
                Environment: new ServerEnvironment(_serverOs, _serverTimeOffset, '/', "0644", "0755"));
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ServerEnvironment> DetectEnvironmentAsync(CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            // Runs outside the try, so a disconnected transport throws instead of quietly
            // returning the stored values.
            EnsureConnected();
            try
            {
                using HttpResponseMessage response = await PropFindAsync(_remoteRoot, 0, ct).ConfigureAwait(false);
                // The status is not checked: even an error response carries the Server and Date
                // headers read here.
                _serverOs = ClassifyServerOs(response);
                TimeSpan offset = ReadServerOffset(response);
                // A zero offset, which ReadServerOffset also returns for a missing or implausible
                // Date header, does not overwrite an offset recorded earlier.
                if (offset != TimeSpan.Zero)
                {
                    _serverTimeOffset = offset;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Best-effort — keep whatever the last successful probe recorded.
            }

            return new ServerEnvironment(_serverOs, _serverTimeOffset, '/', "0644", "0755");
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DisconnectAsync()
    {
        // Runs without taking the gate and completes synchronously; the client is disposed and
        // nulled so later gated calls fail EnsureConnected.
        if (_client == null)
        {
            return Task.CompletedTask;
        }

        _client.Dispose();
        _client = null;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        // Reads _client without the gate, so a ping is not queued behind a running transfer; a
        // disconnected transport answers false instead of throwing.
        if (_client == null)
        {
            return false;
        }

        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The ping waits a third of the request timeout: 30000 / 3 = 10000 ms. When that
            // fires, the caller's token is not cancelled, and the general catch below turns the
            // cancellation into false.
            timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(RequestTimeoutMs / 3));
            using HttpResponseMessage response = await PropFindAsync(_remoteRoot, 0, timeoutCts.Token).ConfigureAwait(false);
            // A 404 on the root still means the server answered, matching ConnectAsync, which also
            // accepts 404.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. The ping's own timeout also cancels
            // the token SendRequestAsync is given, so it arrives here as an
            // OperationCanceledException and falls to the catch below.
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RemoteFileInfo>> ListDirectoryAsync(string remotePath, bool includeHidden, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            string resolved = ResolveRemotePath(remotePath);
            List<RemoteFileInfo> result = [];
            try
            {
                using HttpResponseMessage response = await PropFindAsync(resolved, 1, ct).ConfigureAwait(false);
                // A missing directory is an error here, unlike GetModifiedTimeAsync and
                // GetFileSizeAsync, which return null for 404.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new InvalidOperationException($"Cannot access '{remotePath}' — the remote directory does not exist, or the account cannot see it. ({resolved})");
                }

                await EnsurePropFindSuccessAsync(response, $"Cannot list the remote directory {remotePath}", resolved, ct).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The depth-1 answer includes the directory itself, which IsSelfReference filters
                // out; listing '/r/docs' skips the href '/r/docs/' and keeps '/r/docs/a.txt'.
                foreach (PropFindEntry entry in ParseMultiStatus(body))
                {
                    if (IsSelfReference(entry.HrefPath, resolved) || entry.Name is "." or "..")
                    {
                        continue;
                    }

                    // Hidden is decided only by a leading dot in the name: '.htaccess' is hidden
                    // and skipped unless includeHidden is true.
                    bool hidden = entry.Name.StartsWith('.');
                    if (!includeHidden && hidden)
                    {
                        continue;
                    }

                    // FullPath is the server path without its leading slash, so '/r/docs/a.txt'
                    // becomes 'r/docs/a.txt'. Directories report size 0, and a missing
                    // last-modified time becomes the current time through ToUtcOffset.
                    result.Add(new RemoteFileInfo(
                        Name: entry.Name,
                        FullPath: entry.HrefPath.TrimStart('/'),
                        SizeBytes: entry.IsDirectory ? 0L : entry.Length,
                        ModifiedTimeUtc: ToUtcOffset(entry.LastModified),
                        IsDirectory: entry.IsDirectory,
                        IsHidden: hidden));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException, including the 404 message above and the content-type
                // message from EnsurePropFindSuccessAsync, already reads as a user message and
                // passes through unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures go through TranslateException: socket and I/O errors become an
                // 'interrupted' message, while timeouts, HTTP errors and quota errors pass through
                // as they are.
                throw TranslateException(ex, "Cannot list the remote directory", resolved);
            }

            return result;
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> GetModifiedTimeAsync(string remotePath, CancellationToken ct)
    {
        return await SerialAsync<DateTimeOffset?>(ct, async () =>
        {
            EnsureConnected();
            string resolved = ResolveRemotePath(remotePath);
            try
            {
                using HttpResponseMessage response = await PropFindAsync(resolved, 0, ct).ConfigureAwait(false);
                // A missing path is a normal answer here and yields null rather than an exception.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                await EnsurePropFindSuccessAsync(response, "Cannot read the modification time", resolved, ct).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A depth-0 PROPFIND describes only the requested resource, so the first entry is
                // the target; an empty body yields null.
                PropFindEntry? entry = ParseMultiStatus(body).FirstOrDefault();
                return entry is null ? null : ToUtcOffset(entry.LastModified);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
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
        return await SerialAsync<long?>(ct, async () =>
        {
            EnsureConnected();
            string resolved = ResolveRemotePath(remotePath);
            try
            {
                using HttpResponseMessage response = await PropFindAsync(resolved, 0, ct).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                await EnsurePropFindSuccessAsync(response, "Cannot read the file size", resolved, ct).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                PropFindEntry? entry = ParseMultiStatus(body).FirstOrDefault();
                // A directory, or a response without a usable entry, yields null; a file without
                // getcontentlength reports 0 because ParseMultiStatus defaults the length.
                return entry is { IsDirectory: false } ? entry.Length : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, "Cannot read the file size", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// WebDAV has no standard way to obtain a checksum of a remote file, so no hash is returned.
    /// </remarks>
    public Task<string?> CalculateRemoteMd5Async(string remotePath, CancellationToken ct)
    {
        return Task.FromResult<string?>(null);
    }

    /// <inheritdoc />
    public async Task UploadFileAsync(string localFilePath, string remoteTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // Only the remote path is validated before the gate; a bad local path throws from FileInfo
        // or the existence check before any request is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteTargetFilePath);
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            FileInfo local = new(localFilePath);
            if (!local.Exists)
            {
                throw new FileNotFoundException($"Cannot upload {remoteTargetFilePath} — the local file does not exist.", localFilePath);
            }

            string targetPath = ResolveRemotePath(remoteTargetFilePath);
            // The suffix is appended to the full remote path, so '/r/site/a.css' is first written
            // as '/r/site/a.css.synctmp' in the same collection, and the MOVE below stays within
            // it.
            string tempTargetPath = targetPath + ".synctmp";
            // The parent is ensured before the try, so a failure here leaves no temp file to clean
            // up; thanks to the cache, a second upload into '/r/site' skips the PROPFIND/MKCOL
            // walk.
            await EnsureRemoteDirectoryAsync(GetParentPath(targetPath), ct).ConfigureAwait(false);

            try
            {
                // The local stream stays open across the PUT and the follow-up MOVE.
                await using FileStream localStream = new(local.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, LocalBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Speed is bytes per second since this point: 4,194,304 bytes after 2 s reports
                // 2,097,152. While no time has elapsed the speed is reported as 0, avoiding a
                // division by zero.
                DateTime started = DateTime.UtcNow;
                using (ProgressStreamContent content = new(localStream, LocalBufferSize, sent =>
                {
                    if (progress is null)
                    {
                        return;
                    }
                    double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                    progress.Report(new TransferProgress(remoteTargetFilePath, sent, local.Length, elapsed > 0 ? sent / elapsed : 0));
                }))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using HttpResponseMessage put = await SendAsync(new HttpMethod("PUT"), tempTargetPath, content, ct).ConfigureAwait(false);
                    // A failed PUT throws before the MOVE is attempted, and the catch below then
                    // deletes the temp path.
                    await EnsureUploadSuccessAsync(put, $"Cannot upload {remoteTargetFilePath}", tempTargetPath, ct).ConfigureAwait(false);
                }

                using HttpResponseMessage move = await SendMoveAsync(tempTargetPath, targetPath, ct).ConfigureAwait(false);
                // The error location names the final target path rather than the temp path.
                await EnsureUploadSuccessAsync(move, $"Cannot upload {remoteTargetFilePath}", targetPath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The temp file is removed even on cancellation; TryDeleteRemoteAsync ignores the
                // caller's token, so this cleanup request is still sent.
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                // Remove the temp file so a failed upload leaves no partial copy on the server.
                await TryDeleteRemoteAsync(tempTargetPath).ConfigureAwait(false);
                throw TranslateException(ex, $"Cannot upload {remoteTargetFilePath}", targetPath);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DownloadFileAsync(string remoteFilePath, string localTargetFilePath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // Only the local path is validated before the gate; ResolveRemotePath maps an empty remote
        // path to the remote root.
        ArgumentException.ThrowIfNullOrWhiteSpace(localTargetFilePath);
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            string resolvedPath = ResolveRemotePath(remoteFilePath);
            // The temp file sits next to the target, so 'data/a.css' downloads into
            // 'data/a.css.synctmp' and the final swap stays in one directory.
            string tempLocalPath = localTargetFilePath + ".synctmp";
            try
            {
                string localFullPath = Path.GetFullPath(localTargetFilePath);
                string? localDirectory = Path.GetDirectoryName(localFullPath);
                if (!string.IsNullOrEmpty(localDirectory))
                {
                    // Creating the parent first lets the temp file open in a directory that did
                    // not exist yet.
                    Directory.CreateDirectory(localDirectory);
                }

                // SendRequestAsync returns as soon as the headers arrive, so Content-Length is known
                // for progress while the body is streamed below.
                using HttpResponseMessage response = await SendAsync(HttpMethod.Get, resolvedPath, null, ct).ConfigureAwait(false);
                // A 404 becomes InvalidOperationException, which the matching catch rethrows after
                // deleting the temp file.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new InvalidOperationException($"Cannot download {remoteFilePath} — the file no longer exists on the server. ({resolvedPath})");
                }
                await EnsureTransferSuccessAsync(response, $"Cannot download {remoteFilePath}", resolvedPath, ct).ConfigureAwait(false);

                // -1 marks a response without Content-Length; progress then reports a total of 0
                // through Math.Max.
                long total = response.Content.Headers.ContentLength ?? -1;
                // An empty file is written straight to the target with no temp file or swap, and
                // the method returns without reading the remote modification time.
                if (total == 0)
                {
                    await File.WriteAllBytesAsync(localFullPath, [], ct).ConfigureAwait(false);
                    return;
                }

                // Both streams close at the end of this block, before SwapLocalFileAtomically
                // moves the temp file; the handle opened with FileShare.None would otherwise still
                // hold it.
                await using (Stream networkStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (FileStream localStream = new(tempLocalPath, FileMode.Create, FileAccess.Write, FileShare.None, LocalBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    DateTime started = DateTime.UtcNow;
                    byte[] buffer = new byte[LocalBufferSize];
                    long received = 0;
                    int read;
                    // The loop ends when ReadAsync returns 0 at the end of the body, whether or
                    // not Content-Length was sent.
                    while ((read = await networkStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        await localStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        received += read;
                        if (progress is not null)
                        {
                            double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                            progress.Report(new TransferProgress(remoteFilePath, received, Math.Max(0, total), elapsed > 0 ? received / elapsed : 0));
                        }
                    }

                    await localStream.FlushAsync(ct).ConfigureAwait(false);
                }

                // Reached only after the whole body is on disk and flushed, so the target is never
                // touched while the body is still arriving.
                SwapLocalFileAtomically(tempLocalPath, localTargetFilePath);

                // Best-effort timestamp preservation; the download itself already succeeded. The gate
                // is already held here, so the modification time is read directly.
                try
                {
                    using HttpResponseMessage stat = await PropFindAsync(resolvedPath, 0, ct).ConfigureAwait(false);
                    await EnsurePropFindSuccessAsync(stat, "Cannot read the modification time", resolvedPath, ct).ConfigureAwait(false);
                    PropFindEntry? entry = ParseMultiStatus(await stat.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).FirstOrDefault();
                    if (entry is not null)
                    {
                        File.SetLastWriteTimeUtc(localTargetFilePath, ToUtcOffset(entry.LastModified).UtcDateTime);
                    }
                }
                catch
                {
                }
            }
            catch (OperationCanceledException)
            {
                // Every failure path deletes the local temp file; after a successful swap it no
                // longer exists, so the delete does nothing.
                TryDeleteLocalFile(tempLocalPath);
                throw;
            }
            catch (InvalidOperationException)
            {
                TryDeleteLocalFile(tempLocalPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteLocalFile(tempLocalPath);
                throw TranslateException(ex, $"Cannot download {remoteFilePath}", resolvedPath);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The WebDAV MOVE method renames entirely on the server; <c>Overwrite: T</c> replaces an
    /// existing target.
    /// </remarks>
    public async Task AtomicRenameAsync(string sourceRemotePath, string destinationRemotePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            // Both paths are resolved independently, so each may be relative to the root or
            // already include it.
            string source = ResolveRemotePath(sourceRemotePath);
            string destination = ResolveRemotePath(destinationRemotePath);
            try
            {
                using HttpResponseMessage move = await SendMoveAsync(source, destination, ct).ConfigureAwait(false);
                // A 404 answer becomes the 'no longer exists' message from
                // BuildResponseExceptionAsync, named after the destination path.
                await EnsureTransferSuccessAsync(move, $"Cannot rename {sourceRemotePath}", destination, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, $"Cannot rename {sourceRemotePath}", destination);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteFileAsync(string remoteFilePath, CancellationToken ct)
    {
        await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            string resolved = ResolveRemotePath(remoteFilePath);
            try
            {
                using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, resolved, null, ct).ConfigureAwait(false);
                // Deleting a missing file counts as success, so the call can be repeated without
                // error.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return; // already gone
                }

                await EnsureTransferSuccessAsync(response, $"Cannot delete {remoteFilePath}", resolved, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, $"Cannot delete {remoteFilePath}", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// WebDAV DELETE removes a collection together with everything under it. A non-recursive call
    /// therefore lists the children with a depth-1 PROPFIND first and refuses to delete a directory
    /// that is not empty.
    /// </remarks>
    public async Task<bool> DeleteDirectoryAsync(string remotePath, bool recursive, CancellationToken ct)
    {
        return await SerialAsync(ct, async () =>
        {
            EnsureConnected();
            string resolved = ResolveRemotePath(remotePath);
            // Guards the root: an empty path or '/' resolves to _remoteRoot and is refused, as is
            // any spelling of the root that differs only in case or slashes; with root '/srv/www',
            // 'srv/WWW/' is refused.
            if (resolved.Trim('/').Length == 0 || string.Equals(resolved.TrimEnd('/'), _remoteRoot.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Refusing to delete the remote root directory ({resolved}).");
            }

            try
            {
                // The depth-0 probe separates a missing directory (false, no exception) from other
                // errors; a failed status throws before any DELETE is sent.
                using (HttpResponseMessage probe = await PropFindAsync(resolved, 0, ct).ConfigureAwait(false))
                {
                    if (probe.StatusCode == HttpStatusCode.NotFound)
                    {
                        return false; // nothing to do, nothing to raise
                    }
                    await EnsureTransferSuccessAsync(probe, $"Cannot delete the remote directory {remotePath}", resolved, ct).ConfigureAwait(false);
                }

                if (!recursive)
                {
                    using HttpResponseMessage childProbe = await PropFindAsync(resolved, 1, ct).ConfigureAwait(false);
                    await EnsureTransferSuccessAsync(childProbe, $"Cannot delete the remote directory {remotePath}", resolved, ct).ConfigureAwait(false);
                    string body = await childProbe.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // Any entry besides the directory itself means it has children, so a single
                    // '/r/old/.keep' is enough to refuse; hidden files count here.
                    if (ParseMultiStatus(body).Any(e => !IsSelfReference(e.HrefPath, resolved)))
                    {
                        throw new InvalidOperationException($"Cannot delete the remote directory {remotePath} — it is not empty and recursive deletion was not requested. ({resolved})");
                    }
                }

                using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, resolved, null, ct).ConfigureAwait(false);
                // Directories cached as created that lay in the deleted one must be created again by a later upload.
                _provisionedDirectories.RemoveWhere(d => d.Equals(resolved, StringComparison.OrdinalIgnoreCase) || d.StartsWith(resolved + "/", StringComparison.OrdinalIgnoreCase));
                // The prune above matches prefixes with a trailing '/': deleting '/r/a' drops
                // '/r/a' and '/r/a/b' but keeps '/r/ab'. A 404 here means the directory vanished
                // after the probe and reports false.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }
                await EnsureTransferSuccessAsync(response, $"Cannot delete the remote directory {remotePath}", resolved, ct).ConfigureAwait(false);
                // true only after a 2xx answer to the DELETE.
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, $"Cannot delete the remote directory {remotePath}", resolved);
            }
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CreateDirectoryRecursiveAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        // Holds the gate for the whole segment walk, so no other operation interleaves between its
        // probes and MKCOL requests.
        await SerialAsync(ct, () => CreateDirectoryRecursiveInternalAsync(remoteDirectoryPath, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Ungated core of <see cref="CreateDirectoryRecursiveAsync"/>, also used by
    /// <see cref="UploadFileAsync"/> while it already holds the gate.
    /// </summary>
    private async Task CreateDirectoryRecursiveInternalAsync(string remoteDirectoryPath, CancellationToken ct)
    {
        EnsureConnected();
        string resolved = ResolveRemotePath(remoteDirectoryPath);
        // The walk starts at the server root, not at _remoteRoot: '/srv/www/a/b' is probed as
        // '/srv', '/srv/www', '/srv/www/a' and '/srv/www/a/b'. With a root of '/', an empty path
        // yields no segments and nothing is sent.
        string[] segments = resolved.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string cursor = string.Empty;
        foreach (string segment in segments)
        {
            cursor = cursor.Length == 0 ? "/" + segment : cursor + "/" + segment;
            bool exists;
            try
            {
                using HttpResponseMessage probe = await PropFindAsync(cursor, 0, ct).ConfigureAwait(false);
                // Any 2xx answer, including 207, counts as existing; 404, other statuses and
                // request errors other than cancellation fall through to MKCOL.
                exists = probe.IsSuccessStatusCode;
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
            {
                continue;
            }

            try
            {
                using HttpResponseMessage mkcol = await SendAsync(new HttpMethod("MKCOL"), cursor, null, ct).ConfigureAwait(false);
                if (mkcol.StatusCode == HttpStatusCode.MethodNotAllowed)
                {
                    continue; // already existed on a server whose PROPFIND probe answered it oddly
                }
                // Any other non-2xx MKCOL answer throws, so the remaining segments are not
                // attempted.
                await EnsureTransferSuccessAsync(mkcol, $"Cannot create the remote directory {cursor}", cursor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TranslateException(ex, $"Cannot create the remote directory {cursor}", cursor);
            }
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// No-op — WebDAV defines no POSIX permissions.
    /// </remarks>
    public Task SetPermissionsAsync(string remotePath, string unixOctalPermissions, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // After the gate is disposed, a further gated call throws ObjectDisposedException from
        // WaitAsync.
        await DisposeCurrentClientAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// Throws InvalidOperationException, which the operations' catch blocks rethrow unchanged.
    /// </summary>
    private void EnsureConnected()
    {
        if (_client == null)
        {
            throw new InvalidOperationException("Not connected to the remote host. Reconnect before attempting any transfer.");
        }
    }

    /// <summary>
    /// An explicit http:// prefix or port 80 selects plain HTTP; anything else uses HTTPS. Without a
    /// port the scheme's default port is used.
    /// </summary>
    private static Uri BuildBaseUri(string host, int port)
    {
        string trimmed = (host ?? string.Empty).Trim().TrimEnd('/');
        bool schemeExplicitHttp = trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        bool schemeExplicitHttps = trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        string bare = schemeExplicitHttp ? trimmed["http://".Length..] : schemeExplicitHttps ? trimmed["https://".Length..] : trimmed;
        bare = bare.TrimEnd('/');

        string scheme = schemeExplicitHttp || port == 80 ? "http" : "https";
        int resolvedPort = port > 0 ? port : scheme == "http" ? 80 : 443;
        return new Uri($"{scheme}://{bare}:{resolvedPort}");
    }

    /// <summary>
    /// Builds the request <see cref="Uri"/> for a resolved remote path, escaping each path segment.
    /// </summary>
    private Uri RequestUri(string resolvedRemotePath)
    {
        // Each segment is escaped on its own, so '/' stays a separator while spaces are encoded:
        // '/r/my file.txt' becomes path '/r/my%20file.txt', and an empty path becomes '/'. Only
        // the path of _baseUri is replaced.
        string[] segments = resolvedRemotePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string escaped = string.Join("/", segments.Select(Uri.EscapeDataString));
        UriBuilder builder = new(_baseUri)
        {
            Path = "/" + escaped,
        };
        return builder.Uri;
    }

    /// <summary>
    /// Maps a caller path onto the configured remote root. A path that already starts with the root
    /// is taken as is. When the root contains a <c>public_html</c> segment, a path that starts at
    /// that segment is re-based onto the root. Anything else is joined to the root as a relative path.
    /// </summary>
    private string ResolveRemotePath(string remotePath)
    {
        // Backslashes become slashes first, so 'css\a.css' is handled like 'css/a.css'; null,
        // blank or '/' maps to the root.
        string normalized = (remotePath ?? string.Empty).Replace('\\', '/').Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "/")
        {
            return _remoteRoot;
        }

        string relative = normalized.Trim('/');
        string trimmedRoot = _remoteRoot.Trim('/');
        if (string.Equals(relative, trimmedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return _remoteRoot;
        }

        // Already includes the configured root.
        if (relative.StartsWith(trimmedRoot + "/", StringComparison.OrdinalIgnoreCase))
        {
            // With root '/srv/www/public_html/site', both 'srv/www/public_html/site/x' and
            // '/srv/www/public_html/site/x' return '/srv/www/public_html/site/x'.
            return "/" + relative;
        }

        // The root embeds a hosting docroot; a path given from that docroot downwards is re-based
        // onto the root.
        int docrootIndex = trimmedRoot.IndexOf("public_html", StringComparison.OrdinalIgnoreCase);
        if (docrootIndex >= 0)
        {
            string docroot = trimmedRoot[docrootIndex..];
            if (relative.StartsWith(docroot + "/", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = relative[(docroot.Length + 1)..];
                return CombinePath(_remoteRoot, suffix);
            }
        }

        // Everything else is relative: 'css/a.css' also becomes
        // '/srv/www/public_html/site/css/a.css'. Leading slashes were trimmed above, so
        // '/css/a.css' is treated as relative too.
        return CombinePath(_remoteRoot, relative);
    }

    /// <summary>
    /// Makes a path absolute with no trailing slash: 'srv\www\' becomes '/srv/www', and blank or
    /// all-slash input becomes '/'. Doubled slashes inside the path are kept.
    /// </summary>
    private static string NormalizeRemotePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        string normalized = path.Replace('\\', '/').TrimEnd('/');
        if (normalized.Length == 0)
        {
            return "/";
        }

        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }

    /// <summary>
    /// Joins with one slash at the seam: ('/', 'a') gives '/a', ('/r/', '/a') gives '/r/a', and an
    /// empty child returns the base without its trailing slash, or '/' for the root.
    /// </summary>
    private static string CombinePath(string basePath, string child)
    {
        string baseTrimmed = basePath == "/" ? string.Empty : basePath.TrimEnd('/');
        string childTrimmed = (child ?? string.Empty).TrimStart('/');
        if (childTrimmed.Length == 0)
        {
            return basePath == "/" ? "/" : baseTrimmed;
        }

        string combined = baseTrimmed.Length == 0 ? "/" + childTrimmed : baseTrimmed + "/" + childTrimmed;
        return combined.Length == 0 ? "/" : combined;
    }

    /// <summary>
    /// '/r/a/b.txt' gives '/r/a'; a file directly under the server root, or a path without any
    /// slash, gives '/'.
    /// </summary>
    private static string GetParentPath(string remoteFilePath)
    {
        string trimmed = (remoteFilePath ?? string.Empty).TrimEnd('/');
        int idx = trimmed.LastIndexOf('/');
        return idx > 0 ? trimmed[..idx] : "/";
    }

    /// <summary>A PROPFIND body requesting the properties <see cref="ParseMultiStatus"/> reads.</summary>
    private static string PropFindBody() =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\">" +
        "<D:prop>" +
        "<D:getcontentlength/>" +
        "<D:getlastmodified/>" +
        "<D:resourcetype/>" +
        "</D:prop>" +
        "</D:propfind>";

    /// <summary>
    /// Any nonzero depth is sent as '1', so depth 'infinity' is never requested. SendRequestAsync
    /// disposes the request together with its body.
    /// </summary>
    private async Task<HttpResponseMessage> PropFindAsync(string resolvedRemotePath, int depth, CancellationToken ct)
    {
        using StringContent content = new(PropFindBody(), System.Text.Encoding.UTF8, "application/xml");
        HttpRequestMessage request = new(new HttpMethod("PROPFIND"), RequestUri(resolvedRemotePath));
        request.Headers.Add("Depth", depth == 0 ? "0" : "1");
        request.Content = content;
        return await SendRequestAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// WebDAV MOVE takes the target as an absolute URI in the <c>Destination</c> header.
    /// </summary>
    private async Task<HttpResponseMessage> SendMoveAsync(string sourceResolvedPath, string destinationResolvedPath, CancellationToken ct)
    {
        // The Destination header is built from the same base URI, so the rename stays on the same
        // server; 'T' lets an existing target be replaced, which the upload's final MOVE needs
        // when a file already exists.
        HttpRequestMessage request = new(new HttpMethod("MOVE"), RequestUri(sourceResolvedPath));
        request.Headers.Add("Destination", RequestUri(destinationResolvedPath).AbsoluteUri);
        request.Headers.Add("Overwrite", "T");
        return await SendRequestAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// content stays null for GET, DELETE and MKCOL; a supplied content is attached to the request
    /// and is disposed along with it in SendRequestAsync.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string resolvedRemotePath, HttpContent? content, CancellationToken ct)
    {
        HttpRequestMessage request = new(method, RequestUri(resolvedRemotePath));
        if (content != null)
        {
            request.Content = content;
        }
        return await SendRequestAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a request with a per-request timeout linked to the caller's token and returns once the
    /// response headers have arrived. A timeout is reported as <see cref="TimeoutException"/>, while
    /// the caller's own cancellation still surfaces as <see cref="OperationCanceledException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using (request)
        {
            // Reads the client once into a local, so the whole send uses a single instance.
            HttpClient client = _client ?? throw new InvalidOperationException("Not connected to the remote host. Reconnect before attempting any transfer.");
            using CancellationTokenSource timeoutCts = new(RequestTimeoutMs);
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            try
            {
                // The timer started when timeoutCts was created, so the 30000 ms cover the whole
                // send up to the response headers; for a PUT that includes writing the request
                // body.
                return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException oce) when (!ct.IsCancellationRequested)
            {
                // The filter separates the two sources: if the caller's token is not cancelled,
                // the timer fired. HttpClient's own timeout is set to infinite in ConnectAsync, so
                // it cannot be the source.
                throw new TimeoutException("The WebDAV server timed out while responding.", oce);
            }
        }
    }

    /// <summary>
    /// Throws a translated exception for any response outside the 2xx range.
    /// </summary>
    private static async Task EnsureTransferSuccessAsync(HttpResponseMessage response, string action, string resolvedPath, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        throw await BuildResponseExceptionAsync(response, action, resolvedPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// PUT and MOVE answer <c>201 Created</c> or <c>204 No Content</c>, both inside the 2xx range
    /// <see cref="EnsureTransferSuccessAsync"/> accepts.
    /// </summary>
    private static async Task EnsureUploadSuccessAsync(HttpResponseMessage response, string action, string resolvedPath, CancellationToken ct)
    {
        await EnsureTransferSuccessAsync(response, action, resolvedPath, ct).ConfigureAwait(false);
    }

    private static async Task EnsurePropFindSuccessAsync(HttpResponseMessage response, string action, string resolvedPath, CancellationToken ct)
    {
        // 207 Multi-Status, the normal PROPFIND answer, is in the 2xx range; 404 is not special
        // here, and callers that accept it check for it before calling.
        if (response.StatusCode != HttpStatusCode.MultiStatus && !response.IsSuccessStatusCode)
        {
            throw await BuildResponseExceptionAsync(response, action, resolvedPath, ct).ConfigureAwait(false);
        }

        // A host without WebDAV may answer an unknown method with 200 and an HTML page, so the
        // response must also declare an XML or DAV content type.
        string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        // 'application/xml' and 'text/xml' pass and 'text/html' fails; a missing Content-Type
        // becomes the empty string and fails too.
        if (!contentType.Contains("xml", StringComparison.OrdinalIgnoreCase) && !contentType.Contains("dav", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{action} — the server responded with '{contentType}' instead of WebDAV XML. WebDAV may not be enabled or configured on this port. ({resolvedPath})");
        }
    }

    /// <summary>
    /// Builds an exception for a non-success response: login, missing-path, permission and quota
    /// statuses get a plain-language message, anything else reports the status code and the start of
    /// the response body.
    /// </summary>
    private static async Task<Exception> BuildResponseExceptionAsync(HttpResponseMessage response, string action, string resolvedPath, CancellationToken ct)
    {
        string location = string.IsNullOrWhiteSpace(resolvedPath) ? string.Empty : $" ({resolvedPath})";
        string body;
        // A body that cannot be read does not mask the status; only the detail is lost.
        try
        {
            body = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
        }
        catch
        {
            body = string.Empty;
        }

        // Only the generic branch shows the body: trimmed and cut to 300 characters plus an
        // ellipsis, so a long HTML error page stays out of the message.
        if (body.Length > 300)
        {
            body = body[..300] + "…";
        }

        string detail = body.Length == 0 ? location : $": {body}{location}";

        // Quota maps to StorageQuotaExceededException, the generic case to HttpRequestException
        // and the rest to InvalidOperationException; TranslateException passes all three types
        // through unchanged.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.ProxyAuthenticationRequired =>
                new InvalidOperationException($"{action} — the server rejected the login credentials.{location}"),
            HttpStatusCode.NotFound =>
                new InvalidOperationException($"{action} — the file or directory no longer exists on the server.{location}"),
            HttpStatusCode.Forbidden or HttpStatusCode.Locked =>
                new InvalidOperationException($"{action} — permission denied or the target is locked on the server.{location}"),
            HttpStatusCode.InsufficientStorage =>
                new StorageQuotaExceededException($"{action} — server storage is full (507).{location}"),
            _ =>
                new HttpRequestException($"{action} — the server responded with HTTP {(int)response.StatusCode}.{detail}"),
        };
    }

    private async Task<string> TranslateConnectFailureAsync(HttpResponseMessage response, ConnectionProfile profile)
    {
        string endpoint = $"{profile.Host}:{profile.Port}";
        // CancellationToken.None lets the error body be read whatever state the connect token is
        // in, and _remoteRoot names the probed path.
        Exception translated = await BuildResponseExceptionAsync(response, $"Cannot connect to {endpoint}", _remoteRoot, CancellationToken.None).ConfigureAwait(false);
        return translated.Message;
    }

    /// <summary>
    /// Parses a PROPFIND multistatus body into one entry per <c>response</c> element that carries a
    /// href and a property set.
    /// </summary>
    private static List<PropFindEntry> ParseMultiStatus(string body)
    {
        List<PropFindEntry> result = [];
        // An empty body gives no entries, which GetModifiedTimeAsync and GetFileSizeAsync turn
        // into null.
        if (string.IsNullOrWhiteSpace(body))
        {
            return result;
        }

        XDocument document;
        try
        {
            // Non-XML data, such as an HTML page served with an XML content type, surfaces as
            // InvalidOperationException with the parse error as its inner exception.
            document = XDocument.Parse(body);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Cannot parse the WebDAV server response — the server returned non-XML data. Verify that WebDAV (Web Disk) is enabled on this host and port.", ex);
        }

        // Only direct 'response' children of the root element are read; a body with another layout
        // yields an empty list.
        foreach (XElement response in document.Root?.Elements(DavNs + "response") ?? Enumerable.Empty<XElement>())
        {
            string href = Uri.UnescapeDataString((response.Element(DavNs + "href")?.Value ?? string.Empty).Trim());
            if (href.Length == 0)
            {
                continue;
            }

            // A server may answer with an absolute URI; only its path is kept.
            string pathOnly = href;
            if (Uri.TryCreate(href, UriKind.Absolute, out Uri? absolute))
            {
                pathOnly = absolute.AbsolutePath;
            }
            pathOnly = Uri.UnescapeDataString(pathOnly);
            string[] segments = pathOnly.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The name is the last non-empty segment, so '/r/docs/' gives 'docs', and the server
            // root '/' gives an empty name.
            string name = segments.Length == 0 ? string.Empty : Uri.UnescapeDataString(segments[^1]);

            // Only the first propstat's prop is read; a response without one is skipped.
            XElement? prop = response.Elements(DavNs + "propstat").Elements(DavNs + "prop").FirstOrDefault();
            if (prop is null)
            {
                continue;
            }

            // A directory is one whose resourcetype holds a DAV: collection element; anything
            // else, including a missing resourcetype, is a file.
            bool isDirectory = prop.Element(DavNs + "resourcetype")?.Element(DavNs + "collection") != null;
            long length = 0;
            string? rawLength = prop.Element(DavNs + "getcontentlength")?.Value;
            if (!string.IsNullOrWhiteSpace(rawLength))
            {
                // A missing or unparsable length stays 0, and a negative one is clamped to 0 when
                // the entry is built.
                _ = long.TryParse(rawLength.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out length);
            }

            // MinValue marks an unknown time, which ToUtcOffset later turns into the current time.
            // A failed TryParse also leaves MinValue, since that equals DateTimeOffset's default.
            DateTimeOffset lastModified = DateTimeOffset.MinValue;
            string? rawModified = prop.Element(DavNs + "getlastmodified")?.Value;
            if (!string.IsNullOrWhiteSpace(rawModified))
            {
                // RFC 1123, RFC 850 and ISO 8601 forms; anything else falls back to a lenient parse.
                string[] formats = ["r", "dddd, dd-MMM-yy HH:mm:ss 'GMT'", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ"];
                // AssumeUniversal reads a value without a zone as UTC, and AdjustToUniversal
                // returns it with a zero offset.
                if (!DateTimeOffset.TryParseExact(
                        rawModified.Trim(),
                        formats,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out lastModified))
                {
                    _ = DateTimeOffset.TryParse(
                        rawModified.Trim(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out lastModified);
                }
            }

            result.Add(new PropFindEntry(
                HrefPath: pathOnly,
                Name: name,
                IsDirectory: isDirectory,
                Length: Math.Max(0, length),
                LastModified: lastModified));
        }

        return result;
    }

    /// <summary>
    /// A depth-1 PROPFIND also reports the requested collection itself; comparing the href with the
    /// request path keeps that entry out of listings.
    /// </summary>
    private static bool IsSelfReference(string hrefPath, string resolvedRequestPath)
    {
        // NormalizeRemotePath drops the trailing slash on collection hrefs, so '/r/docs/' matches
        // a request for '/r/docs'; the compare ignores case.
        return string.Equals(NormalizeRemotePath(hrefPath), resolvedRequestPath, StringComparison.OrdinalIgnoreCase);
    }

    private static ServerOsType ClassifyServerOs(HttpResponseMessage response)
    {
        string headerValue = string.Empty;
        try
        {
            // Reading the typed header collection is guarded; a failure there classifies as
            // Unknown.
            if (response.Headers.Server.Count > 0)
            {
                headerValue = string.Join(" ", response.Headers.Server);
            }
        }
        catch
        {
            return ServerOsType.Unknown;
        }

        // Windows markers are tested first, so a header such as 'Apache (Win32)' counts as
        // Windows, not Unix; matching is by case-insensitive substring.
        if (headerValue.Contains("microsoft", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("iis", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("win32", StringComparison.OrdinalIgnoreCase))
        {
            return ServerOsType.Windows;
        }

        if (headerValue.Contains("apache", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("nginx", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("lighttpd", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("unix", StringComparison.OrdinalIgnoreCase)
            || headerValue.Contains("linux", StringComparison.OrdinalIgnoreCase))
        {
            return ServerOsType.Unix;
        }

        // No Server header, or one with no known marker, gives Unknown.
        return ServerOsType.Unknown;
    }

    /// <summary>
    /// Estimates the server clock offset from the response <c>Date</c> header. A missing header, an
    /// unreadable value or an offset of more than 24 hours yields <see cref="TimeSpan.Zero"/>.
    /// </summary>
    private static TimeSpan ReadServerOffset(HttpResponseMessage response)
    {
        try
        {
            DateTimeOffset? serverDate = response.Headers.Date;
            if (!serverDate.HasValue)
            {
                return TimeSpan.Zero;
            }

            // Positive means the server clock is ahead: a Date 90 s after local now gives
            // +00:01:30, while one 30 hours away gives zero. The header has one-second resolution
            // and includes network delay, so the estimate is coarse.
            TimeSpan raw = serverDate.Value - DateTimeOffset.UtcNow;
            return raw.Duration() <= MaxPlausibleOffset ? raw : TimeSpan.Zero;
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    private async Task EnsureRemoteDirectoryAsync(string directoryPath, CancellationToken ct)
    {
        // Keyed by the resolved parent path; a hit skips every request.
        if (_provisionedDirectories.Contains(directoryPath))
        {
            return;
        }
        await CreateDirectoryRecursiveInternalAsync(directoryPath, ct).ConfigureAwait(false);
        // Added only after the walk finishes without throwing, so a failed creation is tried again
        // on the next upload.
        _provisionedDirectories.Add(directoryPath);
    }

    /// <summary>Best-effort cleanup of a just-written temp file; never surfaces a failure to the caller, whose primary exception is what matters.</summary>
    private async Task TryDeleteRemoteAsync(string remotePath)
    {
        // CancellationToken.None lets cleanup run after the caller cancelled, still bounded by
        // SendRequestAsync's 30000 ms timer. Any status is ignored, including 404 when the PUT
        // never created the file.
        try
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Delete, remotePath, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>Streams a local file as a PUT body while reporting how much has been handed off to the client stack so far.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        /// <summary>
        /// The source stream is not owned: this class never disposes it, and UploadFileAsync closes
        /// it.
        /// </summary>
        private readonly Stream _source;
        private readonly int _bufferSize;
        private readonly Action<long> _report;

        public ProgressStreamContent(Stream source, int bufferSize, Action<long> report)
        {
            _source = source;
            _bufferSize = bufferSize;
            _report = report;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            byte[] buffer = new byte[_bufferSize];
            long sent = 0;
            int read;
            // Reports the running total after each write, so a 200,000-byte file with an
            // 81920-byte buffer reports 81920, 163840 and 200000.
            while ((read = await _source.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                sent += read;
                _report(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            try
            {
                // The bytes left from the current position become the Content-Length; if the
                // stream cannot report them, false lets HttpClient send without a declared length.
                length = _source.Length - _source.Position;
                return true;
            }
            catch
            {
                length = 0;
                return false;
            }
        }
    }

    /// <summary>
    /// LastModified is DateTimeOffset.MinValue when the server gave no readable time, and Length is
    /// never negative.
    /// </summary>
    private sealed record PropFindEntry(string HrefPath, string Name, bool IsDirectory, long Length, DateTimeOffset LastModified);

    /// <summary>
    /// Moves the downloaded temp file over the target, clearing read-only and hidden attributes on an
    /// existing target first. If the move fails, the temp file is copied over the target and removed.
    /// </summary>
    private static void SwapLocalFileAtomically(string temporaryPath, string targetPath)
    {
        // The directory is created here as well, so the swap does not depend on the caller having
        // done it.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(targetPath))
        {
            FileAttributes originalAttributes = File.GetAttributes(targetPath);
            // Only ReadOnly and Hidden are cleared and the other flags kept, so ReadOnly|Archive
            // becomes Archive.
            if ((originalAttributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
            {
                File.SetAttributes(targetPath, originalAttributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden);
            }
        }

        try
        {
            // On UnauthorizedAccessException or IOException from the move, the temp file is copied
            // over the target and then deleted.
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            File.Copy(temporaryPath, targetPath, overwrite: true);
            TryDeleteLocalFile(temporaryPath);
        }
    }

    private static void TryDeleteLocalFile(string localPath)
    {
        // Swallows every failure, so cleanup never replaces the exception being propagated.
        try
        {
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>A missing modification time (<see cref="DateTimeOffset.MinValue"/>) becomes the current time rather than year 1.</summary>
    private DateTimeOffset ToUtcOffset(DateTimeOffset value)
    {
        if (value == DateTimeOffset.MinValue)
        {
            return DateTimeOffset.UtcNow;
        }

        // The offset is rounded to whole minutes, since a DateTimeOffset offset must be a whole
        // number of minutes; 90 s, i.e. 1.5 minutes, rounds to 2. ToUniversalTime then returns the
        // value with a zero offset.
        TimeSpan offset = TimeSpan.FromMinutes(Math.Round(_serverTimeOffset.TotalMinutes));
        return value.ToOffset(offset).ToUniversalTime();
    }

    private async Task<T> SerialAsync<T>(CancellationToken ct, Func<Task<T>> action)
    {
        // The wait sits outside the try: if ct cancels it, the gate was never taken and must not
        // be released.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An exception from the action propagates after the finally releases the gate, so a
            // failed operation does not block later ones.
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Same as the generic overload, for actions without a result.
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

    private async Task DisposeCurrentClientAsync()
    {
        if (_client is null)
        {
            return;
        }
        try
        {
            _client.Dispose();
        }
        catch
        {
            // Disposing an already-dead client during cleanup must not hide the original cause.
        }
        // Nulling the field makes EnsureConnected and PingAsync treat the transport as
        // disconnected.
        _client = null;
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private static string TranslateConnectionError(Exception ex, ConnectionProfile profile)
    {
        string endpoint = $"{profile.Host}:{profile.Port}";
        // Checked first, so a 401 carried on an HttpRequestException reports a login failure
        // rather than an unreachable host.
        if (ex is HttpRequestException http)
        {
            if (http.StatusCode == HttpStatusCode.Unauthorized)
            {
                return $"Login to {endpoint} failed — the server rejected the username or password.";
            }
        }
        // Any other HttpRequestException, direct or as an inner exception, is reported as a
        // reachability failure.
        if (ex is HttpRequestException || ex.InnerException is HttpRequestException)
        {
            return $"Cannot reach {endpoint} — the host is unreachable or refused the connection.";
        }
        if (ex is SocketException)
        {
            return $"Cannot reach {endpoint} — the host is unreachable or refused the connection.";
        }
        // TimeoutException comes from SendRequestAsync when its 30000 ms timer fires.
        if (ex is TimeoutException)
        {
            return $"Connection to {endpoint} timed out — the host did not respond in time.";
        }
        // Everything else, such as an XML parse failure, gets the generic protocol message.
        return $"Cannot connect to {endpoint} — the host does not support the requested protocol or is behaving unexpectedly.";
    }

    private static Exception TranslateException(Exception ex, string action, string remotePath)
    {
        // These types already carry a message built for the user and are returned unchanged; the
        // rest are wrapped, with the original kept as the inner exception.
        if (ex is StorageQuotaExceededException or HttpRequestException or TimeoutException or InvalidOperationException)
        {
            return ex;
        }
        string location = string.IsNullOrWhiteSpace(remotePath) ? string.Empty : $" ({remotePath})";
        // A SocketException for action 'Cannot upload a.txt' and path '/r/a.txt' becomes 'Cannot
        // upload a.txt — the connection was interrupted while transferring. (/r/a.txt)'.
        if (ex is SocketException || ex is IOException)
        {
            return new InvalidOperationException($"{action} — the connection was interrupted while transferring.{location}", ex);
        }
        return new InvalidOperationException($"{action} — a network or server error occurred.{location}", ex);
    }
}
