using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Contains methods that are used to encrypt and decrypt secure data, like passwords.
/// </summary>
internal static class TripleDesCipher
{
    /// <summary>
    /// Both stay null until their setters run; ThrowIfKeyIsNotSet depends on that.
    /// </summary>
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;

    /// <summary>
    /// Sets the key for encryption and decryption.
    /// </summary>
    /// <param name="key">Key for encryption and decryption using Triple DES encryption.</param>
    internal static void SetKey(byte[] key)
    {
        // The lambda captures the array reference, so later changes to the caller's array affect
        // every subsequent call.
        _getKey = () => key;
    }

    /// <summary>
    /// Sets the initialization vector for encryption and decryption.
    /// </summary>
    /// <param name="iv">Initialization vector for encryption and decryption using Triple DES encryption.</param>
    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    /// <summary>
    /// Encrypts the specified data.
    /// </summary>
    /// <param name="data">The data to be encrypted.</param>
    /// <returns>Encrypted data.</returns>
    internal static string Encrypt(string data)
    {
        // Must run before the delegates are invoked; otherwise a missing key surfaces as a
        // NullReferenceException.
        ThrowIfKeyIsNotSet();

        using (TripleDES tripleDes = TripleDES.Create())
        {
            using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv()))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                // Default PKCS7 padding rounds up to 8-byte blocks, e.g. 5 bytes become 8 and 8
                // become 16.
                byte[] encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                return Convert.ToBase64String(encrypted);
            }
        }
    }

    /// <summary>
    /// Decrypts the specified data.
    /// </summary>
    /// <param name="data">The data to be decrypted.</param>
    /// <returns>Decrypted data.</returns>
    internal static string Decrypt(string data)
    {
        ThrowIfKeyIsNotSet();

        using (TripleDES tripleDes = TripleDES.Create())
        {
            using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv()))
            {
                // Malformed Base64 throws FormatException here.
                byte[] bytes = Convert.FromBase64String(data);
                byte[] decrypted = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(decrypted);
            }
        }
    }

    /// <summary>
    /// Checks if key and initialization vector are set and throws exception if they are not set.
    /// </summary>
    private static void ThrowIfKeyIsNotSet()
    {
        // A key without an IV still throws.
        if ((_getKey != null) && (_getIv != null))
        {
            return;
        }

        throw new InvalidOperationException(StringLookup.skx(5036));
    }
}
