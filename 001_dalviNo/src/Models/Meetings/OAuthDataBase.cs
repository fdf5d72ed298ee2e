/*
 * Holds one OAuth token set, whose storage is left to subclasses, and decides whether its access
 * token can be used. Update writes all four values together and then saves the application
 * settings. Invalidate takes the same path with empty strings and DateTime.MinValue, so
 * IsAccessTokenValid turns false and no refresh token remains.
 */
using dalviNo.Helper;
using dalviNo.Properties;
using dalviNo.Services;
using System;

namespace dalviNo.Models.Meetings
{
    public abstract class OAuthDataBase
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        public abstract string AccessToken { get; protected set; }
        public abstract string AccessTokenScope { get; protected set; }
        public abstract DateTime AccessTokenExpirationDate { get; protected set; }
        public abstract string RefreshToken { get; protected set; }
        /// <summary>
        /// The expiry is compared with the UTC clock, so it must be stored in UTC, as the
        /// communicator's Authenticate does; an empty token is invalid whatever the date.
        /// </summary>
        public bool IsAccessTokenValid
        {
            get
            {
                return !string.IsNullOrEmpty(this.AccessToken) &&
                       DateTime.Now.ToUniversalTime() < AccessTokenExpirationDate;
            }
        }

        public void Invalidate()
        {
            Update(string.Empty, string.Empty, DateTime.MinValue, string.Empty);
        }

        public void Update(string accessToken,
                         string accessTokenScope,
                         DateTime accessTokenExpirationDate,
                         string refreshToken)
        {
            this.AccessToken = accessToken;
            this.AccessTokenScope = accessTokenScope;
            this.AccessTokenExpirationDate = accessTokenExpirationDate;
            this.RefreshToken = refreshToken;
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns the decrypted text, or an empty string when the setting is empty or decrypts to
        /// nothing, so callers get a string rather than null.
        /// </summary>
        protected static string ValidateEncryptedStringSetting(string setting)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return string.Empty;
            }

            var decrypted = CryptoService.Decrypt(setting);
            if (!string.IsNullOrEmpty(decrypted))
            {
                return decrypted;
            }
            return string.Empty;
        }
    }
}
