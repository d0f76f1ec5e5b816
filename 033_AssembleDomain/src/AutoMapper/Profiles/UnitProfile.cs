using AutoMapper;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// UnitProfile AutoMapper profile definition.
    /// </summary>
    public class UnitProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public UnitProfile()
        {
            // One-way map with members matched by name.
            CreateMap<Entities.Unit, Public.Data.Unit>();
        }
    }
}
