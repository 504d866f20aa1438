using Draderel.Domain.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Draderel.Domain.Services;

/// <summary>
/// Encrypts with AES under this install's own key and a fresh IV each time, and can still decrypt
/// older values stored under the built-in key, with or without an IV.
/// </summary>
public class AesEncryptionService : IEncryptionService
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!"); // 32 bytes for AES-256, reads values stored before the install key
    private const string KeyPrefixMarker = "key:"; // Marks values encrypted with the install key
    /// <summary>
    /// A random key made on first use and kept beside the database in a file only the user may
    /// read, so the program's files alone open nothing stored.
    /// </summary>
    private readonly Lazy<byte[]> _installKey = new(LoadInstallKey);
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
            aes.Key = _installKey.Value;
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
            // The output format is "key:iv:" followed by base64 of the IV and then the ciphertext.
            return KeyPrefixMarker + IvPrefixMarker + Convert.ToBase64String(ms.ToArray());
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
                var installKey = cipherText.StartsWith(KeyPrefixMarker, StringComparison.Ordinal);
                aes.Key = installKey ? _installKey.Value : Key;
                aes.IV = Iv;
                return DecryptWithAes(installKey ? cipherText.Substring(KeyPrefixMarker.Length) : cipherText, aes);
            }
        }
        catch
        {
            return "Decryption Error";
        }
    }

    private static byte[] LoadInstallKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draderel");
        var path = Path.Combine(folder, "encryption.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(path, options)) stream.Write(key);
        return key;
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
