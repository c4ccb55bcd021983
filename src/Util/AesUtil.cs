using System;
using System.Security.Cryptography;
using System.Text;

namespace GifMake.Util
{
    /// <summary>
    /// AES-256 for the user file: the key is the SHA-256 of the given text, and the random IV is
    /// stored in front of the cipher text, all as Base64.
    /// </summary>
    public static class AesUtil
    {
        public static string Encrypt(string text, string key)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
            var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            var result = new byte[aes.IV.Length + data.Length];
            aes.IV.CopyTo(result, 0);
            data.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string Decrypt(string text, string key)
        {
            var bytes = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }
    }
}
