/*
 * Stores and retrieves per-account Forge token sets in the ForgeSessions table through Dapper over
 * an injected IDbConnection. Rows are keyed by account id and session type. Reads may name any
 * session type, defaulting to "drive", while saves write only the "drive" row. Saving is a single
 * MERGE upsert, so saving twice for one account replaces its stored tokens instead of adding a
 * row. Both methods log database failures with the account id and rethrow them to the caller.
 */
using System;
using System.Data;
using Assemble.Data.Interfaces;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Assemble.Data.Repositories;

public class ForgeRepository : IForgeRepository
{
    /// <summary>
    /// Supplied by the caller and shared by both methods; this class never disposes it.
    /// </summary>
    private readonly IDbConnection _connection;
    private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    private const string DefaultSessionType = "drive";

    public ForgeRepository(IDbConnection connection)
    {
        _connection = connection;
    }
    
    /// <summary>
    /// Returns the tokens from the first matching row, or null when the account has no session of
    /// that type.
    /// </summary>
    public ForgeTokens? GetForgeTokens(int accountId, string sessionType = DefaultSessionType)
    {
        const string sql = @"select AuthCode, AccessToken, RefreshToken, AccessTokenExpiresOn, RefreshTokenExpiresOn, Scopes 
                         from ForgeSessions 
                         where AssembleAccountId = @AccountId and SessionType = @SessionType";

        try
        {
            using var reader = _connection.ExecuteReader(sql, new { AccountId = accountId, SessionType = sessionType });
            if (reader.Read())
            {
                // Columns are read by ordinal, so the order here must match the select list above;
                // changing one means changing the other.
                return new ForgeTokens
                {
                    AuthCode = reader.GetString(0),
                    AccessToken = reader.GetString(1),
                    RefreshToken = reader.GetString(2),
                    AccessTokenExpiration = reader.GetDateTime(3),
                    RefreshTokenExpiration = reader.GetDateTime(4),
                    Scopes = reader.GetString(5)
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to get Forge tokens for user {UserId}", accountId);
            // A bare throw rethrows the original exception with its stack trace intact after
            // logging.
            throw;
        }
    }

    public void SaveForgeTokens(int accountId, ForgeTokens tokens)
    {
        // Matches on account and session type: an existing row has all six token fields
        // overwritten, otherwise a new row is inserted. SessionType is the literal 'drive' here,
        // not DefaultSessionType.
        const string sql = @"merge into ForgeSessions as Target
                        using 
	                        (values (@AccountId, 'drive', @AuthCode, @AccessToken, 
                                    @AccessTokenExpiration, @RefreshToken, 
                                    @RefreshTokenExpiration, @Scopes)
	                        ) as Source (AssembleAccountId, SessionType, AuthCode, AccessToken, AccessTokenExpiresOn, RefreshToken, RefreshTokenExpiresOn, Scopes)
                        on Target.AssembleAccountId = Source.AssembleAccountId and Target.SessionType = Source.SessionType
                        when MATCHED then
	                        update set Target.AuthCode = Source.AuthCode,
		                           Target.AccessToken = Source.AccessToken,
		                           Target.RefreshToken = Source.RefreshToken,
		                           Target.Scopes = Source.Scopes,
		                           Target.AccessTokenExpiresOn = Source.AccessTokenExpiresOn,
		                           Target.RefreshTokenExpiresOn = Source.RefreshTokenExpiresOn
                        when NOT MATCHED by Target then
	                        insert (AssembleAccountId, SessionType, AuthCode, AccessToken, AccessTokenExpiresOn, RefreshToken, RefreshTokenExpiresOn, Scopes) 
	                        values (AssembleAccountId, SessionType, AuthCode, AccessToken, AccessTokenExpiresOn, RefreshToken, RefreshTokenExpiresOn, Scopes);";
        try
        {
            // Dapper binds each anonymous-object property to the @ parameter of the same name, so
            // tokens.AuthCode fills @AuthCode. The affected-row count is discarded.
            _ = _connection.Execute(sql, new
            {
                AccountId = accountId,
                tokens.AuthCode,
                tokens.AccessToken,
                tokens.AccessTokenExpiration,
                tokens.RefreshToken,
                tokens.RefreshTokenExpiration,
                tokens.Scopes
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to save Forge tokens for user {UserId}", accountId);
            throw;
        }
    }
}
