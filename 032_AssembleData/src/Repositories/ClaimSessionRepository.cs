/*
 * Stores claim sessions keyed by bearer token in dbo.ClaimSession, with a cache in front for
 * single-token lookups. The static constructor registers ClaimsJsonMapper with Dapper, so
 * IList<Claim> values are written as JSON arrays of type/value pairs and read back as Claim
 * objects. Insert, update, merge and batch update each also set the cache entry for the session's
 * token, and delete invalidates it, so FindBy can answer from the cache. Lookups by user or
 * profile always go to the database.
 */
using Assemble.Common.Caching;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;
using System.Security.Claims;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories;

public class ClaimSessionRepository : IClaimSessionRepository
{
    private readonly IDbConnection _connection;
    private readonly ICacheService _cacheService;
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        
    #region Sql
    private const string WhereByBearerTokenSql = "Where BearerToken =  @bearerToken";
    private const string WhereUserIdSql = "Where UserId =  @userId";
    private const string WhereProfileIdSql = "Where ProfileId =  @profileId";

    private const string SelectSql = "Select * From dbo.ClaimSession ";
    private const string SelectByBearerTokenSql = "Select * From dbo.ClaimSession "+ WhereByBearerTokenSql;
    private const string SelectByUserIdSql = "Select * From dbo.ClaimSession "+ WhereUserIdSql;
    private const string SelectByProfileIdSql = "Select * From dbo.ClaimSession " + WhereProfileIdSql;

    private const string UpdateSql = "Update dbo.ClaimSession Set Claims = @claims " + WhereByBearerTokenSql;

    private const string InsertSql = @"Insert into dbo.ClaimSession (ProfileId, BearerToken, Claims, UserId, AppName) Values (@profileId, @bearerToken, @claims, @userId, @appName)";
    private const string DeleteSql = @"Delete from dbo.ClaimSession " + WhereByBearerTokenSql;
    /// <summary>
    /// Matching is on BearerToken alone; when a row exists only Claims is overwritten, and
    /// ProfileId, UserId and AppName keep their stored values.
    /// </summary>
    private const string InsertOrUpdateSql = @"MERGE dbo.ClaimSession AS target
            USING (VALUES (@profileId, @bearerToken, @claims, @userId, @appName)) AS source (ProfileId, BearerToken, Claims, UserId, AppName)
            ON source.BearerToken = target.BearerToken
            WHEN MATCHED THEN 
                UPDATE SET Claims = source.Claims 
            WHEN NOT MATCHED THEN
                INSERT (ProfileId, BearerToken, Claims, UserId, AppName) VALUES (source.ProfileId, source.BearerToken, source.Claims, source.UserId, source.AppName);";
    #endregion

    /// <summary>
    /// Passed to the cache service as the lifetime of every entry this repository sets.
    /// </summary>
    private const int CacheTime = 10;

    static ClaimSessionRepository()
    {
        // The handler is registered process-wide on Dapper's static SqlMapper, so it applies to
        // every Dapper call that maps IList<Claim>, not just this class.
        SqlMapper.AddTypeHandler(typeof(IList<Claim>), new ClaimsJsonMapper());

    }

    public ClaimSessionRepository(IDbConnection connection, ICacheService cacheService)
    {
        _connection = connection;
        _cacheService = cacheService;
    }

    public ClaimSession FindBy(string bearerToken)
    {
        // A cache miss falls through to the database, but a row found there is not written back to
        // the cache. QuerySingleOrDefault returns null for no row and throws if several rows share
        // the token.
        var result = _cacheService.Get<ClaimSession>(bearerToken) ?? _connection.QuerySingleOrDefault<ClaimSession>(SelectByBearerTokenSql, new
        {
            bearerToken
        });

        return result;
    }

    public IEnumerable<ClaimSession> FindByUserId(int userId)
    {
        return  _connection.Query<ClaimSession>(SelectByUserIdSql, new
        {
            userId
        });
    }

    public IEnumerable<ClaimSession> FindByProfileId(int profileId)
    {
        // Will not be caching this as it is intended to be cached by host
        return _connection.Query<ClaimSession>(SelectByProfileIdSql, new
        {
            profileId
        });
    }

    private void UpdateCache(ClaimSession item, bool set = true)
    {
        if (set)
        {
            // Entries are keyed by bearer token, matching the lookup in FindBy.
            _cacheService.Set(item.BearerToken, item, CacheTime);
        }
        else
        {
            _cacheService.Invalidate<ClaimSession>(item.BearerToken);
        }
    }

    public void UpdateClaims(IEnumerable<ClaimSession> sessionsToUpdate)
    {
        // The Select is lazy, so UpdateCache runs for each session only as Dapper enumerates the
        // sequence, executing UpdateSql once per element.
        var withBt = sessionsToUpdate.Select(s =>
        {
            UpdateCache(s);

            return new
            {
                bearerToken = s.BearerToken, claims = s.Claims
            };
        });
        _connection.Execute(UpdateSql, withBt);
    }

    public bool Insert(ClaimSession claimSession)
    {
        // Dapper takes the named parameters from the ClaimSession properties, and Claims goes
        // through ClaimsJsonMapper.
        _connection.Execute(InsertSql, claimSession);

        UpdateCache(claimSession);

        // Reports true whatever the number of affected rows; a failure shows up as an exception
        // from Execute.
        return true;
    }

    public void Delete(ClaimSession claimSession)
    {
        Logger.LogTrace("Deleting claim session");
        _connection.Execute(DeleteSql, new {claimSession.BearerToken});

        // Invalidating after the delete makes the next FindBy for this token query the database.
        UpdateCache(claimSession, false);
    }

    public bool Update(ClaimSession item)
    {
        _connection.Execute(UpdateSql, new { item.BearerToken, item.Claims});

        UpdateCache(item);

        return true;

    }

    public bool InsertOrUpdate(ClaimSession claimSession)
    {
        _connection.Execute(InsertOrUpdateSql, claimSession);

        UpdateCache(claimSession);

        return true;

    }
}


public class ClaimsJsonMapper : SqlMapper.TypeHandler<IList<Claim>>
{
    public override void SetValue(IDbDataParameter parameter, IList<Claim> value)
    {
        // Only Type and Value are stored, so other Claim details such as issuer are not kept after
        // a round trip.
        parameter.Value = JsonConvert.SerializeObject(value.Select(x => new SimpleClaim {Type = x.Type, Value = x.Value}));
    }

    public override IList<Claim> Parse(object value)
    {
        // Expects the JSON array shape written by SetValue; each element becomes a new Claim from
        // its type and value.
        var simpleClaims = JsonConvert.DeserializeObject<List<SimpleClaim>>(value.ToString());
        return simpleClaims.Select(sc => new Claim(sc.Type, sc.Value)).ToList();
    }
}

/// <summary>
/// Serialization shape for a claim: just its type and value strings.
/// </summary>
public class SimpleClaim
{
    public string Type { get; set; }
    public string Value { get; set; }
}
