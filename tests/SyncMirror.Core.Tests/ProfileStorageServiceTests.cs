/*
 * Tests profile load and save against a fresh temporary folder for each test instance, removed in
 * Dispose. A missing file loads as an empty configuration and is written. A full round trip is
 * also checked in the raw JSON text for camelCase property names and enums written as names.
 * Unparseable content falls back to an empty configuration, while a file locked by another handle
 * makes the load throw.
 */
using SyncMirror.Core.Models;
using SyncMirror.Core.Services;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class ProfileStorageServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the "N"-formatted Guid gives every test its
    /// own folder and config file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sm-profiles-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder may not exist if a test never caused a write.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Absent_file_loads_and_writes_zero_state()
    {
        var storage = new ProfileStorageService(_dir);

        var config = await storage.LoadAsync();

        Assert.Empty(config.Projects);
        Assert.Null(config.ActiveProjectId);
        // Loading an absent file also writes one, so the path exists afterwards.
        Assert.True(File.Exists(storage.ConfigFilePath));
    }

    [Fact]
    public async Task Saved_configuration_round_trips_with_camel_case_names_and_enum_names()
    {
        var storage = new ProfileStorageService(_dir);
        var project = new ProjectProfile
        {
            Name = "site",
            LocalRoot = "/tmp/site",
            RemoteRoot = "/public_html",
            Connection = new ConnectionSettings { Protocol = ProtocolType.Sftp, Host = "h", Port = 22, AuthType = AuthType.PrivateKey },
            LocalCloak = { "*.log" },
            HotList = { new HotListItem { RelativePath = "a.css", IntervalSeconds = 15 } },
        };
        var config = ProfileConfiguration.CreateZeroState();
        config.Projects.Add(project);
        config.ActiveProjectId = project.Id;
        config.GlobalSettings.EventRetentionMode = EventRetentionMode.TenMinuteAutoTrim;

        // Loading through a second storage instance makes the values come from the file rather
        // than from any state held by the first.
        await storage.SaveAsync(config);
        var json = await File.ReadAllTextAsync(storage.ConfigFilePath);
        var loaded = await new ProfileStorageService(_dir).LoadAsync();

        // These substrings need a space after the colon, as indented JSON output writes.
        Assert.Contains("\"activeProjectId\"", json);
        Assert.Contains("\"protocol\": \"Sftp\"", json);
        Assert.Contains("\"eventRetentionMode\": \"TenMinuteAutoTrim\"", json);
        var back = Assert.Single(loaded.Projects);
        Assert.Equal(project.Id, loaded.ActiveProjectId);
        Assert.Equal(ProtocolType.Sftp, back.Connection.Protocol);
        Assert.Equal(AuthType.PrivateKey, back.Connection.AuthType);
        Assert.Equal("*.log", Assert.Single(back.LocalCloak));
        Assert.Equal(15, Assert.Single(back.HotList).IntervalSeconds);
        Assert.Equal(EventRetentionMode.TenMinuteAutoTrim, loaded.GlobalSettings.EventRetentionMode);
    }

    [Fact]
    public async Task Corrupt_file_loads_as_zero_state_and_a_locked_one_fails_the_load()
    {
        Directory.CreateDirectory(_dir);
        var storage = new ProfileStorageService(_dir);
        // Truncated JSON, so parsing fails partway through the projects array.
        await File.WriteAllTextAsync(storage.ConfigFilePath, "{ \"projects\": [ { broken");

        var config = await storage.LoadAsync();

        Assert.Empty(config.Projects);

        // FileShare.None holds the file exclusively; the load must surface the IOException rather
        // than fall back to an empty configuration.
        using (new FileStream(storage.ConfigFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() => storage.LoadAsync());
        }
    }
}
