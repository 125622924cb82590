/*
 * Checks that TransportErrorMapper.ToFriendlyMessage builds "<operation> failed: <path> —
 * <reason>. (<path>)" and finds the reason in FTP reply codes, quota and timeout exceptions,
 * socket errors and message keywords, including inside inner exceptions. When nothing matches, it
 * falls back to the raw message with no path suffix.
 */
using FluentFTP.Exceptions;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

public sealed class TransportErrorMapperTests
{
    [Fact]
    public void Ftp_completion_codes_map_to_their_reasons_even_when_wrapped()
    {
        // The 530 reply sits inside an InvalidOperationException, so the mapper must look at the
        // inner exception to find it.
        var wrapped = new InvalidOperationException("outer", new FtpCommandException("530", "Login incorrect."));

        Assert.Equal("Upload failed: a/b.txt — the server rejected the credentials. (a/b.txt)",
            TransportErrorMapper.ToFriendlyMessage(wrapped, "Upload", "a/b.txt"));
        Assert.Contains("permission denied or target locked",
            TransportErrorMapper.ToFriendlyMessage(new FtpCommandException("550", "no"), "Delete", "x"));
        Assert.Contains("disk is full",
            TransportErrorMapper.ToFriendlyMessage(new StorageQuotaExceededException("full"), "Upload", "x"));
        // A quota exception and a 452 reply give the same reason.
        Assert.Contains("disk is full",
            TransportErrorMapper.ToFriendlyMessage(new FtpCommandException("452", "Insufficient storage space"), "Upload", "x"));
    }

    [Fact]
    public void Wrapped_timeouts_and_network_errors_map_to_their_reasons()
    {
        // Here the timeout is only the inner exception.
        Assert.Contains("timed out",
            TransportErrorMapper.ToFriendlyMessage(new InvalidOperationException("x", new TimeoutException()), "Upload", "x"));
        Assert.Contains("connection was interrupted",
            TransportErrorMapper.ToFriendlyMessage(new System.Net.Sockets.SocketException(), "Upload", "x"));
    }

    [Fact]
    public void Message_keywords_then_raw_message_without_path()
    {
        // No reply code here; the reason comes from the "No such file" text in the message.
        Assert.Equal("Delete failed: x — file or directory does not exist on the server. (x)",
            TransportErrorMapper.ToFriendlyMessage(new Exception("No such file"), "Delete", "x"));
        // Unknown text is passed through as is, without the trailing "(path)".
        Assert.Equal("Upload failed: x — odd", TransportErrorMapper.ToFriendlyMessage(new Exception("odd"), "Upload", "x"));
    }
}
