/*
 * Encrypts text with AES-CBC under the UTF-8 bytes of a key string, decrypts Base64 text back, and
 * builds random uppercase strings. Encrypt returns raw bytes but Decrypt takes Base64, so callers
 * must Base64-encode between them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrariVia
{
    internal class AES
    {
        /// <summary>
        /// Shared by Encrypt and Decrypt; both must use the same IV for a round trip to succeed.
        /// </summary>
        private static byte[] IV = new byte[16];
        public static byte[] Encrypt(string plainText, string strKey)
        {
            byte[] encrypted;
            // The UTF-8 byte count must be a valid AES key length (16, 24 or 32); CreateEncryptor
            // uses this key's own length and throws otherwise.
            byte[] key = Encoding.UTF8.GetBytes(strKey);

            using (AesManaged aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                ICryptoTransform encryptor = aes.CreateEncryptor(key, IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {

                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }

                        // Read only after disposing the StreamWriter closed the CryptoStream,
                        // which writes the final padded block; reading earlier would lose it.
                        encrypted = ms.ToArray();
                    }
                }
            }
            return encrypted;
        }

        public static string Decrypt(string base64Text, string strKey)
        {
            string decrypted = null;
            byte[] cipherText = Convert.FromBase64String(base64Text);
            byte[] key = Encoding.UTF8.GetBytes(strKey);
            using (AesManaged aes = new AesManaged())
            {
                ICryptoTransform decryptor = aes.CreateDecryptor(key, IV);
                using (MemoryStream ms = new MemoryStream(cipherText))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {

                        using (StreamReader sr = new StreamReader(cs))
                        {
                            decrypted = sr.ReadToEnd();
                            return decrypted;
                        }
                    }
                }
            }
        }

        public static string RandomString(int size)
        {

            StringBuilder builder = new StringBuilder();
            char ch;
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    random.GetBytes(buffer);
                    // Maps four random bytes to a letter; e.g. a value of 27 gives 27 % 26 = 1, so
                    // 'B'.
                    ch = (char)('A' + BitConverter.ToUInt32(buffer, 0) % 26);
                    builder.Append(ch);
                }
            }

            // The builder already holds size letters, so the zero padding is always cut off; a
            // negative size skips the loop and makes Substring throw.
            return (builder.ToString() + "00000000000000000000000000000000").Substring(0, size);

        }


    }
}
