namespace SyncMirror.Core.Transport;

/// <summary>
/// Raised by a transport when the remote server (or the local mirror disk) rejects a write
/// because the destination is out of space or a quota has been reached. Higher layers catch this
/// specifically so that file callers see an actionable "not enough space" message rather than a
/// generic failure when a sync or restore exceeds a capacity limit.
/// </summary>
public sealed class StorageQuotaExceededException : InvalidOperationException
{
    /// <summary>
    /// Use when the server's reply text alone explains the shortage; TransportErrorMapper reports
    /// any instance as a full disk or quota.
    /// </summary>
    public StorageQuotaExceededException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the provider error as the inner exception so diagnostics can still reach the original
    /// failure.
    /// </summary>
    public StorageQuotaExceededException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
