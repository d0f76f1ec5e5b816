using System;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Authentication token for Autodesk Forge API
/// </summary>
public class ForgeTokens
{
    /// <summary>
    /// The token necessary to request access and refresh tokens
    /// </summary>
    public string AuthCode { get; set; }
    /// <summary>
    /// The token responsible for making calls to Forge APIs
    /// </summary>
    public string AccessToken { get; set; }
    /// <summary>
    /// The token that can be used to get a new Forge access token when
    /// the old one expires.
    /// </summary>
    public string RefreshToken { get; set; }
    /// <summary>
    /// The time that the access token expires.
    /// </summary>
    public DateTime AccessTokenExpiration { get; set; }
    /// <summary>
    /// The time that the refresh token expires.
    /// </summary>
    public DateTime RefreshTokenExpiration { get; set; }
    /// <summary>
    /// The scopes taken from the Scope Descriptors,
    /// separated by an '&' for use in querying the Forge URL.
    /// </summary>
    public string Scopes { get; set; }

    /// <summary>
    /// Make tokens from an OAuthToken
    /// </summary>
    public void FromOAuthToken(OAuthToken authToken)
    {
        AccessToken = authToken.access_token;
        RefreshToken = authToken.refresh_token;
        // expires_in is in seconds and is added to the local clock. For example, 3600 gives one
        // hour from now.
        AccessTokenExpiration = DateTime.Now.Add(new TimeSpan(0, 0, authToken.expires_in));
        RefreshTokenExpiration = AccessTokenExpiration; // Just make it the same
    }

    /// <summary>
    /// Check if the access token has expired.
    /// </summary>
    public bool IsExpired()
    {
        // MaxValue is treated as expired so that a stored placeholder forces a new token.
        return DateTime.Now >= AccessTokenExpiration || AccessTokenExpiration == DateTime.MaxValue; // disk may have saved this as max value
    }

}

/// <summary>
/// OAuth response from Autodesk
/// </summary>
public class OAuthToken
{
    /// <summary>
    /// Always "Bearer"
    /// Use: Authorization : "Bearer" + access_token;
    /// </summary>
    public string token_type { get; set; }
    /// <summary>
    /// When the token will expire.
    /// Note: it's actually seconds until expiration,
    /// not the time that it will actually expire,
    /// you have to compute that yourself by adding to DateTime.now
    /// and reducing to a string to get the expiration.
    /// </summary>
    public int expires_in { get; set; }
    /// <summary>
    /// The value that should go into the Authorization header.
    /// </summary>
    public string access_token { get; set; }
    /// <summary>
    /// The token ued to refresh the access token without 2-factor authenitcation.
    /// </summary>
    public string refresh_token { get; set; }

    /// <summary>
    /// The token string used to authenticate Forge API calls.
    /// </summary>
    public string BearerTokenString
    {
        get
        {
            return "Bearer " + access_token;
        }
    }
}
