using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Assemble.Domain.Core;
using Assemble.Common.Caching;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;

namespace Assemble.Domain.Entities;

/// <summary>
/// BearerToken and UserId are acting as cache ids, here to make sure you define a unique session per user
/// </summary>
public class ClaimSession : IEntity, IEntity<int>, ICacheableItem
{
    public virtual int Id { get; set; }

    public virtual int ProfileId { get; set; }

    public virtual string BearerToken { get; set; }

    public virtual IList<Claim> Claims { get; set; }

    public virtual int UserId { get; set; }

    public virtual string AppName { get; set; }

    /// <summary>
    /// The session is cached under both the user id and the token, so either one finds it.
    /// </summary>
    public virtual IEnumerable<string> CacheIds => new[] { UserId.ToString(), BearerToken };

    public override string ToString()
    {
        // The output includes the bearer token. Claims must not be null.
        return $"Id: {Id}, ProfileId: {ProfileId}, AppName: {AppName}, BearerToken: {BearerToken}\\n Claims = {Claims.ToJson()},";
    }
}
