using Draderel.Domain.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Draderel.Domain.Services;

/// <summary>
/// Encrypts with AES using a fresh IV each time, and can still decrypt older values stored without
/// an IV.
/// </summary>
public class AesEncryptionService : IEncryptionService
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!"); // 32 bytes for AES-256
    /// <summary>
    /// Used only when the stored value lacks the "iv:" marker.
    /// </summary>
    private static readonly byte[] Iv = Encoding.UTF8.GetBytes("1234567890123456"); // 16 bytes, IV for values stored without an IV prefix
    private const string IvPrefixMarker = "iv:"; // Marks values whose IV precedes the ciphertext

    public string Encrypt(string plainText)
    {
        // Null and empty both map to an empty string, and Decrypt maps an empty string back to
        // empty.
        if (string.IsNullOrEmpty(plainText)) return string.Empty;

        using (Aes aes = Aes.Create())
        {
            aes.Key = Key;
            // A new random IV per call means the same plaintext encrypts to different output each
            // time.
            aes.GenerateIV();
            return EncryptWithAes(plainText, aes);
        }
    }

    private static string EncryptWithAes(string plainText, Aes aes)
    {
        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

        using (var ms = new MemoryStream())
        {
            // The IV is written before the ciphertext, so Decrypt can read it back from the first
            // block.
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                using (var sw = new StreamWriter(cs))
                {
                    sw.Write(plainText);
                }
            }
            // The output format is "iv:" followed by base64 of the IV and then the ciphertext.
            return IvPrefixMarker + Convert.ToBase64String(ms.ToArray());
        }
    }

    /// <summary>
    /// Never throws. Bad base64, a bad padding or a short input all return the literal string
    /// "Decryption Error".
    /// </summary>
    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return string.Empty;

        try
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = Iv;
                return DecryptWithAes(cipherText, aes);
            }
        }
        catch
        {
            return "Decryption Error";
        }
    }

    private static string DecryptWithAes(string cipherText, Aes aes)
    {
        byte[] data;
        int offset = 0;
        if (cipherText.StartsWith(IvPrefixMarker, StringComparison.Ordinal))
        {
            data = Convert.FromBase64String(cipherText.Substring(IvPrefixMarker.Length));
            // With AES's 128-bit block size, the first 16 bytes are the IV and the ciphertext
            // starts at offset 16.
            aes.IV = data.AsSpan(0, aes.BlockSize / 8).ToArray();
            offset = aes.IV.Length;
        }
        else
        {
            // Values without the marker are all ciphertext, decrypted with the fixed IV that was
            // set before this call.
            data = Convert.FromBase64String(cipherText);
        }

        var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using (var ms = new MemoryStream(data, offset, data.Length - offset))
        {
            using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (var sr = new StreamReader(cs))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
