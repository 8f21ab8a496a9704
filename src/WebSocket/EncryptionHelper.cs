/*
 * Encrypts and decrypts strings with AES for the WebSocket exchange, deriving the key from a
 * secret and a salt. Both directions must use the same key, salt and fixed IV, and the ciphertext
 * travels as base64.
 */
using log4net;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Api.WebSocket
{
    public static class EncryptionHelper
    {
        public static string CreateFixedSizeKey(string key, string salt)
        {
            // MD5 of the UTF-8 key plus salt, as 32 lowercase hex characters; the UTF-8 bytes of
            // that text form a 32-byte, 256-bit AES key.
            using (var md5 = MD5.Create())
            {
                var result = Encoding.UTF8.GetBytes(key + salt);
                var keyHash = md5.ComputeHash(result);
                var hash = new StringBuilder();
                foreach (var c in keyHash)
                {
                    hash.Append(c.ToString("x2"));
                }

                return hash.ToString();
            }
        }

        public static string EncryptString(string encryptKey, string salt, string plainText)
        {
            // Empty input gives empty output, and DecryptString maps empty back to empty, so the
            // pair round-trips.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            var iv = new byte[16];  //initialized to zero by jwng websocket server
            byte[] encrypted;
            var validSizeKey = CreateFixedSizeKey(encryptKey, salt);

            // Aes.Create defaults to CBC mode with PKCS7 padding, which both methods share.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(validSizeKey);
                aesAlg.IV = iv;

                // Create an encryptor to perform the stream transform.
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The StreamWriter writes the text as UTF-8, which the StreamReader in
                    // DecryptString reads back.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        // Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }
                    // ToArray is called only after the CryptoStream is disposed, since disposal
                    // writes the final padded block; reading earlier would lose it.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        public static string DecryptString(string decryptKey, string salt, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;

            var iv = new byte[16];  //initialized to zero by jwng websocket server
            // Malformed base64 throws FormatException here, before any decryption starts.
            var cipher = Convert.FromBase64String(cipherText);
            var validSizeKey = CreateFixedSizeKey(decryptKey, salt);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(validSizeKey);
                aesAlg.IV = iv;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipher))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // Read the decrypted bytes from the decrypting stream
                    // and place them in a string.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
