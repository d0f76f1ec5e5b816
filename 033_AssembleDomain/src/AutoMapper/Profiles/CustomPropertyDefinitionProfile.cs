using AutoMapper;
using Assemble.Domain.Entities;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// CustomPropertyDefinitionProfile AutoMapper profile definition.
    /// </summary>
    public class CustomPropertyDefinitionProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public CustomPropertyDefinitionProfile()
        {
            // One-way only: members are copied by name from the entity, and there is no reverse
            // map here.
            CreateMap<Entities.CustomPropertyDefinition, Public.Data.CustomPropertyDefinition>();
        }
    }
}
