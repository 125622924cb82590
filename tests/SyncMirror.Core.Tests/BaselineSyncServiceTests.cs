/*
 * Checks the baseline diff between a local folder and an FTP remote root. It sorts files into four
 * lists, missing on one side or newer on one side, and leaves out cloaked and fixed-name paths.
 * The test writes both trees with chosen write times, connects a transport, builds the service
 * with a local and a server cloak list, and asserts each list exactly.
 */
using SyncMirror.Core.Models;
using SyncMirror.Core.Services;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class BaselineSyncServiceTests
{
    [Fact]
    public async Task Diff_lists_missing_and_newer_files_on_each_side_without_cloaked_paths()
    {
        var (connection, profile, disk) = TestServers.NewRoot("ftp");
        var local = TestServers.TempDir();
        // Whole minutes within the last months: an FTP listing shows no seconds, and no time of day
        // for older files.
        var now = DateTime.UtcNow;
        // The current time is cut to the whole minute and moved back an hour, and old is two days
        // before that, so every newer-than comparison here differs by days.
        var recent = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddHours(-1);
        var old = recent.AddDays(-2);
        void Write(string root, string path, DateTime time)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, path);
            File.SetLastWriteTimeUtc(full, time);
        }

        // logs/debug.log matches the local "*.log" cloak, so it is absent from MissingRemote;
        // same.txt and notes.tmp exist on both sides with equal times and so appear in no list.
        Write(local, "only-local.txt", recent);
        Write(local, "css/newer-local.css", recent);
        Write(local, "older-local.js", old);
        Write(local, "same.txt", recent);
        Write(local, "logs/debug.log", recent);
        Write(local, "notes.tmp", recent);
        await using var transport = RemoteTransportFactory.Create(connection);
        Assert.True((await transport.ConnectAsync(profile, CancellationToken.None)).IsSuccess);
        // The remote root is created through the transport, and the files are then written
        // straight into disk, which the assertions show as the remote tree.
        await transport.CreateDirectoryRecursiveAsync("", CancellationToken.None);
        Write(disk, "sub/only-remote.txt", recent);
        Write(disk, "css/newer-local.css", old);
        Write(disk, "older-local.js", recent);
        Write(disk, "same.txt", recent);
        // uploads/photo.jpg and wp-config.php are in the server cloak list; .htaccess and
        // .git/config match no list yet are still absent from MissingLocal.
        Write(disk, "uploads/photo.jpg", recent);
        Write(disk, "wp-config.php", recent);
        Write(disk, ".htaccess", recent);
        Write(disk, "notes.tmp", recent);
        Write(disk, ".git/config", recent);
        var project = new ProjectProfile { LocalRoot = local, RemoteRoot = profile.RemoteRoot, Connection = connection };
        // No server environment is supplied, and the diff still completes.
        var service = new BaselineSyncService(transport, project, serverEnvironment: null!, localCloak: ["*.log"], serverCloak: ["uploads", "wp-config.php"]);

        var diff = await service.ComputeDiffAsync();

        // Each list holds one forward-slash relative path: css/newer-local.css is recent locally
        // and old remotely, while older-local.js is the reverse.
        Assert.Equal(["sub/only-remote.txt"], diff.MissingLocal);
        Assert.Equal(["only-local.txt"], diff.MissingRemote);
        Assert.Equal(["css/newer-local.css"], diff.NewerLocal);
        Assert.Equal(["older-local.js"], diff.NewerRemote);
    }
}
