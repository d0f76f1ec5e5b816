/*
 * Exchanges an account's authorization code for an access token, and returns an account's access
 * token.
 */
using System;

namespace FenleNo.Interfaces
{
    public interface IForgeAuthenticationService
    {
        String ExchangeAuthCodeForAccessToken(int accountId, String accessCode);

        String GetAccessToken(int accountId);
    }
}
