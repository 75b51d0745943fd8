/*
 * Encrypts and decrypts config text with AES under a 16-byte key derived from a password string,
 * and reads and writes config files, encrypting only those whose extension is .ffc in any case.
 * Encrypt and Decrypt derive the key and set the IV the same way, so text written by
 * WriteConfigFile comes back through ReadConfigFile, which then flattens it onto one line.
 */
using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Core.Crypto;

public static class ConfigDecryptor
{
    public const string DefaultKey = "CONFIG_KEY_PLACEHOLDER";

    /// <summary>
    /// Returns null instead of throwing on any failure, such as input that is not Base64, a
    /// different key or bad padding.
    /// </summary>
    public static string? Decrypt(string base64Encrypted, string key = DefaultKey)
    {
        try
        {
            var encryptedBytes = Convert.FromBase64String(base64Encrypted);
            
            using var derive = new PasswordDeriveBytes(key, null);
            // With no salt the same key string always yields the same 16 bytes (AES-128), which is
            // what lets Decrypt undo Encrypt.
            var keyBytes = derive.GetBytes(16);

            using var aes = Aes.Create();
            aes.Key = keyBytes;
            aes.IV = new byte[16];

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using var msDecrypt = new System.IO.MemoryStream(encryptedBytes);
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new System.IO.StreamReader(csDecrypt);
            
            return srDecrypt.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    public static string Encrypt(string plaintext, string key = DefaultKey)
    {
        using var derive = new PasswordDeriveBytes(key, null);
        var keyBytes = derive.GetBytes(16);

        using var aes = Aes.Create();
        aes.Key = keyBytes;
        aes.IV = new byte[16];

        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using var msEncrypt = new System.IO.MemoryStream();
        using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
        using (var swEncrypt = new System.IO.StreamWriter(csEncrypt))
        {
            swEncrypt.Write(plaintext);
        }
        // ToArray runs only after the writer's using block has closed, which flushes the final
        // padded block through the CryptoStream into the MemoryStream.
        return Convert.ToBase64String(msEncrypt.ToArray());
    }

    public static void WriteConfigFile(string path, string content)
    {
        if (System.IO.Path.GetExtension(path).Equals(".ffc", StringComparison.OrdinalIgnoreCase))
        {
            System.IO.File.WriteAllText(path, Encrypt(content));
        }
        else
        {
            System.IO.File.WriteAllText(path, content);
        }
    }

    public static string? ReadConfigFile(string path)
    {
        try
        {
            var content = System.IO.File.ReadAllText(path).Trim();
            if (System.IO.Path.GetExtension(path).Equals(".ffc", StringComparison.OrdinalIgnoreCase))
            {
                // If decryption fails the raw file text is kept, so a .ffc file holding plain text
                // still loads.
                content = Decrypt(content) ?? content;
            }
            // Normalize multiline continuation
            content = content.Replace(" ^", " ").Replace("\r\n", " ").Replace("\n", " ");
            return content;
        }
        catch
        {
            return null;
        }
    }
}
