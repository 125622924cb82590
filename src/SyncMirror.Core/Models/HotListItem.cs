using System.Text.Json.Serialization;

namespace SyncMirror.Core.Models;

/// <summary>
/// A file to be actively monitored by the Hot List watchdog for remote changes.
/// </summary>
public sealed class HotListItem
{
    /// <summary>
    /// Relative path from the project root (e.g., "styles.css").
    /// </summary>
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Polling interval in seconds.
    /// </summary>
    [JsonPropertyName("intervalSeconds")]
    public int IntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Timestamp of the last completed check.
    /// </summary>
    [JsonPropertyName("lastCheckedUtc")]
    public DateTimeOffset? LastCheckedUtc { get; set; }

    /// <summary>
    /// Last known remote file size in bytes.
    /// </summary>
    [JsonPropertyName("lastKnownRemoteSize")]
    public long? LastKnownRemoteSize { get; set; }

    /// <summary>
    /// Last known remote file modification time in UTC.
    /// </summary>
    [JsonPropertyName("lastKnownRemoteMtimeUtc")]
    public DateTimeOffset? LastKnownRemoteMtimeUtc { get; set; }
}
