/*
 * Decrypts a byte array with AES in CBC mode and PKCS7 padding, using a key and IV fixed in this
 * class, and returns the plaintext.
 */
using System;
using System.Security.Cryptography;

namespace ChronoTriggerCZ
{
    internal static class CryptoHelper
    {
        /// <summary>
        /// 32 bytes, so AES uses a 256-bit key.
        /// </summary>
        private static readonly byte[] Key = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// 16 bytes, matching the AES block size that CBC requires.
        /// </summary>
        private static readonly byte[] IV = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static byte[] Decrypt(byte[] encryptedData)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var decryptor = aes.CreateDecryptor())
                using (var ms = new System.IO.MemoryStream(encryptedData))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var result = new System.IO.MemoryStream())
                {
                    // A wrong key or corrupted input fails the padding check and throws a
                    // CryptographicException.
                    cs.CopyTo(result);
                    return result.ToArray();
                }
            }
        }
    }
}
