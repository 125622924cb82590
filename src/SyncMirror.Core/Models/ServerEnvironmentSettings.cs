/*
 * Holds per-server settings stored as JSON under the attribute names: a clock offset in seconds,
 * the server OS type, and default permission strings for new files and directories.
 */
using System.Text.Json.Serialization;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Models;

public sealed class ServerEnvironmentSettings
{
    [JsonPropertyName("timeOffsetSeconds")]
    public int TimeOffsetSeconds { get; set; }

    [JsonPropertyName("os")]
    public ServerOsType Os { get; set; } = ServerOsType.Unknown;

    [JsonPropertyName("defaultFilePermissions")]
    public string DefaultFilePermissions { get; set; } = "0644";

    [JsonPropertyName("defaultDirPermissions")]
    public string DefaultDirPermissions { get; set; } = "0755";
}
