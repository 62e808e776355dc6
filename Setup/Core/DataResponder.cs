/*
 * Encrypts and decrypts password strings with Windows DPAPI at current-user scope, so only the
 * same Windows account can read them back. Callers can optionally mix in entropy from
 * GenerateEntropy. Results are Base64 text; every failure is logged and the input comes back
 * unchanged.
 */
using Zaltavex.GarviTra.Log;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Setup.Core
{
    public class DataResponder
    {
        private static RNGCryptoServiceProvider m_cryptoProvider = new RNGCryptoServiceProvider();

        private const int c_entropySize = 16;

        #region SECURITY

        public static string EncryptPassword(string password)
        {
            return EncryptPassword(password, null);
        }

        /// <summary>
        /// Null or empty passwords skip protection and are returned as given. Decrypting needs the
        /// identical entropy array, or null when none was used.
        /// </summary>
        public static string EncryptPassword(string password, byte[] entropy)
        {
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), entropy, DataProtectionScope.CurrentUser));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to encrypt password", ex);
            }
            return password;
        }

        public static string DecryptPassword(string password)
        {
            return DecryptPassword(password, null);
        }

        /// <summary>
        /// Input that isn't valid Base64, or wasn't protected by this user with this entropy,
        /// throws inside, is logged and is returned as is, so a plain-text value passes straight
        /// through.
        /// </summary>
        public static string DecryptPassword(string password, byte[] entropy)
        {
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    var encodedData = Convert.FromBase64String(password);
                    var rawData = ProtectedData.Unprotect(encodedData, entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(rawData);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to decrypt password", ex);
            }
            return password;
        }

        /// <summary>
        /// Each call fills a new array of c_entropySize (16) random bytes from the one shared
        /// generator.
        /// </summary>
        public static byte[] GenerateEntropy()
        {
            byte[] data = new byte[c_entropySize];
            m_cryptoProvider.GetBytes(data);
            return data;
        }

        #endregion SECURITY
    }
}
