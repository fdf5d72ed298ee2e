using System;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace dalviNo.Services
{
    /// <summary>
    /// Protects the OAuth tokens and cookies kept in the user settings with the Windows data
    /// protection API: only the same Windows user can decrypt them. The text is stored as Base64.
    /// </summary>
    public static class CryptoService
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // Optional entropy, so other applications of the same user cannot decrypt the values with
        // a plain ProtectedData.Unprotect
        private static readonly byte[] m_entropy = Encoding.UTF8.GetBytes("dalviNo.Services.CryptoService");

        public static string Encrypt(string plainText)
        {
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), m_entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedData);
        }

        /// <summary>
        /// Empty if the text is no value encrypted by this user (e.g. stored by another Windows
        /// user or changed by hand), so the caller treats the setting as not set.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), m_entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                m_logger.Warn($"{nameof(CryptoService)}.{nameof(Decrypt)}: Stored value cannot be decrypted ({ex.Message}) -> Treated as not set");
                return string.Empty;
            }
        }
    }
}
