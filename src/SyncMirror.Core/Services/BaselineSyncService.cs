using SyncMirror.Core.Engine;
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Services;

/// <summary>
/// Handles baseline synchronization at application startup.
/// Compares local and server files to determine:
/// - Files missing locally (to download)
/// - Files missing on server (to upload)
/// - Files newer locally (to upload)
/// - Files newer on server (to download)
/// </summary>
public sealed class BaselineSyncService
{
    private readonly IRemoteTransport _transport;
    private readonly ProjectProfile _profile;
    private readonly IReadOnlyList<string> _localCloak;
    private readonly IReadOnlyList<string> _serverCloak;

    public BaselineSyncService(
        IRemoteTransport transport,
        ProjectProfile profile,
        ServerEnvironment serverEnvironment,
        IReadOnlyList<string> localCloak,
        IReadOnlyList<string> serverCloak)
    {
        _transport = transport;
        _profile = profile;
        _localCloak = localCloak;
        _serverCloak = serverCloak;
    }

    /// <summary>
    /// Computes the differences between local and remote file systems.
    /// This is the main entry point for baseline sync.
    /// </summary>
    public async Task<BaselineDiff> ComputeDiffAsync(CancellationToken ct = default)
    {
        var diff = new BaselineDiff();

        // Scan local files (respecting local cloak)
        var localFiles = await ScanLocalFilesAsync(ct).ConfigureAwait(false);

        // Scan remote files (respecting server cloak)
        var effectiveRemoteRoot = _transport.EffectiveRemoteRoot;
        // If transport hasn't been connected/expanded yet, fall back to the profile's root
        if (string.IsNullOrWhiteSpace(effectiveRemoteRoot) || string.Equals(effectiveRemoteRoot.Trim('/'), string.Empty, StringComparison.Ordinal))
        {
            effectiveRemoteRoot = _profile.RemoteRoot;
        }
        // The local scan finishes before the remote listing starts. Cancellation is checked per
        // entry in both scans.
        var remoteFiles = await ScanRemoteFilesAsync(effectiveRemoteRoot, ct).ConfigureAwait(false);

        // Build sets for comparison
        var localPaths = localFiles.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching ignores case, so "Index.html" and "index.html" are the same file on both sides.
        var remotePaths = remoteFiles.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Files on server but not local → download
        foreach (var path in remotePaths.Except(localPaths))
        {
            diff.MissingLocal.Add(path);
        }

        // Files local but not on server → upload
        foreach (var path in localPaths.Except(remotePaths))
        {
            diff.MissingRemote.Add(path);
        }

        // Files in both - check timestamps
        foreach (var path in localPaths.Intersect(remotePaths))
        {
            var localFile = localFiles[path];
            var remoteFile = remoteFiles[path];

            // Compare timestamps (with 2-second tolerance for FTP servers)
            var difference = (localFile.ModifiedTimeUtc - remoteFile.ModifiedTimeUtc).TotalSeconds;
            const double toleranceSeconds = 2.0;

            // The comparison is strict, so a gap of exactly 2.0 s in either direction counts as in
            // sync.
            if (difference > toleranceSeconds)
            {
                diff.NewerLocal.Add(path);
            }
            else if (difference < -toleranceSeconds)
            {
                diff.NewerRemote.Add(path);
            }
            // Otherwise: timestamps are equal within tolerance, no sync needed
        }

        return diff;
    }

    /// <summary>
    /// Scans all local files in the project root, excluding cloaked and system files.
    /// </summary>
    private async Task<Dictionary<string, RemoteFileInfo>> ScanLocalFilesAsync(CancellationToken ct)
    {
        var result = new Dictionary<string, RemoteFileInfo>(StringComparer.OrdinalIgnoreCase);
        await ScanLocalDirectoryAsync(_profile.LocalRoot, string.Empty, ct, result).ConfigureAwait(false);
        return result;
    }

