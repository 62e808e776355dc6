using System.Security.Cryptography;
using System.Text;
using Zaltavex.GarviTra.Log;
using System;

namespace Setup.Core
{
    /// <summary>
    /// Handling encoding and decoding of sensitive user data
    /// </summary>
    public class DataResponder
    {
        /// <summary>
        /// Crypto provider for cases when we don't have own entropy
        /// </summary>
        private static RNGCryptoServiceProvider m_cryptoProvider = new RNGCryptoServiceProvider();

        /// <summary>
        /// Entropy size
        /// </summary>
        private const int c_entropySize = 16;


        /// <summary>
        /// protects data by sensitive information protection class
        /// </summary>        
        ///  <param name="password">password to encode</param>
        /// <returns>returns encoded text from password given</returns>
        public static string EncryptPassword(string password)
        {
            // With no entropy, only the current Windows user's DPAPI key protects the data.
            return EncryptPassword(password, null);
        }

        /// <summary>
        /// protects data by sensitive information protection class
        /// </summary>        
        ///  <param name="password">password to encode</param>  
        ///  <param name="entropy">entropy info</param>        
        /// <returns>returns encoded text from password given</returns>
        public static string EncryptPassword(string password, byte[] entropy)
        {          
            try
            {
                // Null or empty input is returned unchanged and not encrypted.
                if (!string.IsNullOrEmpty(password))
                {
                    byte[] DataToEncode = Encoding.UTF8.GetBytes(password);
                    // CurrentUser scope means only the same Windows user can decrypt the data, and
                    // decryption needs the same entropy bytes.
                    byte[] ret = ProtectedData.Protect(DataToEncode, entropy, DataProtectionScope.CurrentUser);
                    return Convert.ToBase64String(ret);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to encrypt password", ex);
            }

            // When encryption fails, the plain password is returned, so callers cannot tell from
            // the result whether it was protected.
            return password;
        }


        /// <summary>
        /// decodes data by sensitive information protection class
        /// </summary>
        ///  <param name="password">password to decode</param>
        ///  <returns>returns decoded text from password given</returns>
        public static string DecryptPassword(string password)
        {
            return DecryptPassword(password, null);
        }

        /// <summary>
        /// decodes data by sensitive information protection class
        /// </summary>
        ///  <param name="password">password to decode</param>
        ///  <param name="entropy">entropy info</param>
        ///  <returns>returns decoded text from password given</returns>
        public static string DecryptPassword(string password, byte[] entropy)
        {
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    // Input that is not Base64, or that was protected for another user or with
                    // different entropy, throws. The exception is logged and the input is returned
                    // unchanged.
                    byte[] DataToDecode = Convert.FromBase64String(password);
                    byte[] ret = ProtectedData.Unprotect(DataToDecode, entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(ret);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to decrypt password", ex);
            }

            return password;
        }

        /// <summary>
        /// Generates new entropy bytes
        /// </summary>
        /// <returns>entropy bytes</returns>
        public static byte[] GenerateEntropy()
        {
            // 16 random bytes. They must be stored alongside the ciphertext, because decryption
            // needs exactly the same bytes.
            var bytes = new byte[c_entropySize];
            m_cryptoProvider.GetBytes(bytes);
            return bytes;
        }
    }
}
