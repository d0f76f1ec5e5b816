/*
 * Declares empty DTO classes for hub invitations, invitation requests, tokens, and event queries
 * and results.
 */
namespace Assemble.Hub.Dto
{
    public class InvitationDto { }
    public class CreateInvitationRequestDto { }
    public class ResendInvitationRequestDto { }
    public class NonAssembleTokens { }
    public class EventsRequestDto { }
    public class EventsResultsDto { }
}
