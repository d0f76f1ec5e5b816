/*
 * Registers a one-way AutoMapper map from the domain property-type entity to the public data
 * property type.
 */
using AutoMapper;
using Assemble.Domain.Entities;
using Assemble.Public.Data;

namespace Assemble.Domain.Automapper.Profiles
{
    /// <summary>
    /// AssemblePropertyTypeProfile AutoMapper profile definition.
    /// </summary>
    public class AssemblePropertyTypeProfile : Profile
    {
        /// <summary>
        /// Create the maps we want available in this profile.
        /// </summary>
        public AssemblePropertyTypeProfile()
        {
            // Metadata is mapped member to member. When its elements are metadata entities,
            // AutoMapper converts them through the map in AssemblePropertyTypeMetadataProfile, so
            // both profiles must be in one configuration.
            CreateMap<Entities.AssemblePropertyType, Public.Data.AssemblePropertyType>()
                .ForMember(
                    type => type.Id,
                    options => options.MapFrom(x => x.Id))
                .ForMember(
                    type => type.Name,
                    options => options.MapFrom(x => x.Name))
                .ForMember(
                    type => type.DisplayName,
                    options => options.MapFrom(x => x.DisplayName))
                .ForMember(
                    type => type.Metadata,
                    options => options.MapFrom(x => x.Metadata));
        }
    }
}
