using AutoMapper;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// EnumerationMapProfile AutoMapper profile definition.
    /// </summary>
    public class EnumerationMapProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public EnumerationMapProfile()
        {
            // One-way map with members matched by name only; there is no reverse map here.
            CreateMap<Entities.EnumerationMap, Public.Data.EnumerationMap>();
        }
    }
}
