/*
 * Integration tests that run each transport against live servers, one kind at a time. Each test
 * gets a fresh remote root from TestServers.NewRoot and checks the outcome on the server's own
 * disk. One test uses a local TCP listener as a WebDAV server that stops answering.
 */
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class TransportTests
{
    /// <summary>
    /// Reports can come from thread-pool threads, so both adding and reading take a lock on the
    /// list.
    /// </summary>
    private sealed class Sink : IProgress<TransferProgress>
    {
        public readonly List<TransferProgress> Reports = [];
        public void Report(TransferProgress value) { lock (Reports) Reports.Add(value); }
    }

    /// <summary>
    /// Feeds both theories; each name is resolved through TestServers.For.
    /// </summary>
    public static TheoryData<string> Kinds => ["ftp", "ftps", "sftp", "sftp-key", "sftp-key-passphrase", "webdav"];

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task Transport_does_every_file_operation_against_the_server(string kind)
    {
        var (connection, profile, disk) = TestServers.NewRoot(kind);
        var local = TestServers.TempDir();
        var source = Path.Combine(local, "a.txt");
        // 12 ASCII characters repeated 20,000 times make 240,000 characters, equal to the byte
        // count that the size and progress checks compare against.
        var content = string.Concat(Enumerable.Repeat("sync mirror ", 20_000));
        await using var transport = RemoteTransportFactory.Create(connection);

        // Connecting must come first; on failure, the result's ErrorMessage becomes the assertion
        // message.
        var result = await transport.ConnectAsync(profile, CancellationToken.None);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.NotNull(result.Environment);
        Assert.True(await transport.PingAsync(CancellationToken.None));

        // Both folder levels are checked on the server's disk, not through the transport.
        await transport.CreateDirectoryRecursiveAsync("sub/deep", CancellationToken.None);
        Assert.True(Directory.Exists(disk + "/sub/deep"));

        // The second upload of one path replaces the first.
        await File.WriteAllTextAsync(source, "first");
        // The first upload reports no progress and is replaced by the second.
        await transport.UploadFileAsync(source, "sub/deep/a.txt", null, CancellationToken.None);
        await File.WriteAllTextAsync(source, content);
        var sink = new Sink();
        await transport.UploadFileAsync(source, "sub/deep/a.txt", sink, CancellationToken.None);
        Assert.Equal(content, await File.ReadAllTextAsync(disk + "/sub/deep/a.txt"));
        // Progress<T> posts its reports to the thread pool, so the last one may come after the upload.
        Assert.True(SpinWait.SpinUntil(() => { lock (sink.Reports) return sink.Reports.Exists(r => r.BytesTransferred == content.Length); }, 5000));

        // With includeHidden set, the folder must still contain exactly the one uploaded file.
        var listing = await transport.ListDirectoryAsync("sub/deep", includeHidden: true, CancellationToken.None);
        var entry = Assert.Single(listing);
        Assert.Equal("a.txt", entry.Name);
        Assert.Equal(content.Length, entry.SizeBytes);
        Assert.Contains(await transport.ListDirectoryAsync("sub", false, CancellationToken.None), e => e.Name == "deep" && e.IsDirectory);
        Assert.Equal(content.Length, await transport.GetFileSizeAsync("sub/deep/a.txt", CancellationToken.None));
        var modified = await transport.GetModifiedTimeAsync("sub/deep/a.txt", CancellationToken.None);
        Assert.NotNull(modified);
        // The five-minute window allows for clock drift between the test host and the server.
        Assert.InRange(modified.Value, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));

        // The server file's time is changed on disk, so only AlignLocalTimestampAsync can give the
        // downloaded copy that exact time.
        File.SetLastWriteTimeUtc(disk + "/sub/deep/a.txt", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var target = Path.Combine(local, "down", "b.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await transport.DownloadFileAsync("sub/deep/a.txt", target, null, CancellationToken.None);
        await TimestampAligner.AlignLocalTimestampAsync(transport, "sub/deep/a.txt", target);
        Assert.Equal(content, await File.ReadAllTextAsync(target));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(target));

        // The rename is checked on both sides: the old name is gone and the new one exists.
        await transport.AtomicRenameAsync("sub/deep/a.txt", "sub/deep/c.txt", CancellationToken.None);
        Assert.False(File.Exists(disk + "/sub/deep/a.txt"));
        Assert.True(File.Exists(disk + "/sub/deep/c.txt"));

        await transport.SetPermissionsAsync("sub/deep/c.txt", "600", CancellationToken.None);
        var mode = File.GetUnixFileMode(disk + "/sub/deep/c.txt");
        // WebDAV is checked only on the owner read and write bits; every other kind must end with
        // exactly owner read and write.
        if (kind == "webdav")
        {
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, mode & (UnixFileMode.UserRead | UnixFileMode.UserWrite));
        }
        else
        {
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, mode);
        }

        await transport.DeleteFileAsync("sub/deep/c.txt", CancellationToken.None);
        Assert.False(File.Exists(disk + "/sub/deep/c.txt"));

        // The recursive delete reports success and removes the subfolder along with the folder.
        Assert.True(await transport.DeleteDirectoryAsync("sub", recursive: true, CancellationToken.None));
        Assert.False(Directory.Exists(disk + "/sub"));

        // A deleted folder is made again for the next upload into it.
        await transport.UploadFileAsync(source, "sub/deep/a.txt", null, CancellationToken.None);
        Assert.True(File.Exists(disk + "/sub/deep/a.txt"));
        // Disconnects explicitly before the await-using disposal runs.
        await transport.DisconnectAsync();
    }

    [Fact]
    public async Task Ftps_without_a_port_uses_21_and_converts_times_of_a_server_clock_20_hours_ahead()
    {
        var (connection, profile, disk) = TestServers.NewRoot("ftps");
        var source = Path.Combine(TestServers.TempDir(), "a.txt");
        await File.WriteAllTextAsync(source, "a");
        await using var transport = RemoteTransportFactory.Create(connection);

        // The profile's port is 0, so the transport has to choose a port itself; the test name
        // expects 21.
        var result = await transport.ConnectAsync(profile with { Port = 0 }, CancellationToken.None);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        // An empty path creates the fresh root itself, which does not exist on the server yet.
        await transport.CreateDirectoryRecursiveAsync("", CancellationToken.None);
        var environment = await transport.DetectEnvironmentAsync(CancellationToken.None);
        // The tolerance of 0.1 hour is 6 minutes either way around the 20-hour offset.
        Assert.InRange(environment.ServerTimeOffset, TimeSpan.FromHours(19.9), TimeSpan.FromHours(20.1));

        await transport.UploadFileAsync(source, "sub/a.txt", null, CancellationToken.None);
        Assert.True(File.Exists(disk + "/sub/a.txt"));
        var listed = Assert.Single(await transport.ListDirectoryAsync("sub", false, CancellationToken.None));
        // A time still within five minutes of now shows the 20-hour offset is removed from the
        // listed time.
        Assert.InRange(listed.ModifiedTimeUtc, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));
        var modified = await transport.GetModifiedTimeAsync("sub/a.txt", CancellationToken.None);
        Assert.InRange(modified!.Value, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));
        // The server has no time for a folder: the unknown time is the minimum, not an exception.
        Assert.Equal(DateTimeOffset.MinValue, await transport.GetModifiedTimeAsync("sub", CancellationToken.None));
    }

    [Fact]
    public async Task Sftp_keeps_an_existing_absolute_root_outside_the_home_folder()
    {
        // Uses For directly, because the root here is an absolute path chosen by the test rather
        // than one under home.
        var (connection, secret, _, _) = TestServers.For("sftp");
        var root = "/tmp/sm-root-" + Guid.NewGuid().ToString("N")[..12];
        Directory.CreateDirectory(root);
        File.SetUnixFileMode(root, (UnixFileMode)0x1FF);
        var source = Path.Combine(TestServers.TempDir(), "a.txt");
        await File.WriteAllTextAsync(source, "a");
        await using var transport = RemoteTransportFactory.Create(connection);

        var result = await transport.ConnectAsync(new ConnectionProfile(connection.Protocol, connection.Host, connection.Port, connection.Username, secret, root), CancellationToken.None);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        await transport.UploadFileAsync(source, "a.txt", null, CancellationToken.None);

        // The absolute root is kept as given and not placed under the home folder.
        Assert.Equal(root, transport.EffectiveRemoteRoot);
        Assert.True(File.Exists(root + "/a.txt"));
    }

    [Fact]
    public async Task WebDav_ping_of_a_server_that_stops_answering_is_false_after_its_timeout()
    {
        // A server that answers the connect probe with 404 and then never answers again.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which is read after the listener starts.
        listener.Start();
        // Serves one client: it reads the first request, answers 404 with an empty body, reads the
        // next request and then holds the connection open for 30 seconds without replying.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[65536];
            _ = await stream.ReadAsync(buffer);
            await stream.WriteAsync("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            _ = await stream.ReadAsync(buffer);
            await Task.Delay(TimeSpan.FromSeconds(30));
        });
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        await using var transport = RemoteTransportFactory.Create(ProtocolType.WebDav);
        var profile = new ConnectionProfile(ProtocolType.WebDav, "http://127.0.0.1", port, "u", "p", "/site");
        // A 404 answer to the probe still counts as a successful connect.
        Assert.True((await transport.ConnectAsync(profile, CancellationToken.None)).IsSuccess);

        // The ping gets no reply and must end as false instead of waiting for the server.
        Assert.False(await transport.PingAsync(CancellationToken.None));
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task Failures_are_reported_in_the_described_form(string kind)
    {
        var (connection, profile, _) = TestServers.NewRoot(kind);
        await using var transport = RemoteTransportFactory.Create(connection);

        // Only password logins are tried with a wrong secret; for the key kinds the secret is a
        // passphrase or empty.
        if (!kind.StartsWith("sftp-key"))
        {
            // A separate transport takes the failed login, so the main transport connects cleanly
            // afterwards.
            await using var rejected = RemoteTransportFactory.Create(connection);
            var bad = await rejected.ConnectAsync(profile with { PlaintextSecret = "wrong" }, CancellationToken.None);
            Assert.False(bad.IsSuccess);
            Assert.Contains("the server rejected the", bad.ErrorMessage);
        }

        Assert.True((await transport.ConnectAsync(profile, CancellationToken.None)).IsSuccess);
        // Creates the root so that the later calls run against a folder that exists.
        await transport.CreateDirectoryRecursiveAsync("", CancellationToken.None);

        if (kind.StartsWith("ftp"))
        {
            // vsftpd answers a listing of a missing folder with an empty list, not with an error.
            Assert.Empty(await transport.ListDirectoryAsync("no/such/dir", false, CancellationToken.None));
        }
        else
        {
            // Any exception type is accepted; only its message is checked.
            var missing = await Assert.ThrowsAnyAsync<Exception>(() => transport.ListDirectoryAsync("no/such/dir", false, CancellationToken.None));
            Assert.Matches("does not exist|no longer exists", missing.Message);
        }

        // A recursive delete of "/" is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.DeleteDirectoryAsync("/", true, CancellationToken.None));
        // The fresh temporary folder never contains gone.txt, so the upload must fail on the
        // missing local file.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            transport.UploadFileAsync(Path.Combine(TestServers.TempDir(), "gone.txt"), "gone.txt", null, CancellationToken.None));
    }
}
