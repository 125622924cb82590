/*
 * Holds sync switches stored as JSON: an optional UTC pause time, plus sync and deletion-mirroring
 * flags that both default to true.
 */
using System.Text.Json.Serialization;

namespace SyncMirror.Core.Models;

public sealed class SyncSettings
{
    [JsonPropertyName("pausedUntilUtc")]
    public DateTimeOffset? PausedUntilUtc { get; set; }

    [JsonPropertyName("isSyncEnabled")]
    public bool IsSyncEnabled { get; set; } = true;

    [JsonPropertyName("mirrorDeletions")]
    public bool MirrorDeletions { get; set; } = true;
}
