using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Services;

/// <summary>
/// Handles loading and persisting SyncMirror profiles with concurrency-safe atomic file writes.
///
/// Configuration is stored at: %APPDATA%\CheddarFrogg Tools\SyncMirror\profiles.json
/// </summary>
public sealed class ProfileStorageService
{
    private const string RootDirectoryName = "DraneRen Tools";
    private const string DirectoryName = "SyncMirror";
    private const string LegacyDirectoryName = "SyncMirror"; // Legacy directory location
    private const string FileName = "profiles.json";
    private const string TempFileName = "profiles.json.tmp";

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    private readonly string _configDirectory;
    private readonly string? _legacyConfigFilePath;
    /// <summary>
    /// One gate serializes load and save within this instance only. Other instances or processes
    /// are not covered.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProfileStorageService(string? baseDirectory = null)
    {
        _configDirectory = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            RootDirectoryName,
            DirectoryName);
        // A legacy path exists only for the default location. A custom base directory disables
        // migration.
        _legacyConfigFilePath = baseDirectory == null
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LegacyDirectoryName,
                FileName)
            : null;
    }

    /// <summary>The directory containing profiles.json.</summary>
    public string ConfigDirectory => _configDirectory;

    /// <summary>Full path to the atomic profiles.json file.</summary>
    public string ConfigFilePath => Path.Combine(_configDirectory, FileName);

    /// <summary>
    /// Loads profiles from disk. Creates a Zero-State if file does not exist or is corrupted.
    /// </summary>
    public async Task<ProfileConfiguration> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_configDirectory);

            // Migration must run before the existence check, so a copied file is loaded instead of
            // being replaced by Zero-State.
            TryMigrateLegacyConfiguration();

            if (!File.Exists(ConfigFilePath))
            {
                // Return Zero-State
                var zero = ProfileConfiguration.CreateZeroState();
                // Zero-State is written to disk so later loads find a file.
                await WriteAtomicallyAsync(zero, ct).ConfigureAwait(false);
                return zero;
            }

            try
            {
                await using var stream = new FileStream(
                    ConfigFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);

                var config = await JsonSerializer
                    .DeserializeAsync<ProfileConfiguration>(stream, SerializerOptions, ct)
                    .ConfigureAwait(false);

                // A file containing JSON null deserializes to null and becomes Zero-State.
                return config ?? ProfileConfiguration.CreateZeroState();
            }
            catch (JsonException)
            {
                // Corrupted file - regenerate Zero-State
                return ProfileConfiguration.CreateZeroState();
            }
            catch (IOException)
            {
                // File locked or inaccessible - passed on: a Zero-State here would be saved over
                // the real file later, losing every profile.
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Saves profiles atomically using temp-file + File.Replace + Flush.
    /// Thread-safe with semaphore serialization.
    /// </summary>
    public async Task SaveAsync(ProfileConfiguration configuration, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_configDirectory);
            await WriteAtomicallyAsync(configuration, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Retrieves a specific project by ID.
    /// </summary>
    public async Task<ProjectProfile?> GetProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        // Each lookup reloads the whole file from disk.
        var config = await LoadAsync(ct).ConfigureAwait(false);
        return config.Projects.FirstOrDefault(p => p.Id == projectId);
    }

    /// <summary>
    /// Returns all projects from current configuration.
    /// </summary>
    public async Task<IReadOnlyList<ProjectProfile>> GetProjectsAsync(CancellationToken ct = default)
    {
        var config = await LoadAsync(ct).ConfigureAwait(false);
        return config.Projects;
    }

    /// <summary>
    /// Checks if the profile configuration already exists.
    /// </summary>
    public bool ConfigurationExists() => File.Exists(ConfigFilePath);

    /// <summary>
    /// Migrates legacy configuration from old SyncMirror directory to DraneRen Tools directory.
    /// </summary>
    private void TryMigrateLegacyConfiguration()
    {
        // An existing current file is never overwritten by the legacy one.
        if (_legacyConfigFilePath == null || File.Exists(ConfigFilePath) || !File.Exists(_legacyConfigFilePath))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_configDirectory);
            File.Copy(_legacyConfigFilePath, ConfigFilePath, overwrite: false);
        }
        catch
        {
            // This removes a partially copied file so the next load does not read half a document.
            // Failures here are ignored.
            TryDeleteFile(ConfigFilePath);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignore cleanup failures
        }
    }

    /// <summary>
    /// Atomic write: serialize to temp → WriteThrough flush → File.Replace.
    /// </summary>
    private async Task WriteAtomicallyAsync(ProfileConfiguration configuration, CancellationToken ct)
    {
        // The temp name is fixed. This relies on the gate so that only one writer uses it at a
        // time.
        var tempPath = Path.Combine(_configDirectory, TempFileName);
        var targetPath = ConfigFilePath;

        var json = JsonSerializer.Serialize(configuration, SerializerOptions);

        // FileMode.Create truncates any temp file left over from an interrupted write.
        await using (var tempStream = new FileStream(
            tempPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 8192,
            FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            await tempStream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await tempStream.FlushAsync(ct).ConfigureAwait(false);
        }

        // File.Replace requires an existing destination, so the first write uses Move instead.
        if (File.Exists(targetPath))
        {
            File.Replace(tempPath, targetPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempPath, targetPath);
        }
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