    private async Task ScanLocalDirectoryAsync(
        string absolutePath,
        string relativePrefix,
        CancellationToken ct,
        Dictionary<string, RemoteFileInfo> result)
    {
        // Scan files
        foreach (var file in Directory.EnumerateFiles(absolutePath))
        {
            ct.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(file);
            // Relative paths are always joined with '/', whatever the OS separator, so local keys
            // compare directly with remote keys.
            var relativePath = relativePrefix.Length == 0 ? fileName : $"{relativePrefix}/{fileName}";
            var normalized = PathFilterMatcher.Normalize(relativePath);

            // Skip files that should never be synced
            if (PathFilterMatcher.IsLocallyCloaked(normalized, _localCloak))
                continue;
            if (fileName.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                continue; // Dotfiles are never synced
            if (fileName.EndsWith(".synctmp", StringComparison.OrdinalIgnoreCase))
                continue;
            if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                continue;
            if (fileName.EndsWith(".swp", StringComparison.OrdinalIgnoreCase))
                continue;
            if (fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                continue;
            if (fileName.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
                continue;

            var info = new FileInfo(file);
            // The key ignores case, so a later file differing only in case overwrites the earlier
            // entry.
            result[normalized] = new RemoteFileInfo(
                fileName,
                normalized,
                info.Length,
                info.LastWriteTimeUtc,
                IsDirectory: false,
                IsHidden: fileName.StartsWith("."));
        }

        // Scan subdirectories
        foreach (var subDir in Directory.EnumerateDirectories(absolutePath))
        {
            ct.ThrowIfCancellationRequested();

            var dirName = Path.GetFileName(subDir);
            var relativePath = relativePrefix.Length == 0 ? dirName : $"{relativePrefix}/{dirName}";

            // Skip directories that match local cloak patterns
            if (PathFilterMatcher.IsLocallyCloaked(
                PathFilterMatcher.Normalize(relativePath) + "/", _localCloak))
                continue;
            if (dirName.Equals(".git", StringComparison.OrdinalIgnoreCase))
                continue; // Never descend into .git directories

            // Recursion depth equals folder nesting depth.
            await ScanLocalDirectoryAsync(subDir, relativePath, ct, result).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Scans all remote files, excluding server-protected paths.
    /// </summary>
    private async Task<Dictionary<string, RemoteFileInfo>> ScanRemoteFilesAsync(string currentRemoteFullPath, CancellationToken ct)
    {
        var result = new Dictionary<string, RemoteFileInfo>(StringComparer.OrdinalIgnoreCase);
        // An empty root scans from "/".
        var remoteStart = string.IsNullOrWhiteSpace(currentRemoteFullPath) ? "/" : currentRemoteFullPath;
        await ScanRemoteDirectoryAsync(remoteStart, ct, result).ConfigureAwait(false);
        return result;
    }

    private async Task ScanRemoteDirectoryAsync(
        string currentRemoteFullPath,
        CancellationToken ct,
        Dictionary<string, RemoteFileInfo> result)
    {
        // Directories returned by the listing are also descended into below.
        var entries = await _transport.ListDirectoryAsync(currentRemoteFullPath, includeHidden: true, ct)
            .ConfigureAwait(false);

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();

            if (entry.IsDirectory)
            {
                // Check if directory should be skipped
                var normalized = PathFilterMatcher.Normalize(entry.FullPath);
                var relPath = ToRelativeRemotePath(entry.FullPath);
                // Both the absolute and the project-relative form are tested, so cloak patterns
                // written either way match.
                if (PathFilterMatcher.IsServerProtected(normalized, _serverCloak) ||
                    PathFilterMatcher.IsServerProtected(relPath, _serverCloak))
                    continue;
                if (entry.Name.Equals(".git", StringComparison.OrdinalIgnoreCase))
                    continue; // The local scan never descends into .git either
                // The path is given a leading slash before it is listed again.
                var nextPath = entry.FullPath.StartsWith('/') ? entry.FullPath : $"/{entry.FullPath}";
                await ScanRemoteDirectoryAsync(nextPath, ct, result).ConfigureAwait(false);
            }
            else
            {
                var relativePath = ToRelativeRemotePath(entry.FullPath);
                var normalized = PathFilterMatcher.Normalize(relativePath);

                // Skip server-protected files
                if (normalized.Length == 0 ||
                    PathFilterMatcher.IsServerProtected(normalized, _serverCloak))
                    continue;
                // Names the local scan never syncs are skipped here too, or they would be reported
                // missing locally on every run.
                var fileName = entry.Name;
                if (fileName.StartsWith('.') || fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                    new[] { ".synctmp", ".tmp", ".swp", ".git" }.Any(suffix => fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // FullPath is replaced by the relative key, so both sides hold the same path
                // shape.
                result[normalized] = entry with { FullPath = normalized };
            }
        }
    }

    /// <summary>
    /// Converts an FTP absolute path to a project-relative path.
    /// </summary>
    private string ToRelativeRemotePath(string remoteFullPath)
    {
        // Both the connected root and the profile root are passed, so conversion still works
        // before the transport has resolved its root.
        return RemotePath.ToRelative(remoteFullPath, _transport.EffectiveRemoteRoot, _profile.RemoteRoot);
    }
}

/// <summary>
/// Represents the differences between local and remote file systems.
/// </summary>
public sealed class BaselineDiff
{
    /// <summary>
    /// Files that exist on the server but not locally - download.
    /// </summary>
    public List<string> MissingLocal { get; } = new();

    /// <summary>
    /// Files that exist locally but not on the server - upload.
    /// </summary>
    public List<string> MissingRemote { get; } = new();

    /// <summary>
    /// Files that exist in both places but local version is newer - upload.
    /// </summary>
    public List<string> NewerLocal { get; } = new();

    /// <summary>
    /// Files that exist in both places but remote version is newer - download.
    /// </summary>
    public List<string> NewerRemote { get; } = new();

    /// <summary>
    /// Total number of changes detected.
    /// </summary>
    public int TotalChanges => MissingLocal.Count + MissingRemote.Count + NewerLocal.Count + NewerRemote.Count;

    /// <summary>
    /// Whether any changes were detected.
    /// </summary>
    public bool HasChanges => TotalChanges > 0;
}
