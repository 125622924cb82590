using System.Text.Json.Serialization;

namespace SyncMirror.Core.Models;

/// <summary>
/// A fully independent project workspace with its own connection, cloaking rules,
/// server environment settings, and sync behavior configuration.
/// </summary>
public sealed class ProjectProfile
{
    /// <summary>
    /// Internal GUID ensuring rename-safe identity.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name (renameable — UI sidebar label and Explorer context menu).
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Local absolute directory path (e.g., C:\Projects\MyWebApp).
    /// </summary>
    [JsonPropertyName("localRoot")]
    public string LocalRoot { get; set; } = string.Empty;

    /// <summary>
    /// Remote absolute root path (e.g., /public_html/myapp).
    /// </summary>
    [JsonPropertyName("remoteRoot")]
    public string RemoteRoot { get; set; } = string.Empty;

    /// <summary>
    /// Connection credentials and protocol settings.
    /// </summary>
    [JsonPropertyName("connection")]
    public ConnectionSettings Connection { get; set; } = new();

    /// <summary>
    /// Server environment profile (e.g., WordPress, Node.js) with default cloaks.
    /// </summary>
    [JsonPropertyName("serverEnvironment")]
    public ServerEnvironmentSettings ServerEnvironment { get; set; } = new();

    /// <summary>
    /// Sync behavior configuration specific to this project.
    /// </summary>
    [JsonPropertyName("syncSettings")]
    public SyncSettings SyncSettings { get; set; } = new();

    /// <summary>
    /// Cloaking patterns for local files (evaluated in SyncMode + LocalMode).
    /// These increase stealth in team environments where the git repo is shared.
    /// </summary>
    [JsonPropertyName("localCloak")]
    public List<string> LocalCloak { get; set; } = new();

    /// <summary>
    /// Cloaking patterns for remote/server files (evaluated in SyncMode + RemoteMode).
    /// These can be set per-user globally for your own server environment.
    /// </summary>
    [JsonPropertyName("serverCloak")]
    public List<string> ServerCloak { get; set; } = new();

    /// <summary>
    /// Items placed under active surveillance by the Hot List watchdog.
    /// </summary>
    [JsonPropertyName("hotList")]
    public List<HotListItem> HotList { get; set; } = new();
}
