/*
 * Encrypts a string to Base64 Rijndael ciphertext and decrypts it back with one fixed key and IV,
 * so GetDecryptedString reverses GetEncryptedString. Both public methods share one routine.
 */
using System;
using System.Linq;

namespace RALROVO.Crypto
{
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public sealed class EpochCrypto
    {
        public static string GetEncryptedString(string toEncrypt)
        {
            return DoOperation(toEncrypt, true);
        }
        public static string GetDecryptedString(string toDecrypt)
        {
            return DoOperation(toDecrypt, false);
        }
        private static string DoOperation(string aString, bool doEncrypt)
        {
            string returnValue = null;

            var rijn = new RijndaelManaged();
            // Key and IV come from constant strings, so equal inputs always give equal ciphertext.
            byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
            byte[] IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");

            var unicodeEncoding = new UnicodeEncoding();
            ICryptoTransform cipher = null;
            byte[] bytesIn = null;

            // Null or empty input returns null in both directions, so an empty string does not
            // round-trip.
            if (String.IsNullOrEmpty(aString))
            {
                return returnValue;
            }

            if (doEncrypt)
            {
                cipher = rijn.CreateEncryptor(key, IV);
                bytesIn = unicodeEncoding.GetBytes(aString);
            }
            else
            {
                cipher = rijn.CreateDecryptor(key, IV);
                // Ciphertext travels as Base64, so malformed input throws FormatException here.
                bytesIn = Convert.FromBase64String(aString);
            }

            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, cipher, CryptoStreamMode.Write))
                {
                    // Disposing the CryptoStream writes the final padded block into ms, so ms is
                    // read only after this block closes.
                    cs.Write(bytesIn, 0, bytesIn.Length);
                }

                if (doEncrypt)
                {
                    returnValue = Convert.ToBase64String(ms.ToArray());
                    return returnValue;
                }
                else
                {
                    returnValue = unicodeEncoding.GetString(ms.ToArray());
                    return returnValue;
                }
            }
        }
    }
}
