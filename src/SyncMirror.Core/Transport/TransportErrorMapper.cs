/*
 * Turns transport exceptions into one-line messages for users. ToFriendlyMessage walks the
 * inner-exception chain looking for a known FTP completion code, a quota, timeout or network
 * exception. If none matches, it falls back to keyword matching on the outermost message, and
 * finally to the raw message. DescribeConnectionFailure searches the same chain for an FTP command
 * error; otherwise it reports the outer exception's type and message plus its direct inner
 * exception. Both methods hold no state and depend only on their arguments.
 */
using FluentFTP.Exceptions;
using Renci.SshNet.Common;

namespace SyncMirror.Core.Transport;

/// <summary>
/// Translates a raw provider exception into one human-readable line that carries the relative path
/// the failing store or fetch had in hand. The stack trace is intentionally never surfaced: callers
/// show only this mapped message, so the UI stays actionable instead of dumping a diagnostic trace.
/// </summary>
public static class TransportErrorMapper
{
    public static string ToFriendlyMessage(Exception ex, string verb, string relativePath)
    {
        string prefix = $"{verb} failed: {relativePath}";
        // A blank or whitespace relativePath gives an empty suffix, so the messages then end right
        // after the period.
        string path = string.IsNullOrWhiteSpace(relativePath) ? string.Empty : $" ({relativePath})";

        // The first exception in the chain that matches any check wins, outermost first. An
        // IOException wrapping an FtpCommandException therefore yields the network message, not
        // the FTP code.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is FtpCommandException ftp)
            {
                // A null code reaches the default arm and prints "()". For example, "552" maps to
                // the disk-full message and "530" to rejected credentials.
                string code = ftp.CompletionCode ?? string.Empty;
                return code switch
                {
                    "550" or "450" or "553" => $"{prefix} — permission denied or target locked on the server.{path}",
                    "421" or "451" or "425" or "426" => $"{prefix} — the server closed the connection during transfer.{path}",
                    "500" or "502" or "501" => $"{prefix} — the server does not support a required command.{path}",
                    "530" => $"{prefix} — the server rejected the credentials.{path}",
                    "552" or "452" or "507" => $"{prefix} — the remote disk is full or quota exceeded.{path}",
                    _ => $"{prefix} — the server responded with an error ({code}).{path}",
                };
            }

            if (current is StorageQuotaExceededException)
            {
                return $"{prefix} — the remote disk is full or quota exceeded.{path}";
            }

            if (current is TimeoutException or SshOperationTimeoutException)
            {
                return $"{prefix} — the server timed out while responding.{path}";
            }

            if (current is IOException or System.Net.Sockets.SocketException or FtpMissingSocketException or SshConnectionException)
            {
                return $"{prefix} — the network connection was interrupted.{path}";
            }
        }

        // Keyword checks read only the outermost message, never inner ones. Order decides ties: a
        // message containing both "permission" and "quota" is reported as permission denied.
        string reason = ex.Message;
        string lower = reason.ToLowerInvariant();
        if (lower.Contains("permission") || lower.Contains("access denied"))
        {
            return $"{prefix} — permission denied on the server.{path}";
        }

        if (lower.Contains("not found") || lower.Contains("no such file") || lower.Contains("404"))
        {
            return $"{prefix} — file or directory does not exist on the server.{path}";
        }

        if (lower.Contains("disk") || lower.Contains("space") || lower.Contains("quota"))
        {
            return $"{prefix} — the remote disk is full or quota exceeded.{path}";
        }

        if (lower.Contains("locked") || lower.Contains("in use") || lower.Contains("busy"))
        {
            return $"{prefix} — the file is locked or in use on the server.{path}";
        }

        // Unlike every other branch, this fallback does not append the path suffix.
        return $"{prefix} — {reason}";
    }

    public static string DescribeConnectionFailure(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is FtpCommandException ftp)
            {
                string code = ftp.CompletionCode ?? "unknown";
                string detail = string.IsNullOrWhiteSpace(ftp.Message) ? "(no response text)" : ftp.Message;
                return $"Remote server rejected command: FTP error {code}: {detail}";
            }
        }

        // Only one level of inner exception is described; deeper exceptions in the chain are not
        // shown.
        string inner = ex.InnerException is { } innerException
            ? $" (Inner: [{innerException.GetType().Name}] {innerException.Message})"
            : string.Empty;
        return $"Remote connection failed: [{ex.GetType().Name}] {ex.Message}{inner}";
    }
}
