using System.Security.Cryptography;
using System.Text;

namespace SyncMirror.Core.Security;

/// <summary>
/// Encrypts and decrypts secrets using the current user's Windows DPAPI context.
/// The encrypted output is only decryptable on the same machine under the same user profile.
/// </summary>
public sealed class DpapiSecurityService
{
    /// <summary>
    /// Encrypts plain text and returns a Base64-encoded ciphertext.
    /// </summary>
    public string Encrypt(string plainText)
    {
        // Null throws. An empty string is accepted and encrypts normally.
        ArgumentNullException.ThrowIfNull(plainText);

        var bytes = Encoding.UTF8.GetBytes(plainText);
        // No extra entropy is used, so any process running as the same user can decrypt the
        // result.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Decrypts Base64-encoded ciphertext. Returns null if ciphertext is invalid or tampered.
    /// </summary>
    public string? Decrypt(string? encryptedBase64)
    {
        // Null or empty input yields null, so CanDecrypt returns false for it.
        if (string.IsNullOrEmpty(encryptedBase64))
        {
            return null;
        }

        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            // Another user, another machine or altered bytes raise CryptographicException, which
            // is reported as null.
            var plainBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies whether ciphertext can be decrypted by current user on this machine.
    /// </summary>
    public bool CanDecrypt(string? encryptedBase64)
    {
        return Decrypt(encryptedBase64) is not null;
    }
}
