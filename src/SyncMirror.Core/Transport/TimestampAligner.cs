namespace SyncMirror.Core.Transport;

/// <summary>
/// Aligns a freshly downloaded local file's last-write time to the archive's value, so a restored
/// tree does not look "changed" to a later comparator pass solely because the timestamp was stamped
/// with download time. Best-effort: a missing remote timestamp or a metadata query failure is
/// swallowed with the local file left as-is, so restore never aborts on this cosmetic step.
/// </summary>
public static class TimestampAligner
{
    /// <summary>
    /// Sets the local file's last-write time (UTC) to the remote path's timestamp. Bounded by a short
    /// internal timeout so an unresponsive remote cannot stall a restore; a null remote time or a
    /// metadata failure silently leaves the local value unchanged.
    /// </summary>
    public static async Task AlignLocalTimestampAsync(IRemoteTransport transport, string remotePath, string localFullPath, CancellationToken ct = default)
    {
        // Every failure, cancellation included, is swallowed so this cosmetic step never fails a
        // restore.
        try
        {
            // Ten seconds caps the metadata query even when the caller passes no token.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Either the caller's cancellation or the timeout aborts the query; both land in the
            // empty catch.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            DateTimeOffset? remoteTime = await transport.GetModifiedTimeAsync(remotePath, linked.Token).ConfigureAwait(false);
            // A null remote time leaves the download-time stamp; the existence check skips files
            // moved or deleted meanwhile.
            if (remoteTime.HasValue && File.Exists(localFullPath))
            {
                // Setting the UTC value avoids local time-zone shifts between the remote stamp and
                // the file.
                File.SetLastWriteTimeUtc(localFullPath, remoteTime.Value.UtcDateTime);
            }
        }
        catch
        {
        }
    }
}
