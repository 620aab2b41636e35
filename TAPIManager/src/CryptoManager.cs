/*
 * Encrypts ASCII text with AES-128 in CBC mode with zero padding and returns it as uppercase hex,
 * and turns such hex or raw bytes back into text. Encrypt and both Decrypt overloads build their
 * cipher from the same static key and IV, so the output of Encrypt round-trips through
 * Decrypt(string). Because zero padding adds no length marker, Decrypt cuts the plaintext after
 * its last non-zero byte, so trailing NUL characters in the original text do not survive.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TAPIManager
{
    public class CryptoManager
    {
        private static readonly string AesKey = "PLACEHOLDER-KEY!";
        private static byte[] AesIV = new byte[16];
        /// <summary>
        /// Runs once before any member is used and sets every IV byte to 1; every cipher reads this
        /// shared array.
        /// </summary>
        static CryptoManager()
        {
            for (int i = 0; i < AesIV.Length; i++)
            {
                AesIV[i] = 1;
            }
        }

        public static string Encrypt(string originString)
        {
            var cipher = new AesCryptoServiceProvider();
            cipher.BlockSize = 128;
            cipher.KeySize = 128;
            cipher.IV = AesIV;
            // The key string must give exactly 16 ASCII bytes to match the 128-bit KeySize.
            cipher.Key = Encoding.ASCII.GetBytes(AesKey);
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.Zeros;

            var originBytes = Encoding.ASCII.GetBytes(originString);
            using (var encryptor = cipher.CreateEncryptor())
            {
                var encryptedMessage = encryptor.TransformFinalBlock(originBytes, 0, originBytes.Length);
                // BitConverter gives "0A-FF"; dropping the dashes leaves two hex characters per
                // byte, "0AFF".
                return BitConverter.ToString(encryptedMessage).Replace("-", "");
            }
        }

        public static string Decrypt(string hexString)
        {
            // Each even index starts a two-character base-16 byte, so "0AFF" becomes {0x0A, 0xFF}.
            byte[] encryptedMessage = Enumerable.Range(0, hexString.Length)
                                    .Where(x => x % 2 == 0)
                                    .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                                    .ToArray();
            return Decrypt(encryptedMessage);
        }

        public static string Decrypt(byte[] encryptedMessage)
        {
            var cipher = new AesCryptoServiceProvider();
            cipher.BlockSize = 128;
            cipher.KeySize = 128;
            cipher.IV = AesIV;
            cipher.Key = Encoding.ASCII.GetBytes(AesKey);
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.Zeros;

            using (var decryptor = cipher.CreateDecryptor())
            {
                var originBytes = decryptor.TransformFinalBlock(encryptedMessage, 0, encryptedMessage.Length);
                // For decrypted bytes {0x41, 0x42, 0, 0}, idx is 1 and the count is 2, which gives
                // "AB".
                var idx = byteArrayDefrag(originBytes);
                return Encoding.ASCII.GetString(originBytes, 0, idx + 1);
            }
        }

        /// <summary>
        /// Returns the index of the last non-zero byte, or 0 when every byte is zero or the array
        /// is empty.
        /// </summary>
        public static int byteArrayDefrag(byte[] sData)
        {
            int result = 0;
            for (int i = 0; i < sData.Length; i++)
            {
                if (sData[i] != 0)
                {
                    result = i;
                }
            }

            return result;
        }
    }
}
