/*
 * Stores Zoom OAuth tokens directly in application settings. The access token, scope and refresh
 * token are encrypted with CryptoService on write and read back through
 * ValidateEncryptedStringSetting, while the expiry date is stored as it is. A null or empty value
 * is written as an empty string instead of being encrypted. The setters are protected, and none of
 * them calls Settings.Save.
 */
using System;
using dalviNo.Properties;

namespace dalviNo.Models.Meetings;

public class ZoomOAuthData : OAuthDataBase
{
    #region Override properties
    public override string AccessToken
    {
        get => ValidateEncryptedStringSetting(Properties.Settings.Default.ZoomAccessToken);
        protected set => Properties.Settings.Default.ZoomAccessToken = !string.IsNullOrEmpty(value) ? Services.CryptoService.Encrypt(value) : string.Empty;
    }

    public override string AccessTokenScope
    {
        get => ValidateEncryptedStringSetting(Properties.Settings.Default.ZoomAccessTokenScope);
        protected set => Properties.Settings.Default.ZoomAccessTokenScope = !string.IsNullOrEmpty(value) ? Services.CryptoService.Encrypt(value) : string.Empty;
    }

    public override DateTime AccessTokenExpirationDate
    {
        // Kept unencrypted; if it is still DateTime.MinValue, ZoomCommunicator.ValidateTokenData
        // rejects the token.
        get => Properties.Settings.Default.ZoomAccessTokenExpirationDate;
        protected set => Properties.Settings.Default.ZoomAccessTokenExpirationDate = value;
    }

    public override string RefreshToken
    {
        get => ValidateEncryptedStringSetting(Properties.Settings.Default.ZoomRefreshToken);
        protected set => Properties.Settings.Default.ZoomRefreshToken = !string.IsNullOrEmpty(value) ? Services.CryptoService.Encrypt(value) : string.Empty;
    }
    #endregion
}
