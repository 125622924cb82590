using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class TransportTests
{
    private sealed class Sink : IProgress<TransferProgress>
    {
        public readonly List<TransferProgress> Reports = [];
        public void Report(TransferProgress value) { lock (Reports) Reports.Add(value); }
    }

    public static TheoryData<string> Kinds => ["ftp", "ftps", "sftp", "sftp-key", "sftp-key-passphrase", "webdav"];

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task Transport_does_every_file_operation_against_the_server(string kind)
    {
        var (connection, profile, disk) = TestServers.NewRoot(kind);
        var local = TestServers.TempDir();
        var source = Path.Combine(local, "a.txt");
        var content = string.Concat(Enumerable.Repeat("sync mirror ", 20_000));
        await using var transport = RemoteTransportFactory.Create(connection);

        var result = await transport.ConnectAsync(profile, CancellationToken.None);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.NotNull(result.Environment);
        Assert.True(await transport.PingAsync(CancellationToken.None));

        await transport.CreateDirectoryRecursiveAsync("sub/deep", CancellationToken.None);
        Assert.True(Directory.Exists(disk + "/sub/deep"));

        // The second upload of one path replaces the first.
        await File.WriteAllTextAsync(source, "first");
        await transport.UploadFileAsync(source, "sub/deep/a.txt", null, CancellationToken.None);
        await File.WriteAllTextAsync(source, content);
        var sink = new Sink();
        await transport.UploadFileAsync(source, "sub/deep/a.txt", sink, CancellationToken.None);
        Assert.Equal(content, await File.ReadAllTextAsync(disk + "/sub/deep/a.txt"));
        Assert.Contains(sink.Reports, r => r.BytesTransferred == content.Length);

        var listing = await transport.ListDirectoryAsync("sub/deep", includeHidden: true, CancellationToken.None);
        var entry = Assert.Single(listing);
        Assert.Equal("a.txt", entry.Name);
        Assert.Equal(content.Length, entry.SizeBytes);
        Assert.Contains(await transport.ListDirectoryAsync("sub", false, CancellationToken.None), e => e.Name == "deep" && e.IsDirectory);
        Assert.Equal(content.Length, await transport.GetFileSizeAsync("sub/deep/a.txt", CancellationToken.None));
        var modified = await transport.GetModifiedTimeAsync("sub/deep/a.txt", CancellationToken.None);
        Assert.NotNull(modified);
        Assert.InRange(modified.Value, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));

        File.SetLastWriteTimeUtc(disk + "/sub/deep/a.txt", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var target = Path.Combine(local, "down", "b.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await transport.DownloadFileAsync("sub/deep/a.txt", target, null, CancellationToken.None);
        await TimestampAligner.AlignLocalTimestampAsync(transport, "sub/deep/a.txt", target);
        Assert.Equal(content, await File.ReadAllTextAsync(target));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(target));

        await transport.AtomicRenameAsync("sub/deep/a.txt", "sub/deep/c.txt", CancellationToken.None);
        Assert.False(File.Exists(disk + "/sub/deep/a.txt"));
        Assert.True(File.Exists(disk + "/sub/deep/c.txt"));

        await transport.SetPermissionsAsync("sub/deep/c.txt", "600", CancellationToken.None);
        var mode = File.GetUnixFileMode(disk + "/sub/deep/c.txt");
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

        Assert.True(await transport.DeleteDirectoryAsync("sub", recursive: true, CancellationToken.None));
        Assert.False(Directory.Exists(disk + "/sub"));
        await transport.DisconnectAsync();
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task Failures_are_reported_in_the_described_form(string kind)
    {
        var (connection, profile, _) = TestServers.NewRoot(kind);
        await using var transport = RemoteTransportFactory.Create(connection);

        if (!kind.StartsWith("sftp-key"))
        {
            await using var rejected = RemoteTransportFactory.Create(connection);
            var bad = await rejected.ConnectAsync(profile with { PlaintextSecret = "wrong" }, CancellationToken.None);
            Assert.False(bad.IsSuccess);
            Assert.Contains("the server rejected the", bad.ErrorMessage);
        }

        Assert.True((await transport.ConnectAsync(profile, CancellationToken.None)).IsSuccess);
        await transport.CreateDirectoryRecursiveAsync("", CancellationToken.None);

        if (kind.StartsWith("ftp"))
        {
            // vsftpd answers a listing of a missing folder with an empty list, not with an error.
            Assert.Empty(await transport.ListDirectoryAsync("no/such/dir", false, CancellationToken.None));
        }
        else
        {
            var missing = await Assert.ThrowsAnyAsync<Exception>(() => transport.ListDirectoryAsync("no/such/dir", false, CancellationToken.None));
            Assert.Matches("does not exist|no longer exists", missing.Message);
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.DeleteDirectoryAsync("/", true, CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            transport.UploadFileAsync(Path.Combine(TestServers.TempDir(), "gone.txt"), "gone.txt", null, CancellationToken.None));
    }
}
