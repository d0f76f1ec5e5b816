using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Hub.Dto;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Profile and invitation operations against Hub.
    /// </summary>
    public interface IHubProfileService
    {
        ProfileDto FindBy(string email);
        ProfileDto Find(int profileId);
        ProfileDto Save(ProfileDto accountDto);
        Task<InvitationDto> CreateInvitationAsync(CreateInvitationRequestDto invitationRequestDto);
        Task<InvitationDto> ResendInvitationAsync(ResendInvitationRequestDto invitationRequestDto);
        /// <summary>
        /// Intended for checks before creating or inviting, so a duplicate email can be caught
        /// early.
        /// </summary>
        bool IsEmailAddressInUse(string email);
        NonAssembleTokens RetrieveNonAssembleTokens(string bearerToken);
        /// <summary>
        /// Results are keyed by profile id; clientId is optional.
        /// </summary>
        IDictionary<int, ProfileDto> GetBatch(IEnumerable<int> profileIds, string clientId = null);
        IEnumerable<ProfileDto> GetAllProfilesForOrganization(int organizationId);

        /// <summary>
        /// Used to create a profile object for a user who is not associated with the Organization's account. There is no corresponding
        /// user profile on Hub, so this returns a factory default.
        /// </summary>
        ProfileDto CreateOrphanedProfileDto(int profileId);
    }
}
