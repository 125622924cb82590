/*
 * Tells the tests where the servers started by start.sh listen, and which folder on the server's
 * own disk holds each remote root, so tests can check transport results by reading the server's
 * files directly. For maps a kind string to connection settings, a login secret, a prefix for
 * remote roots and a prefix for disk paths. NewRoot builds a unique root and profile from that,
 * and TempDir makes a unique local folder.
 */
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Tests;

/// <summary>
/// Where the servers started by tests/servers/start.sh listen; the same environment variables and
/// defaults as the script.
/// </summary>
internal static class TestServers
{
    /// <summary>
    /// Holds the server-side files the tests read directly: the SSH client keys and the WebDAV
    /// store.
    /// </summary>
    public const string State = "/var/lib/syncmirror-test";

    /// <summary>
    /// Only an unset variable falls back; a variable set to an empty string is returned as empty.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// Read again on every access, so a changed environment variable takes effect without a
    /// restart.
    /// </summary>
    public static string Host => Env("SM_TEST_HOST", "localhost");
    public static string User => Env("SM_TEST_USER", "smtest");
    public static string Password => Env("SM_TEST_PASSWORD", "smtest-pass");
    public static string KeyPassphrase => Env("SM_TEST_KEY_PASSPHRASE", "smtest-key-pass");

    /// <summary>Protocol, port, login kind ("password", "key", "key+passphrase") and the server-side folder a remote root maps to.</summary>
    public static (ConnectionSettings Connection, string Secret, string RootPrefix, string DiskPrefix) For(string kind)
    {
        // FTP and SFTP roots sit under this home path and map to the same absolute path on disk,
        // so their disk prefix is empty.
        var home = "/home/" + User;
        var connection = new ConnectionSettings { Host = Host, Username = User };
        switch (kind)
        {
            case "ftp":
            case "ftps":
                connection.Protocol = kind == "ftp" ? ProtocolType.Ftp : ProtocolType.Ftps;
                connection.Port = int.Parse(Env("SM_TEST_FTP_PORT", "2121"));
                return (connection, Password, home, string.Empty);
            case "webdav":
                connection.Protocol = ProtocolType.WebDav;
                // The WebDAV transport gets the scheme as part of the host.
                connection.Host = "http://" + Host;
                connection.Port = int.Parse(Env("SM_TEST_DAV_PORT", "8088"));
                // WebDAV roots get no prefix; their files live under the state folder, so a root
                // "/t-x" lies on disk at State + "/dav/t-x".
                return (connection, Password, string.Empty, State + "/dav");
            // Any kind other than ftp, ftps and webdav is SFTP: "sftp" logs in with the password,
            // and every other kind logs in with a key.
            default:
                connection.Protocol = ProtocolType.Sftp;
                connection.Port = int.Parse(Env("SM_TEST_SFTP_PORT", "2222"));
                if (kind == "sftp")
                {
                    return (connection, Password, home, string.Empty);
                }

                connection.AuthType = AuthType.PrivateKey;
                // Only "sftp-key-passphrase" gets the protected key and the passphrase as its
                // secret; "sftp-key" gets the plain key and an empty secret.
                var withPassphrase = kind == "sftp-key-passphrase";
                connection.PrivateKeyPath = State + "/ssh/" + (withPassphrase ? "client_pass" : "client_plain");
                return (connection, withPassphrase ? KeyPassphrase : string.Empty, home, string.Empty);
        }
    }

    /// <summary>A fresh remote root for one test, and the local folder the server keeps it in.</summary>
    public static (ConnectionSettings Connection, ConnectionProfile Profile, string DiskRoot) NewRoot(string kind)
    {
        var (connection, secret, prefix, disk) = For(kind);
        // Appends 12 hex digits of a GUID, so each test gets a separate folder, for example prefix
        // + "/t-" followed by 12 hex digits.
        var root = prefix + "/t-" + Guid.NewGuid().ToString("N")[..12];
        var profile = new ConnectionProfile(connection.Protocol, connection.Host, connection.Port, connection.Username, secret, root);
        // For SFTP the disk prefix is empty, so DiskRoot equals the absolute root.
        return (connection, profile, disk + root);
    }

    public static string TempDir()
    {
        // Never removed here; each call returns a new, empty folder.
        var dir = Path.Combine(Path.GetTempPath(), "sm-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
