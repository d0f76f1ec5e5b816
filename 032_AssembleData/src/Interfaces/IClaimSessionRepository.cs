/*
 * Stores claim sessions and finds them by bearer token, user id or profile id, with insert,
 * update, delete, upsert and batch claim updates.
 */
using System.Collections.Generic;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces
{
	public interface IClaimSessionRepository
	{
		ClaimSession FindBy(string bearerToken);

		IEnumerable<ClaimSession> FindByUserId(int userId);

		IEnumerable<ClaimSession> FindByProfileId(int profileId);

		void UpdateClaims(IEnumerable<ClaimSession> sessionsToUpdate);

		bool Update(ClaimSession exitingClaimSession);

		bool Insert(ClaimSession claimSession);

		void Delete(ClaimSession claimSession);

		bool InsertOrUpdate(ClaimSession claimSession);
	}
}
