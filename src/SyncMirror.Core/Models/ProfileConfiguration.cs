using System.Text.Json.Serialization;

namespace SyncMirror.Core.Models;

/// <summary>
/// Root object persisted to profiles.json. Contains all projects and global settings.
/// </summary>
public sealed class ProfileConfiguration
{
    /// <summary>
    /// Written into each saved file through Version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// JSON Schema identifier for validation purposes.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string Schema { get; set; } = "http://json-schema.org/draft-07/schema#";

    /// <summary>
    /// Schema version for forward-compatibility checks.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// Global application settings applied across all projects.
    /// </summary>
    [JsonPropertyName("globalSettings")]
    public GlobalSettings GlobalSettings { get; set; } = new();

    /// <summary>
    /// The currently active project ID. Null when no project is selected (Zero-State).
    /// </summary>
    [JsonPropertyName("activeProjectId")]
    public Guid? ActiveProjectId { get; set; }

    /// <summary>
    /// All managed projects. Empty list = Zero-State.
    /// </summary>
    [JsonPropertyName("projects")]
    public List<ProjectProfile> Projects { get; set; } = new();

    /// <summary>
    /// Creates a Zero-State configuration with no projects.
    /// </summary>
    public static ProfileConfiguration CreateZeroState()
    {
        // Every call returns fresh instances, so callers can modify the result without affecting
        // other Zero-State copies.
        return new ProfileConfiguration
        {
            Schema = "http://json-schema.org/draft-07/schema#",
            Version = CurrentVersion,
            ActiveProjectId = null,
            GlobalSettings = new GlobalSettings(),
            Projects = new List<ProjectProfile>()
        };
    }
}
