/*
 * Encrypts and decrypts strings with TripleDES in ECB mode and PKCS7 padding, with Base64 as the
 * text form. The key string is the fixed prefix, optionally followed by a caller's suffix. With
 * hashing on, MD5 reduces that string to 16 bytes, which TripleDES uses as a two-key key. Encrypt
 * and Decrypt must get the same key string and hashing flag, or decryption throws or returns wrong
 * text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PELDERIX.LocalConnector.Models.Utils
{
    public class Encryption
    {
        public const string securityKeyPrefix = "CBAABCDEFGFED";

        public static string Encrypt(string toEncrypt)
        {
            return Encrypt(toEncrypt, true, Encryption.securityKeyPrefix);
        }

        public static string Encrypt(string toEncrypt, string keyappend)
        {
            return Encrypt(toEncrypt, true, Encryption.securityKeyPrefix + keyappend);
        }

        /// <summary>
        /// With hashing, a key string of any length yields a 16-byte digest. Without hashing, its
        /// UTF-8 bytes are used as they are and must be 16 or 24 bytes long, or setting Key throws.
        /// </summary>
        public static string Encrypt(string toEncrypt, bool useHashing, string securityKey = securityKeyPrefix)
        {
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
            byte[] key;
            if (useHashing)
            {
                MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
                key = hashProvider.ComputeHash(Encoding.UTF8.GetBytes(securityKey));
                hashProvider.Clear();
            }
            else
            {
                key = Encoding.UTF8.GetBytes(securityKey);
            }
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = key;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            // ECB uses no IV, so equal inputs under one key give equal outputs. A 5-byte input
            // pads to one 8-byte block, and an 8-byte input to two blocks.
            byte[] array = tripleDESCryptoServiceProvider.CreateEncryptor().TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tripleDESCryptoServiceProvider.Clear();
            return Convert.ToBase64String(array, 0, array.Length);
        }

        public static string Decrypt(string cipherString)
        {
            return Decrypt(cipherString, true, Encryption.securityKeyPrefix);
        }
        public static string Decrypt(string cipherString, string keyappend)
        {
            return Decrypt(cipherString, true, Encryption.securityKeyPrefix + keyappend);
        }

        public static string Decrypt(string cipherString, bool useHashing, string securityKey = securityKeyPrefix)
        {
            // Input that is not Base64 throws FormatException. A wrong key usually fails the
            // padding check in TransformFinalBlock with a CryptographicException.
            byte[] array = Convert.FromBase64String(cipherString);
            byte[] key;
            if (useHashing)
            {
                MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
                key = hashProvider.ComputeHash(Encoding.UTF8.GetBytes(securityKey));
                hashProvider.Clear();
            }
            else
            {
                key = Encoding.UTF8.GetBytes(securityKey);
            }
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = key;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            byte[] bytes = tripleDESCryptoServiceProvider.CreateDecryptor().TransformFinalBlock(array, 0, array.Length);
            tripleDESCryptoServiceProvider.Clear();
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
