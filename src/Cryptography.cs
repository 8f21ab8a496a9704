/*
 * Turns a PIN code into the uppercase hexadecimal SHA-256 digest of its UTF-8 bytes, logging and
 * swallowing any error.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Api
{
    internal static class Cryptography
    {
        private static readonly ILog log = LogManager.GetLogger("Cryptography");

        public static string GetHash(string pinCode)
        {
            if (String.IsNullOrEmpty(pinCode))
            {
                // Null or empty input is returned unchanged rather than hashed.
                return pinCode;
            }

            var hash = "";
            try
            {
                //Will store the PIN code bytes
                byte[] pinCodeBytes = Encoding.UTF8.GetBytes(pinCode);

                //Handles the hashing process
                using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                {
                    // Compute the hash of "pinCodeBytes"
                    var sha256_hash = sha.ComputeHash(pinCodeBytes);

                    //Will store our hashed PIN code
                    foreach (byte code in sha256_hash)
                    {
                        // Each of the 32 digest bytes becomes two uppercase hex digits, for
                        // example 0x0A gives "0A", so the result is 64 characters;
                        // IconManager.GetSha256 formats the same digest in lowercase.
                        hash += string.Format("{0:X2}", code);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("An error occured while hashing PIN code");
                log.Error(e);
            }
            // When hashing throws, the error is logged and the string built so far is returned,
            // which is empty if the failure came before formatting.
            return hash;
        }
    }
}
