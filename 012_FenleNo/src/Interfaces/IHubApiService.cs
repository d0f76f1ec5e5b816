using Assemble.Hub.Dto;

namespace FenleNo.Interfaces
{
    public interface IHubApiService
    {
        /// <summary>
        /// Calls the Hub API to retrieve the user events filtered by the event types provided in the request.
        /// </summary>
        EventsResultsDto GetEvents(EventsRequestDto request);
    }
}
