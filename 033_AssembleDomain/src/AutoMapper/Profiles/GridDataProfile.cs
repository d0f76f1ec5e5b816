using AutoMapper;
using Assemble.Public.Data.Grid;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// GridDataProfile AutoMapper profile definition.
    /// </summary>
    public class GridDataProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public GridDataProfile()
        {
            // Both directions are mapped by name, so the business object and the grid contract
            // must keep the same member names to round-trip.
            CreateMap<Domain.BusinessObjects.FederatedColumn, Public.Data.Grid.FederatedColumn>();
            CreateMap<Public.Data.Grid.FederatedColumn, Domain.BusinessObjects.FederatedColumn>();
        }
    }
}
