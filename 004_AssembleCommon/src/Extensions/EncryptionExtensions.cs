using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Assemble.Common.Extensions
{
    /// <summary>
    /// Reversible encryption of stored secrets (tokens, cookies) for the current user: AES with a random
    /// key kept in the user's local application data, so every Assemble program of that user reads back
    /// what another wrote. The text is base64 of IV + cipher text.
    /// </summary>
    public static class EncryptionExtensions
    {
        private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(LoadOrCreateKey);

        public static string Encrypt(this string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key.Value;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    var result = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(result, 0);
                    cipher.CopyTo(result, aes.IV.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// Throws (FormatException, CryptographicException) on text that was not written by Encrypt.
        /// </summary>
        public static string Decrypt(this string encryptedText)
        {
            var data = Convert.FromBase64String(encryptedText);
            using (var aes = Aes.Create())
            {
                var iv = new byte[aes.BlockSize / 8];
                if (data.Length <= iv.Length)
                    throw new CryptographicException("The text is not encrypted.");
                Array.Copy(data, iv, iv.Length);
                aes.Key = Key.Value;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }

        private static byte[] LoadOrCreateKey()
        {
            var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "Assemble");
            var path = Path.Combine(folder, "secret.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                var key = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }
                try
                {
                    using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    {
                        stream.Write(key, 0, key.Length);
                    }
                    return key;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another process created the key first: use that one.
                }
            }
            return File.ReadAllBytes(path);
        }
    }
}
