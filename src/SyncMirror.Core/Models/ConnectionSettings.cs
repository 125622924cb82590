using System.Text.Json.Serialization;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Models;

/// <summary>
/// Connection configuration for a remote FTP/SFTP server.
/// </summary>
public sealed class ConnectionSettings
{
    [JsonPropertyName("protocol")]
    public ProtocolType Protocol { get; set; }

    /// <summary>
    /// The remote host address (IP or domain).
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// The default is 21 and is not derived from Protocol. An SFTP profile must set its own port.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 21;

    /// <summary>
    /// The username for authentication (stored plaintext).
    /// </summary>
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// The Base64-encoded DPAPI-encrypted secret (password or private key passphrase).
    /// </summary>
    [JsonPropertyName("encryptedSecret")]
    public string? EncryptedSecret { get; set; }

    /// <summary>
    /// Only the secret is encrypted. The key file path is stored as plain text.
    /// </summary>
    [JsonPropertyName("privateKeyPath")]
    public string PrivateKeyPath { get; set; } = string.Empty;

    /// <summary>
    /// The authentication type used for this connection.
    /// </summary>
    [JsonPropertyName("authType")]
    public AuthType AuthType { get; set; }
}
