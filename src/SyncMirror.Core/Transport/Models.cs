/*
 * Immutable records passed through the transport layer: the connection settings going in, the
 * connection result with the detected server environment, remote file listings and transfer
 * progress reports.
 */
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Transport;

public record ConnectionProfile(
    ProtocolType Protocol,
    string Host,
    int Port,
    string Username,
    string PlaintextSecret,
    string RemoteRoot);

/// <summary>
/// Nothing in this record ties ErrorMessage or Environment to the value of IsSuccess.
/// </summary>
public record ConnectionResult(
    bool IsSuccess,
    string? ErrorMessage,
    ServerEnvironment? Environment);

public record ServerEnvironment(
    ServerOsType ServerOs,
    TimeSpan ServerTimeOffset,
    char PathSeparator,
    string? DefaultFilePermissions,
    string? DefaultDirPermissions);

public record RemoteFileInfo(
    string Name,
    string FullPath,
    long SizeBytes,
    DateTimeOffset ModifiedTimeUtc,
    bool IsDirectory,
    bool IsHidden);

public record TransferProgress(
    string RelativePath,
    long BytesTransferred,
    long TotalBytes,
    double TransferRateBytesPerSec);
