/*
 * Encrypts an XElement into AES bytes and decrypts such bytes back into an XElement, using a key
 * and IV that SetKey and SetIv must supply first. Each setter stores its array in a small holder
 * object and keeps a delegate to that holder's getter. Both cipher methods read the key and IV
 * through these delegates. Both methods write through a CryptoStream into a MemoryStream, then
 * flush the final block before reading the buffer.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Security.Cryptography;

internal static class ElementCipher
{
    private static Func<byte[]> ReportKeyAccessor;

    private static Func<byte[]> ReportIvAccessor;

    internal static void SetKey(byte[] key)
    {
        KeyHolder holder = new KeyHolder();
        holder.Key = key;
        // The holder keeps a reference to the caller's array, not a copy, so later changes to that
        // array change the key used afterwards.
        ReportKeyAccessor = holder.GetKey;
    }

    internal static void SetIv(byte[] iv)
    {
        IvHolder holder = new IvHolder();
        holder.Iv = iv;
        ReportIvAccessor = holder.GetIv;
    }

    public static byte[] EncryptElement(XElement data)
    {
        // Both setters must have run before this point; otherwise this throws.
        if(ReportKeyAccessor is null || ReportIvAccessor is null)
        {
            throw new InvalidOperationException("Encryption is not initialized.");
        }

        byte[] result = null;
        using (Aes aes = Aes.Create())
        {
            // CreateEncryptor throws unless the key is 16, 24 or 32 bytes long and the IV is 16
            // bytes long.
            using (ICryptoTransform encryptor = aes.CreateEncryptor(ReportKeyAccessor(), ReportIvAccessor()))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        data.Save(cryptoStream);

                        // This writes the padded last block; reading the buffer before this call
                        // would leave it out.
                        cryptoStream.FlushFinalBlock();
                        result = memoryStream.ToArray();
                        memoryStream.Position = 0L;
                    }
                }
            }
        }
        return result;
    }

    public static XElement DecryptElement(byte[] data)
    {
        if(ReportKeyAccessor is null || ReportIvAccessor is null)
        {
            throw new InvalidOperationException("Encryption is not initialized.");
        }

        XElement result = null;
        using (Aes aes = Aes.Create())
        {
            using (ICryptoTransform decryptor = aes.CreateDecryptor(ReportKeyAccessor(), ReportIvAccessor()))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data);
                        // A wrong key or IV, or truncated input, can fail here with a
                        // CryptographicException when the padding is checked.
                        cryptoStream.FlushFinalBlock();
                        // This rewinds the stream so XElement.Load parses the decrypted XML from
                        // its start.
                        memoryStream.Position = 0L;
                        result = XElement.Load(memoryStream);
                    }
                }
            }
        }
        return result;
    }

    private sealed class KeyHolder
    {
        public byte[] Key;

        internal byte[] GetKey()
        {
            return Key;
        }
    }

    private sealed class IvHolder
    {
        public byte[] Iv;

        internal byte[] GetIv()
        {
            return Iv;
        }
    }
}
