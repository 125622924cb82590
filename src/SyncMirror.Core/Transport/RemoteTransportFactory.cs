/*
 * Maps a protocol to a remote transport, copies SFTP key settings from connection settings, and
 * gives each protocol's default port.
 */
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Transport;

public static class RemoteTransportFactory
{
    public static IRemoteTransport Create(ProtocolType protocol)
    {
        // Ftp, Ftps and any unlisted value all get the FTP transport.
        return protocol switch
        {
            ProtocolType.Sftp => new SftpRemoteTransport(),
            ProtocolType.WebDav => new WebDavRemoteTransport(),
            _ => new FtpRemoteTransport()
        };
    }

    public static IRemoteTransport Create(ConnectionSettings connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var transport = Create(connection.Protocol);
        // Only SFTP transports receive the auth type and key path; others are returned unchanged.
        if (transport is SftpRemoteTransport sftp)
        {
            sftp.AuthType = connection.AuthType;
            sftp.PrivateKeyPath = connection.PrivateKeyPath;
        }

        return transport;
    }

    /// <summary>
    /// Unlisted values fall back to 21, matching the FTP fallback in Create.
    /// </summary>
    public static int DefaultPort(ProtocolType protocol) => protocol switch
    {
        ProtocolType.Ftp => 21,
        ProtocolType.Ftps => 990,
        ProtocolType.Sftp => 22,
        ProtocolType.WebDav => 443,
        _ => 21
    };
}
