using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public static class Encryption
    {
        /// <summary>
        /// AES-256（CBC）で暗号化する。鍵はパスワードのSHA-256。
        /// </summary>
        /// <returns>Base64（IV + 暗号文）。</returns>
        public static string EncryptString(string plainText, string password)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(plainText);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }
    }
}
