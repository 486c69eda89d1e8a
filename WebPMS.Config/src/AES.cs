/*
 * Encrypts and decrypts strings with AES (RijndaelManaged) in ECB mode with PKCS7 padding. Encrypt
 * returns Base64 text and Decrypt accepts it. Each direction has two overloads: one uses a key
 * literal built into the class, the other takes the key from the caller. A value can only be
 * decrypted with the key that encrypted it. Every call reads the key as UTF-8 bytes, builds a
 * single-use transform and disposes it in finally, and any error inside the cipher steps is
 * written through TextLog.Exception instead of being thrown.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WebPMS.Config
{
    public class AES
    {
        /// <summary>
        /// Size example: a 5-byte UTF-8 input is padded to one 16-byte block and returns 24 Base64
        /// characters. An input of exactly 16 bytes gains a full padding block and returns 44
        /// characters.
        /// </summary>
        public static string Encrypt(string toEncrypt)
        {
            RijndaelManaged rDel = new RijndaelManaged();
            ICryptoTransform cTransform = null;
            byte[] key = null;
            byte[] toEncryptArray = null;
            byte[] resultArray = null;
            try
            {
                key = UTF8Encoding.UTF8.GetBytes("YOUR_16_BYTE_KEY");
                toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);
                // The key's UTF-8 byte count must be 16, 24 or 32; any other length makes this
                // setter throw, and the catch below logs it.
                rDel.Key = key;
                // ECB uses no IV, so the same text and key always give the same Base64 string, and
                // the decryptor needs nothing but the key.
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                cTransform = rDel.CreateEncryptor();
                resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            }
            catch (Exception ex)
            { TextLog.Exception("", "AES", "Error - Encrypt: " + ex.Message + ", StackTrace: " + ex.StackTrace); }
            finally
            {
                rDel = null;
                if (cTransform != null) cTransform.Dispose();
            }

            // If the try block failed, resultArray is still null, and reading its Length here
            // throws a NullReferenceException after the error was logged.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Encrypt(string toEncrypt, string key)
        {
            RijndaelManaged rDel = new RijndaelManaged();
            ICryptoTransform cTransform = null;
            byte[] keyArray = null;
            byte[] toEncryptArray = null;
            byte[] resultArray = null;
            try
            {
                // The caller's key is measured in UTF-8 bytes, so a 16-character key containing
                // non-ASCII characters is longer than 16 bytes and is rejected by the Key setter.
                keyArray = UTF8Encoding.UTF8.GetBytes(key);
                toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                cTransform = rDel.CreateEncryptor();
                resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            }
            catch (Exception ex)
            { TextLog.Exception("", "AES", "Error - Encrypt: " + ex.Message + ", StackTrace: " + ex.StackTrace); }
            finally
            {
                rDel = null;
                if (cTransform != null) cTransform.Dispose();
            }
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Decrypt(string toDecrypt)
        {
            //get the byte code of the string 
            byte[] keyArray = null;
            byte[] toDecryptArray = null;
            RijndaelManaged rDel = new RijndaelManaged();
            ICryptoTransform cTransform = null;
            byte[] resultArray = null;
            try
            {
                keyArray = UTF8Encoding.UTF8.GetBytes("YOUR_16_BYTE_KEY");
                // The input must be valid Base64; otherwise FromBase64String throws a
                // FormatException, which is caught and logged.
                toDecryptArray = Convert.FromBase64String(toDecrypt);
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                cTransform = rDel.CreateDecryptor();

                // A wrong key usually shows up here as a padding error in TransformFinalBlock,
                // which the catch logs.
                resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            }
            catch (Exception ex)
            { TextLog.Exception("", "AES", "Error - Decrypt: " + ex.Message + ", StackTrace: " + ex.StackTrace); }
            finally
            {
                rDel = null;
                if (cTransform != null) cTransform.Dispose();
            }
            //decrypt the details and convert back to a string; "" when decryption failed (logged above)
            return resultArray == null ? string.Empty : UTF8Encoding.UTF8.GetString(resultArray);
        }

        public static string Decrypt(string toDecrypt, string key)
        {
            //get the byte code of the string 
            byte[] keyArray = null;
            byte[] toDecryptArray = null;
            RijndaelManaged rDel = new RijndaelManaged();
            ICryptoTransform cTransform = null;

            byte[] resultArray = null;
            try
            {
                keyArray = UTF8Encoding.UTF8.GetBytes(key);
                // Same flow as the single-argument Decrypt, but with the caller's key, which must
                // match the one passed to the Encrypt that produced the text.
                toDecryptArray = Convert.FromBase64String(toDecrypt);
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                cTransform = rDel.CreateDecryptor();

                resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            }
            catch (Exception ex)
            { TextLog.Exception("", "AES", "Error - Decrypt: " + ex.Message + ", StackTrace: " + ex.StackTrace); }
            finally
            {
                rDel = null;
                if (cTransform != null) cTransform.Dispose();
            }
            //decrypt the details and convert back to a string; "" when decryption failed (logged above)
            return resultArray == null ? string.Empty : UTF8Encoding.UTF8.GetString(resultArray);
        }
    }
}
